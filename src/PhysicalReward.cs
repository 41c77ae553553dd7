using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;

/// <summary>
/// Physical reward.
/// </summary>
[System.Serializable]
public class PhysicalReward
{
	#region Private fields

	/// <summary>
	/// Name of physical prize.
	/// </summary>
	[SerializeField, DtdSerializeField]
	private string _name;

	/// <summary>
	/// Physical reward's image url.
	/// This is used to be displayed in catalog and physical reward offers.
	/// </summary>
	[SerializeField, DtdSerializeField]
	private string _imageURL;

	/// <summary>
	/// Claim URL is the URL that is used in a browser to claim the reward through the web.
	/// This adds by default the user unique ID new physical reward and the redirect URI after claiming the reward.
	/// </summary>
	[SerializeField, DtdSerializeField]
	private string _claimRewardURL;

	#endregion

	#region Public properties

	/// <summary>
	/// Name of physical prize.
	/// </summary>
	public string Name
	{
		get { return _name; }
		set { _name = value; }
	}

	/// <summary>
	/// Physical reward's image url.
	/// This is used to be displayed in catalog and physical reward offers.
	/// </summary>
	public string ImageURL
	{
		get { return _imageURL; }
		set { _imageURL = value; }
	}

	/// <summary>
	/// Claim URL is the URL that is used in a browser to claim the reward through the web.
	/// This adds by default the user unique ID new physical reward and the redirect URI after claiming the reward.
	/// </summary>
	public string ClaimRewardURL
	{
		get { return _claimRewardURL; }
		set { _claimRewardURL = value; }
	}

	#endregion

	#region Constructors

	public PhysicalReward()
	{
		this._name = "";
		this._imageURL = "";
		this._claimRewardURL = "";
	}

	/// <summary>
	/// Constructor
	/// </summary>
	/// <param name="name"></param>
	/// <param name="imageURL"></param>
	/// <param name="claimRewardURL"></param>
	public PhysicalReward(string name, string imageURL, string claimRewardURL)
	{
		this._name = name;
		this._imageURL = imageURL;
		this._claimRewardURL = claimRewardURL;
	}

	#endregion

	#region Public methods

	/// <summary>
	/// Clone the list.
	/// </summary>
	/// <param name="list"> The source list to be cloned.</param>
	/// <param name="includeZeroRewards"> should the clone include rewards to be given out 
	/// that are set to 0?</param>
	/// <returns> The clone.</returns>
	public static List<PhysicalReward> CloneList(List<PhysicalReward> list,
												 bool includeZeroRewards = true)
	{
		// Null entries in the source list are dropped from the clone rather than copied.
		List<PhysicalReward> clone = new List<PhysicalReward>();
		PhysicalReward reward = null;
		for (int i = 0, iCount = list.Count; i < iCount; i++)
		{
			reward = list[i];
			if (reward != null)
			{
				// For physical rewards, a "zero" reward means one with a null or empty name, since
				// there is no amount field.
				if (includeZeroRewards || !string.IsNullOrEmpty(reward.Name))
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
	public PhysicalReward Clone()
	{
		return new PhysicalReward(_name, _imageURL, _claimRewardURL);
	}

	public override string ToString()
	{
		return $"{_name} ; Image URL : {_imageURL} ; Claim Reward URL : {_claimRewardURL}";
	}

	/// <summary>
	/// Only exact runtime types compare equal, so a subclass instance never equals a base instance.
	/// The string comparisons are ordinal, and null equals null.
	/// </summary>
	public override bool Equals(object obj)
	{
		if (obj == null || GetType() != obj.GetType())
		{
			return false;
		}

		PhysicalReward other = (PhysicalReward)obj;

		if (_name != other._name)
		{
			return false;
		}

		if (_imageURL != other._imageURL)
		{
			return false;
		}

		if (_claimRewardURL != other._claimRewardURL)
		{
			return false;
		}

		return true;
	}
	/// <summary>
	/// Equals compares by value, but the hash stays reference-based. Two equal rewards can
	/// therefore land in different hash buckets, so do not rely on hashed collections for value
	/// lookups.
	/// </summary>
	public override int GetHashCode()
	{
		return base.GetHashCode();
	}
	#endregion
}
