using System;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
	/// This class contains data for the completion of a chapter achievement.
	/// </summary>
	[Serializable]
	internal sealed class CompleteChapterAchievementParameters : AchievementParameter
	{
		#region Fields
		[SerializeField]
		[UniqueIdLinkerAttribute(typeof(ChapterDescription))]
		private UniqueId _chapterId = UniqueId.Invalid;

		internal UniqueId ChapterId => _chapterId;

		#endregion Fields
	}
}
