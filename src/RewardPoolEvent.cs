/*
 * Extends RewardPool with an event id that Clone copies and Equals compares, after the pool's own
 * rules, default rewards and bezier modifier.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

/// <summary>
/// References a player event
/// </summary>
[System.Serializable]
public class RewardPoolEvent : RewardPool
{
	#region Private fields
	/// <summary>
	/// Id for the event
	/// </summary>
	[SerializeField]
	[DtdSerializeField]
	[HideInInspector]
	private int _eventId;
	#endregion


	#region Public properties

	/// <summary>
	/// Id for the event
	/// </summary>
	public int EventId
	{
		get { return _eventId; }
		set { _eventId = value; }
	}
	#endregion


	public override void Clone(RewardBase source)
	{
		// A source with a different RewardBaseType is ignored, leaving this object unchanged.
		if (RewardBaseType != source.RewardBaseType)
			return;

		base.Clone(source);

		RewardPoolEvent eventRewardSource = (RewardPoolEvent)source;

		_eventId = eventRewardSource._eventId;
	}


	public override bool Equals(RewardBase otherRewardBase)
	{
		RewardPoolEvent otherPool = otherRewardBase as RewardPoolEvent;
		return Equals(otherPool);
	}

	public bool Equals(RewardPoolEvent otherPool)
	{
		// The base check covers the modifier, the rule list and the default rewards before the
		// event id is compared.
		if (!base.Equals(otherPool))
		{
			return false;
		}

		if (this._eventId != otherPool._eventId)
		{
			return false;
		}

		return true;
	}
}
