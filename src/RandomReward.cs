using Drasario.Serialization;

/// <summary>
/// A reward that can be picked by a reward randomizer with a given chance.
/// </summary>
[System.Serializable]
public class RandomReward
{
	#region Private fields

	/// <summary>
	/// Chance of this reward being picked.
	/// </summary>
	[DtdSerializeField]
	private float _pickingChance = 0.1f;

	/// <summary>
	/// Modifier that can alter this reward.
	/// </summary>
	[DtdSerializeField]
	private Purchase.BezierModifier _rewardModifier = new Purchase.BezierModifier();

	/// <summary>
	/// Reward given out when picked.
	/// </summary>
	[DtdSerializeField]
	private Reward _reward = new Reward();
	#endregion

	#region Public properties

	/// <summary>
	/// Chance of this reward being picked.
	/// </summary>
	public float PickingChance
	{
		get { return _pickingChance; }
		set { _pickingChance = value; }
	}

	/// <summary>
	/// Modifier that can alter this reward.
	/// </summary>
	public Purchase.BezierModifier RewardModifier
	{
		get { return _rewardModifier; }
		set { _rewardModifier = value; }
	}

	/// <summary>
	/// Reward given out when picked.
	/// </summary>
	public Reward Reward
	{
		get { return _reward; }
		set { _reward = value; }
	}
	#endregion

	/// <summary>
	/// The modifier is named at construction, which applies to every new instance, including
	/// deserialized ones before their fields are populated.
	/// </summary>
	public RandomReward()
	{
		_rewardModifier.Name = "Modifier";
	}

	public override bool Equals(object obj)
	{
		if (obj == null || GetType() != obj.GetType())
		{
			return false;
		}

		RandomReward other = (RandomReward)obj;

		// Uses exact float equality, so chances that differ only by rounding are not equal.
		if (!_pickingChance.Equals(other._pickingChance))
		{
			return false;
		}

		// The explicit object cast selects the object Equals overload of BezierModifier rather
		// than any typed overload.
		if (!_rewardModifier.Equals((object)other._rewardModifier))
		{
			return false;
		}

		if (!_reward.Equals(other._reward))
		{
			return false;
		}

		return true;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
}
