using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Common;

/// <summary>
/// A reward pool is a bracket of rewards with different rules
/// for a given user position (i.e. ranking).
/// </summary>
[System.Serializable]
public class RewardPool : RewardBase
{
	#region Private fields

	/// <summary>
	/// A list of reward rules that are selected for this reward rule.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	private List<RewardRule> _rewardRules = new List<RewardRule>();

	/// <summary>
	/// Default rewards for this pool when a user is out of range with any of the specified rules.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	private RewardRule _defaultRewards = new RewardRule();
	#endregion

	#region Public properties

	/// <summary>
	/// A list of reward rules that are selected for this reward rule.
	/// </summary>
	public List<RewardRule> RewardRules
	{
		get { return _rewardRules; }
		set { _rewardRules = value; }
	}

	/// <summary>
	/// Default rewards for this pool when a user is out of range with any of the specified rules.
	/// </summary>
	public RewardRule DefaultRewards
	{
		get { return _defaultRewards; }
		set { _defaultRewards = value; }
	}
	#endregion

	#region Constructors

	/// <summary>
	/// Tags the type so that Clone can refuse sources of a different kind.
	/// </summary>
	public RewardPool()
	{
		_rewardType = RewardBase.Type.RewardPool;
	}

	public RewardPool(RewardPool source)
		: this()
	{
		Clone(source);
	}
	#endregion

	#region Public methods

	public override void Clone(RewardBase source)
	{
		// A mismatched source leaves this pool unchanged, silently. A RewardPoolEvent carries the
		// same RewardPool tag, so it passes this check.
		if (RewardBaseType != source.RewardBaseType)
			return;

		base.Clone(source);

		RewardPool rewardPoolSource = (RewardPool)source;

		_defaultRewards = rewardPoolSource.DefaultRewards.Clone();

		// Rules are rebuilt from deep clones, so the result shares no RewardRule with the source.
		_rewardRules.Clear();

		for (int i = 0; i < rewardPoolSource.RewardRules.Count; ++i)
			_rewardRules.Add(rewardPoolSource.RewardRules[i].Clone());
	}

	public override bool Equals(RewardBase otherRewardBase)
	{
		RewardPool otherPool = otherRewardBase as RewardPool;

		// A non-pool argument becomes null here, and the typed Equals then dereferences it.
		return Equals(otherPool);
	}

