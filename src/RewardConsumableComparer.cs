using System.Collections.Generic;

/// <summary>
/// Sort consumables by its rarity.
/// Dollar < Star
/// </summary>
public class RewardConsumableComparer : IComparer<Reward>
{
	/// <summary>
	/// Orders by the enum's underlying value, so the rarity order depends on how
	/// Purchase.Consumable is declared.
	/// </summary>
	public int Compare(Reward A, Reward B)
	{
		if (A.Type < B.Type)
			return -1;
		if (A.Type > B.Type)
			return 1;
		return 0;
	}
}
