/*
 * Describes a purchasable bundle as an ordered list of item ids, serialized with the description
 * and hidden from the inspector. The ids are checked against a PurchaseDescription catalog, where
 * an id counts as present if the catalog knows it as a bundle, a consumable or an item; missing
 * ids are dropped with a log line. Equality extends the base comparison with an order-sensitive
 * check of the id list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Core.Purchase;

namespace Purchase
{
	[Serializable]
	public class BundleDescription : ItemDescription
	{
		[DtdSerializeField]
		[HideInInspector]
		List<string> _items = new List<string>();

		public List<string> Items { get { return _items; } set { _items = value; } }

		// Ctor
		public BundleDescription()
		{
			// Marks the description as a bundle; every instance gets this type when it is
			// constructed.
			_type = PurchaseType.Bundle;
		}

		public void CheckItemsConsistency(PurchaseDescription description)
		{
			// Missing ids are gathered first and removed afterwards, because removing inside the
			// index loop would shift later entries down and skip the entry after each removal. An
			// id listed twice is gathered twice, and each List.Remove drops one copy, so both
			// copies go.
			List<string> itemsToRemove = new List<string>();
			for(int iItem = 0; iItem < _items.Count; ++iItem)
			{
				if (!ContainsItem(_items[iItem], description))
				{
					itemsToRemove.Add(_items[iItem]);
				}
			}

			for (int iItem = 0; iItem < itemsToRemove.Count; ++iItem)
			{
				Drasario.Common.Logger.Log(GetType().Name, "Remove Item " + itemsToRemove[iItem] + " as it has disappear from catalog");
				_items.Remove(itemsToRemove[iItem]);
			}
		}

		public void AddItem(string itemId)
		{
			// No duplicate check: adding an id that is already present stores a second copy.
			_items.Add(itemId);
		}

		public void RemoveItem(string itemId)
		{
			// List.Remove drops only the first copy, so a duplicated id stays listed once.
			if (ContainsItem(itemId))
				_items.Remove(itemId);
		}

		public void ClearItems()
		{
			_items.Clear();
		}

		public bool ContainsItem(string itemId)
		{
			return _items.Contains(itemId);
		}

		ItemDescription GetItem(string itemId, PurchaseDescription description)
		{
			// The lookup order is bundle, then consumable, then item; the first kind that knows
			// the id wins, and null means the catalog does not have it.
			if(description.ContainsBundle(itemId))
				return description.GetBundle(itemId);

			if(description.ContainsConsumable(itemId))
				return description.GetConsumable(itemId);

			if(description.ContainsItem(itemId))
				return description.GetItem(itemId);

			return null;
		}

		bool ContainsItem(string itemId, PurchaseDescription description)
		{
			if (description.ContainsBundle(itemId) ||
				description.ContainsConsumable(itemId) ||
				description.ContainsItem(itemId))
				return true;

			return false;
		}

		public override bool Equals(object obj)
		{
			// Base fields are compared first, then the exact runtime type, so a subclass never
			// equals a plain bundle.
			if (!base.Equals(obj))
				return false;

			if (obj == null || GetType() != obj.GetType())
			{
				return false;
			}

			BundleDescription _objToCompare = obj as BundleDescription;

			if (_items.Count != _objToCompare._items.Count)
				return false;

			// Order matters: [a, b] and [b, a] are not equal even though they hold the same ids.
			for (int i = 0; i < _items.Count; ++i)
			{
				if (_items[i] != _objToCompare._items[i])
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
