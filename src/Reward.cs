using Drasario.Common;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reward point.
/// </summary>
[System.Serializable]
public sealed class Reward
{
    #region Private fields

    /// <summary>
    /// Consumable type for this reward.
    /// </summary>
    [SerializeField]
    [DtdSerializeField]
    [HideInInspector]
    private Purchase.Consumable _type;

    [SerializeField]
    [DtdSerializeField]
    [HideInInspector]
    private int _value;
    #endregion

    #region Public properties

    /// <summary>
    /// Consumable type for this reward.
    /// </summary>
    public Purchase.Consumable Type
    {
        get { return _type; }
        set { _type = value; }
    }

    /// <summary>
    /// Amount of the consumable. It may be negative, and GetRewardStringWithIcon treats a negative
    /// value as nothing to show.
    /// </summary>
    public int Value
    {
        get { return this._value; }
        set { this._value = value; }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Empty constructor.
    /// </summary>
    public Reward()
    {
        this.Type = Purchase.Consumable.Dollar;
        // The default is a zero Dollar reward, which CloneList filters out when zero rewards are
        // excluded.
        this.Value = 0;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="type"> Consumable type for this reward.</param>
    public Reward(Purchase.Consumable type, int value)
    {
        this.Type = type;
        this.Value = value;
    }

    /// <summary>
    /// Copy constructor.
    /// </summary>
    /// <param name="source"> Reward to be copied.</param>
    public Reward(Reward source)
    {
        this.Type = source.Type;
        this.Value = source.Value;
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Clone the reward list.
    /// </summary>
    /// <param name="list"> The source list to be cloned.</param>
    /// <param name="includeZeroRewards"> should the clone include rewards to be given out 
    /// that are set to 0?</param>
    /// <returns> The clone.</returns>
    public static List<Reward> CloneList(List<Reward> list,
                                         bool includeZeroRewards = true)
    {
        List<Reward> clone = new List<Reward>();
        Reward reward = null;
        for (int i = 0, iCount = list.Count; i < iCount; i++)
        {
            reward = list[i];
            if (reward != null)
            {
                // Only strictly positive values are kept when zeros are excluded, so negative
                // rewards are dropped too.
                if (includeZeroRewards || reward.Value > 0)
                {
                    clone.Add(reward.Clone());
                }
            }
        }
        return clone;
    }

    /// <summary>
    /// Clone this reward.
    /// </summary>
    /// <returns> Clone</returns>
    public Reward Clone()
    {
        return new Reward(this._type, this._value);
    }

    public override string ToString()
    {
        return Type.ToString() + " : " + Value.ToString();
    }

	public override bool Equals(object obj)
	{
		if (obj == null || GetType() != obj.GetType())
		{
			return false;
		}

		Reward other = (Reward)obj;

		if (this.Type != other.Type)
		{
			return false;
		}

		if (this.Value != other.Value)
		{
			return false;
		}

		return true;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}

	/// <summary>
	/// Compares element by element in order, so the same rewards in a different order are not
	/// equal. A null element in the first list throws.
	/// </summary>
	public static bool ListEquals(List<Reward> rewardList1, List<Reward> rewardList2)
	{
		int count1 = rewardList1.Count;
		int count2 = rewardList2.Count;

        if (count1 != count2)
			return false;

		for (int i = 0; i < count1; ++i)
		{
			Reward reward1 = rewardList1[i];
			Reward reward2 = rewardList2[i];

			if (!reward1.Equals(reward2))
				return false;
		}
		return true;
	}

    public string GetRewardStringWithIcon()
    {
        // A negative amount renders as an empty string instead of a formatted price.
        if (_value < 0)
            return "";
        return FormatHelper.FormatPrice(_type, _value, true);
    }
    #endregion

    #region Operators

	/// <summary>
	/// Rounds half to even via Mathf.Round before truncating to int. For example, 5 × 0.5 = 2.5
	/// rounds to 2, and 7 × 0.5 = 3.5 rounds to 4. It always returns a new Reward and leaves the
	/// operand unchanged.
	/// </summary>
	public static Reward operator *(Reward a, float multiplier)
	{
		var scaledValue = (int)Mathf.Round(a.Value * multiplier);

		return new Reward(a.Type, scaledValue);
	}

	#endregion
}
