/*
 * Keeps a running total of amounts per Consumable, built from store item prices, reward lists or
 * other dictionaries, and supports adding, subtracting and scaling totals. Except for the copy
 * constructor, every write goes through InternalBankConsumable, which multiplies the amount by a
 * quantity, skips zero results, adds new keys and removes any key whose total returns to exactly
 * zero. The arithmetic operators copy or start a new instance before banking, so neither operand
 * is changed.
 */
using System.Collections.Generic;
using Store;
using Drasario.Core.Purchase;

namespace Purchase
{
	public class ConsumablesDictionary : Dictionary<Consumable, float>, System.IComparable<ConsumablesDictionary>
	{
		public ConsumablesDictionary() : base() { }

		/// <summary>
		/// Copies entries directly with base.Add, so values are taken as they are instead of
		/// passing through the zero-skipping rules of InternalBankConsumable.
		/// </summary>
		public ConsumablesDictionary(ConsumablesDictionary original)
		{
			foreach (var kvp in original)
			{
				base.Add(kvp.Key, kvp.Value);
			}
		}

		/// <summary>
		/// Banks each pair with quantity 1, so zero-valued entries of the source are dropped.
		/// </summary>
		public ConsumablesDictionary(Dictionary<Consumable, float> genericDictionary)
		{
			InternalBankPrices(genericDictionary);
		}

		public ConsumablesDictionary(GTSStoreItem storeItem)
		{
			BankConsumables(storeItem);
		}

		public ConsumablesDictionary(GTSStoreItem[] storeItems)
		{
			for (int i = 0; i < storeItems.Length; ++i)
			{
				BankConsumables(storeItems[i]);
			}
		}

		public ConsumablesDictionary(IList<Reward> rewards)
		{
			BankConsumables(rewards);
		}

		public static ConsumablesDictionary operator +(ConsumablesDictionary a, ConsumablesDictionary b)
		{
			ConsumablesDictionary newConsumablesDictionary = new ConsumablesDictionary(a);
			newConsumablesDictionary.InternalBankPrices(b);

			return newConsumablesDictionary;
		}

		public static ConsumablesDictionary operator +(ConsumablesDictionary a, Dictionary<Consumable, float> b)
		{
			ConsumablesDictionary newConsumablesDictionary = new ConsumablesDictionary(a);
			newConsumablesDictionary.InternalBankPrices(b);

			return newConsumablesDictionary;
		}

		/// <summary>
		/// Banks b with quantity -1, so keys missing from a come out negative; for example
		/// {Gold:10} minus {Gold:10, Gems:3} gives {Gems:-3}, with Gold removed at zero.
		/// </summary>
		public static ConsumablesDictionary operator -(ConsumablesDictionary a, ConsumablesDictionary b)
		{
			ConsumablesDictionary newConsumablesDictionary = new ConsumablesDictionary(a);
			newConsumablesDictionary.InternalBankPrices(b, -1);

			return newConsumablesDictionary;
		}

		public static ConsumablesDictionary operator -(ConsumablesDictionary a, Dictionary<Consumable, float> b)
		{
			ConsumablesDictionary newConsumablesDictionary = new ConsumablesDictionary(a);
			newConsumablesDictionary.InternalBankPrices(b, -1);

			return newConsumablesDictionary;
		}
		
		public static bool operator ==(ConsumablesDictionary a, ConsumablesDictionary b)
		{
			// The object casts compare references, so this operator does not call itself.
			if ((object)a == null)
			{
				return (object)b == null;
			}
			else
			{
				return a.Equals(b);
			}
		}
		
		public static bool operator !=(ConsumablesDictionary a, ConsumablesDictionary b)
		{
			bool check = (a == b);
			return !check;
		}

		public override bool Equals(object other)
		{
			if(other is ConsumablesDictionary)
			{
				ConsumablesDictionary otherConsumables = (ConsumablesDictionary)other;
				// Equal counts plus every key of this matching in other means both sides hold the
				// same keys; values are compared as exact floats.
				if(Count != otherConsumables.Count)
				{
					return false;
				}

				float value;
				foreach (var consumableCount in this)
				{
					if(false == otherConsumables.TryGetValue(consumableCount.Key, out value))
					{
						return false;
					}

					if(value != consumableCount.Value)
					{
						return false;
					}
				}

				return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		
		/// <summary>
		/// Starts empty and banks a scaled by count, so {Gold:5} * 3 gives {Gold:15} and a count of
		/// 0 gives an empty result.
		/// </summary>
		public static ConsumablesDictionary operator *(ConsumablesDictionary a, float count)
		{
			ConsumablesDictionary newConsumablesDictionary = new ConsumablesDictionary();
			newConsumablesDictionary.InternalBankPrices(a, count);
			return newConsumablesDictionary;
		}

		public void BankConsumables(IGTSStoreItem storeItem)
		{
			InternalBankPrices(storeItem.GetPrices());
		}

		public void BankConsumables(IList<Reward> rewards)
		{
			for (int i = 0; i < rewards.Count; i++)
			{
				InternalBankConsumable(rewards[i].Type, rewards[i].Value);
			}
		}

		public void BankConsumables(Consumable consumable, float amount)
		{
			InternalBankConsumable(consumable, amount);
		}

		/// <summary>
		/// True when there are no entries or every stored value is zero.
		/// </summary>
		public bool IsEmpty()
		{
			if(base.Count == 0)
			{
				return true;
			}

			foreach (var consumableCount in this)
			{
				if(consumableCount.Value != 0)
				{
					return false;
				}
			}

			return true;
		}

		void InternalBankPrices(Dictionary<Consumable, float> consumablePrices, float quantity = 1)
		{
			foreach(var pair in consumablePrices)
			{
				InternalBankConsumable(pair.Key, pair.Value, quantity);
			}
		}

		/// <summary>
		/// For example, an existing Gold of 5 banked with amount 5 and quantity -1 adds -5, reaches
		/// 0 and the key is removed.
		/// </summary>
		void InternalBankConsumable(Consumable consumable, float amount, float quantity = 1)
		{
			float amountQuantized = amount * quantity;

			if(amountQuantized == 0)
			{
				return;
			}
			
			if(false == ContainsKey(consumable))
			{
				Add(consumable, amountQuantized);
			}
			else
			{
				this[consumable] += amountQuantized;

				if(this[consumable] == 0)
				{
					Remove(consumable);
				}
			}
		}

		/// <summary>
		/// Non-null instances always compare as equal (0), and null sorts below any instance.
		/// </summary>
		public int CompareTo(ConsumablesDictionary compareConsumableDictionary)
		{
			if (compareConsumableDictionary == null)
				return 1;
			else
				return 0;
		}

	}

}
