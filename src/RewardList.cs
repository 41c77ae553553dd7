using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;

/// <summary>
/// Reward list is a container for a set of rewards that should be given 
/// from a given reward pool or using a reward randomizer.
/// </summary>
[System.Serializable]
public abstract class RewardList : ISerializable
{
	#region Private fields

	/// <summary>
	/// Unique id for this reward list.
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	protected int _uniqueId;

	/// <summary>
	/// A flag signalizing this rewardlist was already consumed
	/// when displayed on a DailyGift scene
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	protected bool _alreadyConsumed;

	/// <summary>
	/// A list of desired consumable rewards 
	/// ( depending on the class Rewardlist should be)
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	protected List<Reward> _rewards = new List<Reward>();


	/// <summary>
	/// A list of items that can be given out.
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	protected List<string> _items = new List<string>();

	/// <summary>
	/// A list of physical rewards that can be given out.
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	protected List<PhysicalReward> _physicalRewards = new List<PhysicalReward>();

	/// <summary>
	/// Delivery type of this prize group
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	protected RewardDeliveryType _deliveryType = RewardDeliveryType.Daily;

	/// <summary>
	/// Not serialized, so this flag resets to false after a load. Equals ignores it.
	/// </summary>
	private bool _isLocal;
	#endregion

	#region Public properties

	/// <summary>
	/// Unique id for this reward list.
	/// </summary>
	public int UniqueId { get { return _uniqueId; } }

	/// <summary>
	/// A flag signalizing this rewardlist was already consumed
	/// when displayed on a DailyGift scene
	/// </summary>
	public bool AlreadyConsumed 
	{ 
		get { return _alreadyConsumed; } 
		set { _alreadyConsumed = value; }
	}

	/// <summary>
	/// A list of desired consumable rewards 
	/// ( depending on the class Rewardlist should be)
	/// </summary>
	public List<Reward> Rewards
	{
		get { return _rewards; }
		set { _rewards = value; }
	}

	public int Count
	{
		get
		{
			return _rewards.Count;
		}
	}

	/// <summary>
	/// Indexer for the contained rewards.
	/// </summary>
	public Reward this[int index]
	{
		get
		{
			return _rewards[index];
		}
		set
		{
			_rewards[index] = value;
		}
	}

	/// <summary>
	/// Delivery type of this prize group
	/// </summary>
	public RewardDeliveryType DeliveryType
	{
		get { return _deliveryType; }
		set { _deliveryType = value; }
	}

	/// <summary>
	/// A list of items that can be given out.
	/// </summary>
	public List<string> Items
	{
		get { return _items; }
		set { _items = value; }
	}

	/// <summary>
	/// A list of physical rewards that can be given out.
	/// </summary>
	public List<PhysicalReward> PhysicalRewards
	{
		get { return _physicalRewards; }
		set { _physicalRewards = value; }
	}

	public bool IsLocal
	{
		get { return _isLocal; }
		set { _isLocal = value; }
	}

	#endregion

	#region Constructors

	public RewardList()
	{
	}

	/// <summary>
	/// This is a shallow copy: the Reward objects are shared with the source, so editing one
	/// changes the other. Physical rewards and the consumed flag are not copied.
	/// </summary>
	public RewardList(RewardList other)
	{
		_rewards.Clear();
		_rewards.AddRange(other.Rewards);

		_items.Clear();
		_items.AddRange(other.Items);

		_deliveryType = other._deliveryType;
		_uniqueId = other._uniqueId;
		_isLocal = other._isLocal;
	}
	#endregion

	#region Public methods

	public void Add(Reward reward)
	{
		_rewards.Add(reward);
	}

	public void Remove(Reward reward)
	{
		_rewards.Remove(reward);
	}

	public void Clear()
	{
		// Clears only the id and the rewards. Items, physical rewards and the delivery type
		// survive.
		_uniqueId = 0;
		_rewards.Clear();
	}

	/// <summary>
	/// Get all rewards by a specific type.
	/// Rewards are filtered from this group of rewards.
	/// </summary>
	/// <param name="type"> Consumable type of reward to search for.</param>
	/// <returns> List of rewards with this criteria matched.</returns>
	public List<Reward> GetRewardsByType(Purchase.Consumable type)
	{
		return _rewards.FindAll(reward => reward.Type == type);
	}

	public void RemoveRewardsByType(Purchase.Consumable type)
	{
		_rewards.RemoveAll(reward => reward.Type == type);
	}

	/// <summary>
	/// Get the reward that is of the type 'Star'
	/// </summary>
	/// <returns> First reward with this criteria matched.</returns>
	public Reward GetRewardStar()
	{
		return _rewards.Find(r => r.Type == Purchase.Consumable.Star);
	}

	/// <summary>
	/// Remove star consumable from this rewardlist
	/// </summary>
	public void RemoveRewardStar()
	{
		// Removes only the first Star reward. Any further Star entries remain.
		Reward reward = _rewards.Find(r => r.Type == Purchase.Consumable.Star);
		if (reward != null)
		{
			_rewards.Remove(reward);
		}
	}

	/// <summary>
	/// Return the reward list descriptions as a string.
	/// </summary>
	public override string ToString()
	{
		string s = "UniqueId : " + _uniqueId.ToString() + "\n";
		s += "DeliveryType : " + _deliveryType.ToString() + "\n";
		s += "[";
		for (int i = 0; i < _rewards.Count; ++i)
			s += _rewards[i].ToString() + ", ";

		s += "]\n";
		return s;
	}

	/// <summary>
	/// This static overload hides object.Equals(object, object) for two lists. It compares in order
	/// and requires both lists to be non-null.
	/// </summary>
	public static bool Equals(List<Reward> rewardList1, List<Reward> rewardList2)
	{
		int count1 = rewardList1.Count;
        int count2 = rewardList2.Count;

        if (count1 != count2)
			return false;

		for (int i = 0; i < count1; ++i)
		{
			if (!rewardList1[i].Equals(rewardList2[i]))
				return false;
		}
		return true;
	}

	/// <summary>
	/// The consumed flag, items, physical rewards and IsLocal do not take part in equality.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (obj == null || GetType() != obj.GetType())
		{
			return false;
		}

		RewardList other = (RewardList)obj;

		if (!UniqueId.Equals(other.UniqueId))
		{
			return false;
		}

		if (!_deliveryType.Equals(other._deliveryType))
		{
			return false;
		}

		if (!Equals(_rewards, other._rewards))
		{
			return false;
		}

		return true;
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (_uniqueId * 397) ^ _deliveryType.GetHashCode();
		}
	}

	public bool HasSubstantialRewards()
	{
		// Negative values count as substantial, because only exactly zero is excluded.
		return Rewards.Exists(reward => reward.Value != 0);
	}

	public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
	{
	}
	#endregion
}
