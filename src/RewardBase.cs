using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Common;

/// <summary>
/// A lot of different reward entities share basic characteristics.
/// This is a base class for them to build upon.
/// </summary>
[System.Serializable]
public abstract class RewardBase
{
	/// <summary>
	/// The values are backed by a byte and serialized, so existing numbers must not be renumbered.
	/// </summary>
	public enum Type : byte { None = 0, RewardPool = 1, RewardStar = 2 }

	#region Private fields

	/// <summary>
	/// Type of reward (create your own inheriting from this base class).
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	protected RewardBase.Type _rewardType;
	#endregion

	#region Public properties

	/// <summary>
	/// Type of reward (create your own inheriting from this base class).
	/// </summary>
	public RewardBase.Type RewardBaseType { get { return _rewardType; } }

	/// <summary>
	/// Bezier modifier that can alter this this reward.
	/// </summary>
	public Purchase.BezierModifier BezierModifier
	{
		get { return _bezierModifier; }
		set { _bezierModifier = value; }
	}
	#endregion
#region Private fields

	/// <summary>
	/// Bezier modifier that can alter this this reward.
	/// </summary>
	[SerializeField, DtdSerializeField, HideInInspector]
	protected Purchase.BezierModifier _bezierModifier = Purchase.BezierModifier.One;
	#endregion

	#region Public methods

	#region Public methods

	/// <summary>
	/// Clone this reward base.
	/// </summary>
	/// <param name="other"> Source to clone.</param>
	public virtual void Clone(RewardBase other)
	{
		// Deep-copies the modifier so the clone and the source do not share curve state.
		_bezierModifier = new Purchase.BezierModifier(other.BezierModifier);
		this._rewardType = other._rewardType;
	}

	/// <summary>
	/// Check if this reward base is equal to another one.
	/// </summary>
	/// <param name="otherRewardBase"> Reward base to check for equality.</param>
	/// <returns> True if they are equal.</returns>
	public virtual bool Equals(RewardBase otherRewardBase)
	{
		// Compares only the modifier. Subclasses extend this with their own fields.
		return _bezierModifier.Equals(otherRewardBase._bezierModifier);
	}

	/// <summary>
	/// Check whether this reward base has a minimum configuration for
	/// being given out to users.
	/// This call will return false if current data is not valid for something
	/// that the user can get.
	/// For example, a RewardPool with no default rewards will return false.
	/// </summary>
	/// <returns></returns>
	public virtual bool HaveMinimumReward()
	{
		return true;
	}

	#endregion

	#endregion

        #region Protected methods

        /// <summary>
        /// Gets a desired reward amount from a reward list, 
        /// where the rewards are identified by their type.
        /// </summary>
        /// <param name="list"> List where to look for the reward.</param>
        /// <param name="type"> Type of reward desired.</param>
        /// <returns> If not found, this returns 0.</returns>
        protected static float GetRewardInRewardList(List<Reward> list, Purchase.Consumable type)
	{
		// Returns the first matching entry only. Any later entries of the same type are ignored.
		Reward reward = list.Find(r => r.Type == type);

		if (reward != null)
			return reward.Value;

		return 0;
	}
	#endregion
	}
