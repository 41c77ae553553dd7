using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Common;

/// <summary>
/// Holds candidate rewards with picking chances, plus the bounds on how many to pick.
/// </summary>
[System.Serializable]
public class RewardRandomizer
{
	#region Private fields

	/// <summary>
	/// Minimum rewards to pick from this randomizer of rewards.
	/// </summary>
	[DtdSerializeField]
	private int _pickCountMin = 1;

	/// <summary>
	/// Maximum rewards to pick from this randomizer of rewards.
	/// </summary>
	[DtdSerializeField]
	private int _pickCountMax = 1;

	/// <summary>
	/// List of possible rewards.
	/// </summary>
	[DtdSerializeField]
	private List<RandomReward> _rewards = new List<RandomReward>();
	#endregion

	#region Public properties

	/// <summary>
	/// Minimum rewards to pick from this randomizer of rewards.
	/// </summary>
	public int PickCountMin
	{
		get { return _pickCountMin; }
		set { _pickCountMin = value; }
	}

	/// <summary>
	/// Maximum rewards to pick from this randomizer of rewards.
	/// </summary>
	public int PickCountMax
	{
		get { return _pickCountMax; }
		set { _pickCountMax = value; }
	}

	/// <summary>
	/// List of possible rewards.
	/// </summary>
	public List<RandomReward> Rewards
	{
		get { return _rewards; }
		set { _rewards = value; }
	}
	#endregion

	public RewardRandomizer()
	{

	}


	public override bool Equals(object obj)
	{
		if (obj == null || GetType() != obj.GetType())
		{
			return false;
		}

		RewardRandomizer other = (RewardRandomizer)obj;

		// Compares the counts first so that the indexed loop below cannot run past the other list.
		// The order of the rewards matters.
		if (_rewards.Count != other._rewards.Count)
		{
			return false;
		}

		if (_pickCountMax != other._pickCountMax)
		{
			return false;
		}

		if (_pickCountMin != other._pickCountMin)
		{
			return false;
		}

		for (int i = 0; i < _rewards.Count; ++i)
		{
			if (!_rewards[i].Equals(other._rewards[i]))
			{
				return false;
			}
		}

		return true;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
}
