using System;
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Core.FileSystem
{
	/// <summary>
	/// <para>
	/// Interface class for grouping descriptions by type (ie. Locales, Key Catalog, etc).
	/// Necessary to allow catalog to interface with the data at the Database level while allowing
	/// to maintain a high level of type safety.
	/// </para>
	/// <para>
	/// This interface should not be inherited out of the Database class.
	/// </para>
	/// </summary>
	public abstract class IDatabaseData<t_description> : IDatabaseData
		where t_description : IDescription
	{
		//==================================================================================================================
		//	Serialized fields
		//==================================================================================================================

		[DtdSerializeField]
		private List<t_description> _descriptions = new List<t_description>();

		//==================================================================================================================
		//	Public API
		//==================================================================================================================

		public abstract Type GetCatalogType();

		public int DescriptionCount
		{
			get { return _descriptions.Count; }
		}

		public List<t_description> Descriptions
		{
			get { return _descriptions; }
		}

		public Type GetDescriptionType()
		{
			return typeof(t_description);
		}

		public virtual IDescription GetConfiguration()
		{
			return null;
		}

		/// <summary>
		/// Duplicates are found by UniqueId, a linear scan; a duplicate is logged and dropped,
		/// never replacing the stored one.
		/// </summary>
		public void AddDescription(IDescription data)
		{
			if (HasDescription(data.UniqueId))
			{
				Logger.LogError(GetType().Name, "The description with UniqueID " + data.UniqueId + " is already in the database data.");
				return;
			}

			// A description of another type is logged and not added, so the list holds only
			// t_description items.
			var specificData = data as t_description;
			if (specificData != null)
			{
				_descriptions.Add(specificData);
				// OnPostAdd runs only after the item is in the list, so the hook can already find
				// it there.
				specificData.OnPostAdd();
			}
			else
			{
				Logger.LogError(GetType().Name, "You tried adding a description of the wrong type to the DatbaseData. Expected: " + typeof(t_description).Name + ", actual: " + data.GetType().Name);
			}
		}

		public bool RemoveDescription(UniqueId uniqueID)
		{
			int index = GetDescriptionIndex(uniqueID);

			if(index >= 0)
			{
				// OnPreRemove runs while the item is still in the list, before RemoveAt.
				_descriptions[index].OnPreRemove();
				_descriptions.RemoveAt(index);
				return true;
			}

			// A missing id is logged as an error and returns false rather than throwing.
			Logger.LogError(GetType().Name, "An error occurred while removing the description with Unique ID " + uniqueID);
			return false;
		}

		public bool HasDescription(UniqueId uniqueId)
		{
			foreach (t_description description in _descriptions)
			{
				if (description.UniqueId == uniqueId)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns -1 when no description has the id; all lookups here are linear in the
		/// description count.
		/// </summary>
		public int GetDescriptionIndex(UniqueId uniqueId)
		{
			int count = _descriptions.Count;
			for(int i =0; i < count; ++i)
			{
				if(_descriptions[i].UniqueId == uniqueId)
				{
					return i;
				}
			}
			return -1;
		}

		public t_description GetDescription(UniqueId uniqueId)
		{
			foreach (t_description description in _descriptions)
			{
				if (description.UniqueId == uniqueId)
				{
					return description;
				}
			}
			return null;
		}

		public System.Collections.Generic.IReadOnlyList<IDescription> GetIDescriptions()
		{
			// Returns the live list as read-only; callers see later adds and removes.
			return _descriptions;
		}

		public IDescription GetIDescription(UniqueId uniqueId)
		{
			return GetDescription(uniqueId);
		}

		public t_description GetDescriptionAt(int index)
		{
			// No range check, so an out-of-range index throws.
			return _descriptions[index];
		}

		public IDescription GetIDescriptionAt(int index)
		{
			return GetDescriptionAt(index);
		}

		public virtual void OnPostDeserialize(ICatalog catalog)
		{
			foreach (t_description description in _descriptions)
			{
				description.OnPostDeserialize(catalog);
			}
		}

		public virtual void OnPreSerialize(ICatalog catalog)
		{
			foreach (t_description description in _descriptions)
			{
				description.OnPreSerialize(catalog);
			}
		}

		public virtual void OnPreRemove()
		{
			foreach (t_description description in _descriptions)
			{
				description.OnPreRemove();
			}
		}

		public virtual void OnPostAdd()
		{
			foreach (t_description description in _descriptions)
			{
				description.OnPostAdd();
			}
		}

		public virtual void Clear()
		{
			// Every description gets OnPreRemove before the list is emptied, matching single
			// removal.
			foreach (t_description description in _descriptions)
			{
				description.OnPreRemove();
			}
			_descriptions.Clear();
		}
	}

	/// <summary>
	/// <para>
	/// Interface class for grouping descriptions by type (ie. Locales, Key Catalog, etc).
	/// Necessary to allow catalog to interface with the data at the Database level while allowing
	/// to maintain a high level of type safety.
	/// </para>
	/// <para>
	/// This interface should not be inherited out of the Database class.
	/// </para>
	/// </summary>
	public abstract class IDatabaseData<t_description, t_catalog> : IDatabaseData<t_description>
		where t_description : IDescription
		where t_catalog : ICatalog
	{
		public override Type GetCatalogType()
		{
			return typeof(t_catalog);
		}
	}
}