	public bool Equals(RewardPool otherPool)
	{
		if (!base.Equals(otherPool))
		{
			return false;
		}

		if (!RewardRule.ListEquals(RewardRules, otherPool.RewardRules))
		{
			return false;
		}

		if (!DefaultRewards.Equals(otherPool.DefaultRewards))
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Returns the upper rank bound of the rule before i, or 0 for the first rule. It also returns
	/// 0 when there are no rules. For example, with MinRanks [3,
	/// 10], index 1 gives 3 and index 2 gives 10.
	/// </summary>
	public int GetPreviousRank(int i)
	{
		if (i == 0)
			return 0;

		if (RewardRules.Count == 0)
			return 0;

		return RewardRules[i - 1].MinRank;
	}

	// There is a need to allow the doubt that 0 may or may not appear as a reward
	public void SetRewardsByDefault()
	{
		_rewardRules.Clear();

		// The Reward(0, 0) call relies on the enum value 0 of Purchase.Consumable, with an amount
		// of zero. A single rule covers rank 1.
		_rewardRules.Add(new RewardRule { MinRank = 1, Rewards = { new Reward(0, 0) } });
	}

	/// <summary>
	/// Check whether this reward base has a minimum configuration for
	/// being given out to users.
	/// </summary>
	/// <returns></returns>
	public override bool HaveMinimumReward()
	{
		if (_defaultRewards != null && _defaultRewards.Rewards != null && _defaultRewards.Rewards.Count > 0)
			return true;

		if (_rewardRules != null && _rewardRules.Count > 0)
		{
			// A pool counts as giving rewards if the first rule, which covers rank 1, has at least
			// one reward.
			RewardRule firstRankRewards = _rewardRules[0].Rewards.Count > 0 ? _rewardRules[0] : null;

			if (firstRankRewards != null)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Get a list of modified rewards, where t at this case is for example, 
	/// the ranking position for its bounded user.
	/// </summary>
	/// <param name="inputValue"> Input value used to compute the modified value of this reward base's bezier value.</param>
	/// <returns> List of modified rewards.</returns>
	public List<Reward> GetModifiedRewards(RewardRule rule, float t)
	{
		List<Reward> newRewardList = new List<Reward>();

		// For each reward, apply this bezier modifier function model
		for (int i = 0, iCount = rule.Rewards.Count; i < iCount; ++i)
		{
			newRewardList.Add(GetModifiedReward(rule.Rewards[i], t));
		}

		return newRewardList;
	}

	/// <summary>
	/// Get a list of modified rewards, where t at this case is for example, 
	/// the ranking position for its bounded user.
	/// </summary>
	/// <param name="inputValue"> Input value used to compute the modified value of this reward base's bezier value.</param>
	/// <returns> List of modified rewards.</returns>
	public RewardRule GetModifiedRewardRule(RewardRule rule, float t)
	{
		RewardRule newRewardRule = new RewardRule(rule);

		newRewardRule.Rewards.Clear();

		// For each reward, apply this bezier modifier function model
		for (int i = 0, iCount = rule.Rewards.Count; i < iCount; ++i)
		{
			newRewardRule.Rewards.Add(GetModifiedReward(rule.Rewards[i], t));
		}

		return newRewardRule;
	}

	/// <summary>
	/// Get a specific modified reward based on a value used in the bezier model.
	/// </summary>
	/// <param name="reward"></param>
	/// <param name="modifierInput"></param>
	/// <returns></returns>
	public Reward GetModifiedReward(Reward reward, float t)
	{
		// The curve value at t scales the base amount, and the modifier's own Round is applied
		// before the cast truncates it to int.
		float y = _bezierModifier.Round(_bezierModifier.Compute(t) * reward.Value);

		return new Reward(reward.Type, (int)y);
	}

	/// <summary>
	/// Get the rewards for the first rank.
	/// </summary>
	/// <param name="modifierInput"> Input value used to compute the modified value of this reward base's bezier value.</param>
	/// <returns> List of modified rewards.</returns>
	public List<Reward> GetFirstRankRewards(float modifierInput)
	{
		if (RewardRules.Count > 0)
		{
			return GetModifiedRewards(RewardRules[0], modifierInput);
		}
		else
		{
			return new List<Reward>();
		}
	}

	/// <summary>
	/// Get all rewards in order from best ranking to the latest. This consider the rules and the default rewards.
	/// </summary>
	/// <param name="rewardLists"> List of lists of rules in order of ranking position.</param>
	/// <param name="maxRank"> Maximum ranking position that should be returned.</param>
	/// <param name="modifierInput"> Input value used to compute the modified value of this reward base's bezier value.</param>
	/// <param name="defaultRewardsList"> Output default reward list (for positions out of the rule bounds).</param>
	public void GetAllRewards(List<List<Reward>> rewardLists, int maxRank,
							  float modifierInput, List<Reward> defaultRewardsList = null)
	{
		GetAllRewards(rewardLists, null, maxRank, false, modifierInput, defaultRewardsList);
	}

	/// <summary>
	/// Get all rewards in order from best ranking to the latest. This consider the rules and the default rewards.
	/// </summary>
	/// <param name="rewardLists"> List of lists of rules in order of ranking position.</param>
	/// <param name="ruleValueList"> Min-Max ranking lists for each rule.</param>
	/// <param name="maxRank"> Maximum ranking position that should be returned.</param>
	/// <param name="fillRules"> Should ruleValueList be filled.</param>
	/// <param name="modifierInput"> Input value used to compute the modified value of this reward base's bezier value.</param> 
	/// <param name="defaultRewardsList"> Output default reward list (for positions out of the rule bounds).</param>
	public void GetAllRewards(List<List<Reward>> rewardLists,
							  List<Pair<int, int>> ruleValueList,
							  int maxRank,
							  bool fillRules,
							  float modifierInput,
							  List<Reward> defaultRewardsList = null)
	{
		// Iterates once more than the rule count. The extra pass handles the default rewards that
		// apply beyond the last rule.
		int rewardCount = _rewardRules.Count;

		for (int i = 0; i < rewardCount + 1; ++i)
		{
			//Get the min and max value used in this rule

			int min = GetPreviousRank(i) + 1;
			int max;

			// It's the default rule
			if (i >= rewardCount)
			{
				max = maxRank;

				// Default rewards are listed only when ranks remain below maxRank. Otherwise they
				// go to the output parameter and no range is recorded.
				if (min < maxRank)
				{
					rewardLists.Add(GetModifiedRewards(DefaultRewards, modifierInput));
				}
				else
				{
					fillRules = false;

					if (defaultRewardsList != null)
						defaultRewardsList.AddRange(GetModifiedRewards(DefaultRewards, modifierInput));
				}
			}
			else
			{
				// Unlike the RewardRule overload, this adds every rule regardless of maxRank.
				rewardLists.Add(GetModifiedRewards(_rewardRules[i], modifierInput));
				max = _rewardRules[i].MinRank;
			}

			if (fillRules && ruleValueList != null)
			{
				ruleValueList.Add(new Pair<int, int>(min, max));
			}
		}
	}

	/// <summary>
	/// Get all rewards in order from best ranking to the latest. This consider the rules and the default rewards.
	/// </summary>
	/// <param name="rewardLists"> List of lists of rules in order of ranking position.</param>
	/// <param name="maxRank"> Maximum ranking position that should be returned.</param>
	/// <param name="modifierInput"> Input value used to compute the modified value of this reward base's bezier value.</param>
	/// <param name="defaultRewardsList"> Output default reward list (for positions out of the rule bounds).</param>
	public void GetAllRewards(List<RewardRule> rewardRules, int maxRank,
							  float modifierInput, ref RewardRule defaultRewardRule)
	{
		GetAllRewards(rewardRules, null, maxRank, false, modifierInput, ref defaultRewardRule);
	}

	/// <summary>
	/// Get all rewards in order from best ranking to the latest. This consider the rules and the default rewards.
	/// </summary>
	/// <param name="rewardLists"> List of lists of rules in order of ranking position.</param>
	/// <param name="ruleValueList"> Min-Max ranking lists for each rule.</param>
	/// <param name="maxRank"> Maximum ranking position that should be returned.</param>
	/// <param name="fillRules"> Should ruleValueList be filled.</param>
	/// <param name="modifierInput"> Input value used to compute the modified value of this reward base's bezier value.</param> 
	/// <param name="defaultRewardsList"> Output default reward list (for positions out of the rule bounds).</param>
	public void GetAllRewards(List<RewardRule> rewardRules,
							  List<Pair<int, int>> ruleValueList,
							  int maxRank,
							  bool fillRules,
							  float modifierInput,
							  ref RewardRule defaultRewardRule)
	{
		// Counts this pool's own rules. The rewardRules argument only receives the output.
		int rewardCount = _rewardRules.Count;

		for (int i = 0; i < rewardCount + 1; ++i)
		{
			//Get the min and max value used in this rule

			int min = GetPreviousRank(i) + 1;
			int max;

			// It's the default rule
			if (i >= rewardCount)
			{
				max = maxRank;

				if (min < maxRank)
				{
					rewardRules.Add(GetModifiedRewardRule(DefaultRewards, modifierInput));
				}
				else
				{
					fillRules = false;

					if (defaultRewardRule != null)
						defaultRewardRule = GetModifiedRewardRule(DefaultRewards, modifierInput);
				}
			}
			else
			{
				// Rules that begin beyond maxRank are left out of both outputs.
				if (min <= maxRank)
				{
					rewardRules.Add(GetModifiedRewardRule(_rewardRules[i], modifierInput));
				}
				max = _rewardRules[i].MinRank;
			}

			if (fillRules && ruleValueList != null && min <= maxRank)
			{
				ruleValueList.Add(new Pair<int, int>(min, max));
			}
		}
	}

	/// <summary>
	/// Get a list of rewards for a given ranking position of a user.
	/// </summary>
	/// <param name="rank"> Ranking position for the user.</param>
	/// <param name="modifierInput"> Input value used to compute the modified value of this reward base's bezier value.</param>
	/// <returns> List of modified rewards.</returns>
	public List<Reward> GetRewardsForRank(int rank, float modifierInput)
	{
		for (int i = 0, count = _rewardRules.Count; i < count; ++i)
		{
			// Assumes the rules are sorted by ascending MinRank, and the first rule whose upper
			// bound reaches the rank wins.
			if (rank <= RewardRules[i].MinRank)
				return GetModifiedRewards(RewardRules[i], modifierInput);
		}

		// The default rewards are returned unscaled and by reference, unlike the rule branch.
		// Callers who modify the list alter the pool.
		return _defaultRewards.Rewards;
	}

	/// <summary>
	/// Get the reward rule that appropriately serves a given rank. 
	/// </summary>
	/// <param name="rank"> Rank we want to get rewards for.</param>
	/// <returns> Reward rule that serves this rank.</returns>
	public RewardRule GetRewardRuleForRank(int rank)
	{
		for (int i = 0, count = _rewardRules.Count; i < count; ++i)
		{
			if (rank <= RewardRules[i].MinRank)
				return _rewardRules[i];
		}

		// Null means the rank falls into the default rewards.
		return null;
	}

	/// <summary>
	/// Get the index of the reward rule that appropriately serves a given rank. 
	/// </summary>
	/// <param name="rank"> Rank we want to get rewards for.</param>
	/// <returns> Reward rule that serves this rank.</returns>
	public int GetRewardRuleIndexForRank(int rank)
	{
		for (int i = 0, count = _rewardRules.Count; i < count; ++i)
		{
			if (rank <= RewardRules[i].MinRank)
				return i;
		}

		return -1;
	}

	/// <summary>
	/// Get the list of rewards for a specific rank without adding a pode.
	/// The resulting RewardList is not attached to this pool.
	/// </summary>
	/// <param name="rank"></param>
	/// <returns></returns>
	public List<Reward> GetUnmodifiedRewardsForRank(int rank)
	{
		// This falls back to the default rewards when no rule covers the rank. The result is
		// always a deep copy.
		var rewards = _defaultRewards.Rewards;

		for (int i = 0; i < _rewardRules.Count; ++i)
		{
			if (rank <= RewardRules[i].MinRank)
			{
				rewards = RewardRules[i].Rewards;
				break;
			}
		}

		List<Reward> rewardsCopy = new List<Reward>();

		for (int i = 0; i < rewards.Count; ++i)
		{
			rewardsCopy.Add(new Reward(rewards[i]));
		}

		return rewardsCopy;
	}

	public void RemoveEmptyRewards()
	{
		for (int i = 0, count = _rewardRules.Count; i < count; ++i)
		{
			RemoveEmptyRewards(_rewardRules[i].Rewards);
		}

		RemoveEmptyRewards(DefaultRewards.Rewards);
	}
	#endregion

	private static void RemoveEmptyRewards(List<Reward> list)
	{
		// Iterates in reverse so that RemoveAt does not shift entries that have not been visited
		// yet. Negative values are removed too.
		for (int i = list.Count - 1; i >= 0; --i)
		{
			if (list[i].Value <= 0)
				list.RemoveAt(i);
		}
	}

	/// <summary>
	/// This method will search for similarities on reward rules.
	/// Example:
	/// list1 Min ranks = [1 .. 5], list2 Min ranks = [1 .. 7],
	/// out1 and out2 Min ranks = [1 .. 7]
	/// </summary>
	/// <param name="pool1"> Pool to be compared.</param>
	/// <param name="pool2"> Pool to be compared.</param>
	/// <param name="outPool1"> Output clone equal to the first one but with the relative rules equal to rules in pool 2.</param>
	/// <param name="outPool2"> Output clone equal to the second one but with the relative rules equal to rules in pool 1.</param>
	public static void CollapseListRulers(RewardPool pool1, RewardPool pool2,
											RewardPool outPool1, RewardPool outPool2)
	{
		int ruleCount1 = pool1.RewardRules.Count;
		int ruleCount2 = pool2.RewardRules.Count;

		int index1 = 0;
		int index2 = 0;
		RewardRule rewardRule1, rewardRule2;
		int minValue = 1;

		// Merges two sorted MinRank lists into one shared boundary set. For example, [3, 10] and
		// [5, 10] yield [3, 5, 10]. Each output rule takes the rewards of whichever source rule
		// covers that span. Output rules are appended to whatever the out pools already contain.
		while (index1 < ruleCount1 && index2 < ruleCount2)
		{
			rewardRule1 = pool1.RewardRules[index1];
			rewardRule2 = pool2.RewardRules[index2];
			// Advancing only the source or sources whose MinRank equals the minimum keeps both
			// lists aligned. Once either list is exhausted, the other list's remaining rules are
			// dropped.
			minValue = Mathf.Min(rewardRule1.MinRank, rewardRule2.MinRank);

			// The rewards are deep-copied, but items and physical rewards are not carried over
			// into the collapsed rules.
			RewardRule clone1 = new RewardRule(minValue, rewardRule1.Rewards);
			clone1.MinRank = minValue;
			outPool1.RewardRules.Add(clone1);

			RewardRule clone2 = new RewardRule(minValue, rewardRule2.Rewards);
			clone2.MinRank = minValue;
			outPool2.RewardRules.Add(clone2);

			if (index1 < ruleCount1 && rewardRule1.MinRank == minValue)
				index1++;
			if (index2 < ruleCount2 && rewardRule2.MinRank == minValue)
				index2++;
		}

		outPool1.DefaultRewards = pool1.DefaultRewards.Clone();
		outPool2.DefaultRewards = pool2.DefaultRewards.Clone();

		// The modifier is assigned by reference, so each out pool shares the source pool's curve
		// object.
		outPool1.BezierModifier = pool1.BezierModifier;
		outPool2.BezierModifier = pool2.BezierModifier;
	}
}
