using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Common;

/// <summary>
/// This structure define rules to give out rewards to a ranking position
/// on a competition. The logic is that the reward rules have to be ordered
/// by minRank.
/// </summary>
[System.Serializable]
public class RewardRule
{
	#region Private fields

	/// <summary>
	/// Minimum rank to serve rewards specified by this rule.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	private int _minRank = 1;

	/// <summary>
	/// Rewards to be given out to players if their rank is between the previous rule's minimum rank
	/// and this one's.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	private List<Reward> _rewards = new List<Reward>();


	/// <summary>
	/// A list of items that can be given out if the rules of this reward pool are lost.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	private List<string> _items = new List<string>();

	/// <summary>
	/// A list of physical rewards that can be given out if the rules of this reward pool are lost.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
		private List<PhysicalReward> _physicalRewards = new List<PhysicalReward>();
	#endregion

	#region Public properties

	/// <summary>
	/// Minimum rank to serve rewards specified by this rule.
	/// </summary>
	public int MinRank
	{
		get { return _minRank; }
		set { _minRank = value; }
	}

	/// <summary>
	/// Rewards to be given out to players if their rank is between the previous rule's minimum rank
	/// and this one's.
	/// </summary>
	public List<Reward> Rewards
	{
		get { return _rewards; }
		set { _rewards = value; }
	}

	/// <summary>
	/// A list of items that can be given out if the rules of this reward pool are lost.
	/// </summary>
	public List<string> Items
	{
		get { return _items; }
		set { _items = value; }
	}

	/// <summary>
	/// A list of physical rewards that can be given out if the rules of this reward pool are lost.
	/// </summary>
	public List<PhysicalReward> PhysicalRewards
	{
		get { return _physicalRewards; }
		set { _physicalRewards = value; }
	}
	#endregion

	/// <summary>
	/// Compares the rules in order, using MinRank, rewards, items and physical rewards. Reordered
	/// rule lists are not equal.
	/// </summary>
	public static bool ListEquals(List<RewardRule> rewardRuleList1, List<RewardRule> rewardRuleList2)
	{
		int count1 = rewardRuleList1.Count;
		int count2 = rewardRuleList2.Count;

		if (count1 != count2)
			return false;

		for (int i = 0; i < count1; ++i)
		{
			if (!rewardRuleList1[i].Equals(rewardRuleList2[i]))
				return false;
		}

		return true;
	}
	#region Constructors

	public RewardRule()
	{
	}

	/// <summary>
	/// Deep copy. The constructor taking minRank and rewards below does not copy items or physical
	/// rewards.
	/// </summary>
	public RewardRule(RewardRule other)
	{
		_minRank = other._minRank;
		_rewards = CloneRewardList(other.Rewards);
		_items = new List<string>(other.Items);
		_physicalRewards = ClonePhysicalRewardList(other._physicalRewards);
	}

	public RewardRule(int minRank, List<Reward> rewards)
	{
		_minRank = minRank;
		_rewards = CloneRewardList(rewards);
	}

	/// <summary>
	/// This is virtual, but it always constructs a base RewardRule, so a subclass must override it
	/// to keep its type.
	/// </summary>
	public virtual RewardRule Clone()
	{
		return new RewardRule()
		{
			MinRank = _minRank,
			Rewards = CloneRewardList(_rewards),
			Items = new List<string>(_items),
			_physicalRewards = ClonePhysicalRewardList(_physicalRewards)
		};
	}
	#endregion

	public override bool Equals(object obj)
	{
		if (obj == null || GetType() != obj.GetType())
		{
			return false;
		}

		RewardRule other = (RewardRule)obj;

		if (MinRank != other.MinRank)
		{
			return false;
		}

		if (!Reward.ListEquals(Rewards, other.Rewards))
		{
			return false;
		}

		if (_items.Count != other._items.Count)
		{
			return false;
		}

		// Items are compared in order, and duplicates count.
		for (int i = 0; i < _items.Count; ++i)
		{
			if (_items[i] != other._items[i])
			{
				return false;
			}
		}

		if (!PhysicalRewards.DtdEquals(other.PhysicalRewards))
		{
			return false;
		}
		return true;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}

	public void AddItem(string itemId)
	{
		_items.Add(itemId);
	}

	public void RemoveItem(string itemId)
	{
		// List.Remove deletes only the first occurrence, so duplicate ids need repeated calls.
		if (ContainsItem(itemId))
		{
			_items.Remove(itemId);
		}
	}

	public bool ContainsItem(string itemId)
	{
		return _items.Contains(itemId);
	}

	public static List<Reward> CloneRewardList(List<Reward> list)
	{
		List<Reward> clone = new List<Reward>();
		for (int i = 0, iCount = list.Count; i < iCount; i++)
		{
			// A null entry throws here, unlike Reward.CloneList, which skips nulls.
			clone.Add(list[i].Clone());
		}
		return clone;
	}

	public static List<PhysicalReward> ClonePhysicalRewardList(List<PhysicalReward> list)
	{
		List<PhysicalReward> clone = new List<PhysicalReward>();
		for (int i = 0, iCount = list.Count; i < iCount; i++)
		{
			clone.Add(list[i].Clone());
		}
		return clone;
	}
}
