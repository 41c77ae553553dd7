using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
	/// This class contains the datas of the enthusiast club achievements.
	/// </summary>
	[Serializable]
	internal sealed class EnthusiastClubAchievementParameters : AchievementParameter
	{
		[SerializeField]
		private int _requiredCarsNumberInClub = 10;

		internal int RequiredCarsNumberInClub => _requiredCarsNumberInClub;
	}
}
