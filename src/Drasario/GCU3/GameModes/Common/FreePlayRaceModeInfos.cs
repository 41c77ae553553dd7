/*
 * Serializable data grouping free-play race modes: a FreePlayRaceModeInfos holds an ordered list
 * of sections, and each section pairs a localized title with its own list of
 * ProjectSpecificGameMode values.
 */
using Drasario.Core.Game;
using System;
using System.Collections.Generic;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
	[Serializable]
	public sealed class FreePlayRaceModeInfos
	{
		#region Fields
		/// <summary>
		/// Initialized empty so a newly built instance exposes an empty list rather than null; the
		/// property hands it out read-only.
		/// </summary>
		[SerializeField] private List<FreePlayRaceModeSectionInfos> _sectionInfosList = new List<FreePlayRaceModeSectionInfos>();
		#endregion
		
		#region Properties
		public IReadOnlyList<FreePlayRaceModeSectionInfos> SectionInfosList => _sectionInfosList;
		#endregion
	}

	/// <summary>
	/// Contains info about a section, a section has a title and a list of <see cref="ProjectSpecificGameMode"/>.
	/// </summary>
	[Serializable]
	public sealed class FreePlayRaceModeSectionInfos
	{
		#region Fields
		[SerializeField] private LocalizedString _localizedSectionTitle = new LocalizedString();
		[SerializeField] private List<ProjectSpecificGameMode> _raceModesList = new List<ProjectSpecificGameMode>();
		#endregion
		
		#region Properties
		public LocalizedString LocalizedSectionTitle => _localizedSectionTitle;
		public IReadOnlyList<ProjectSpecificGameMode> RaceModesList => _raceModesList;
		#endregion
	}
}
