using System;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
	/// This class contains data for the assign engineers achievement.
	/// </summary>
	[Serializable]
	internal sealed class AssignEngineersAchievementParameters : AchievementParameter
	{
		#region Fields
		/// <summary>
        /// The number of engineers required to unlock the achievement.
        /// </summary>
		[SerializeField]
		private int _requiredEngineersCount = 24;

		/// <summary>
		/// Defaults to 24 engineers when the serialized asset does not override it.
		/// </summary>
		internal int RequiredEngineersCount => _requiredEngineersCount;
		#endregion
	}
}
