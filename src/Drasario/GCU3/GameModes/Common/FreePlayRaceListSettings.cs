/*
 * Asset that configures the free-play race list: which race descriptions appear, the order of
 * countries and of race anatomies, the localized name of each anatomy, and the grouped race modes
 * offered in solo and in splitscreen. The lists are exposed read-only. The two lookup methods
 * resolve anatomy names from the settings list, and the first entry for an anatomy wins.
 */
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.GCU3.Catalogs;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
	/// <summary>
	/// Setting for the Race list.
	/// </summary>
	[Drasario.Common.UseVisualElements]
	public sealed class FreePlayRaceListSettings : ScriptableObject
	{
		/// <summary>
		/// Values start at 1 and Unity serializes enums as integers, so renumbering them changes
		/// what already serialized lists and settings refer to.
		/// </summary>
		public enum RaceAnatomy
		{
			Sprint  = 1,
			Loop    = 2,
			Highway = 3,
		}

		#region Fields

		[SerializeField, UniqueIdLinker(typeof(RaceDescription))]          private List<UniqueId>               _raceDescriptionUniqueIdsList       = new List<UniqueId>();
		[SerializeField, UniqueIdLinker(typeof(CountryDescription))]       private List<UniqueId>               _countriesOrderList                 = new List<UniqueId>();
		[SerializeField]                                                   private List<RaceAnatomy>            _raceAnatomiesOrderList             = new List<RaceAnatomy>();
		[SerializeField]                                                   private List<RaceAnatomySettings>    _raceAnatomySettingsList            = new List<RaceAnatomySettings>();
		[SerializeField]                                                   private FreePlayRaceModeInfos        _soloRaceModeInfos                  = new FreePlayRaceModeInfos();
		[SerializeField]                                                   private FreePlayRaceModeInfos        _splitscreenRaceModeInfos           = new FreePlayRaceModeInfos();

		#endregion Fields

		#region Properties
		public IReadOnlyList<UniqueId> RaceDescriptionUniqueIdsList => _raceDescriptionUniqueIdsList;
		public IReadOnlyList<UniqueId> CountriesOrderList => _countriesOrderList;
		public FreePlayRaceModeInfos SoloRaceModeInfos => _soloRaceModeInfos;
		public FreePlayRaceModeInfos SplitscreenRaceModeInfos => _splitscreenRaceModeInfos;
		public IReadOnlyList<RaceAnatomy> RaceAnatomiesOrderList => _raceAnatomiesOrderList;
		#endregion Properties

		#region PublicFunction
		/// <summary>
		/// Linear search that skips null entries and returns the first setting whose anatomy
		/// matches; on no match the out value is null and the result is false.
		/// </summary>
		public bool TryGetRaceAnatomyNameLocalizedString(in RaceAnatomy raceAnatomy, out LocalizedString nameLocalizedString)
		{
			for (int i = 0, count = _raceAnatomySettingsList.Count; i < count; ++i)
			{
				var raceAnatomySettings = _raceAnatomySettingsList[i];
				if (raceAnatomySettings != null && raceAnatomySettings.RaceAnatomy == raceAnatomy)
				{
					nameLocalizedString = raceAnatomySettings.NameLocalizedString;
					return true;
				}
			}

			nameLocalizedString = null;
			return false;
		}

		/// <summary>
		/// Builds a new dictionary on each call. When two entries share an anatomy only the first
		/// is kept, so [Loop→A, Sprint→B, Loop→C] gives {Loop: A, Sprint: B}, which matches what
		/// TryGetRaceAnatomyNameLocalizedString returns for Loop.
		/// </summary>
		public Dictionary<RaceAnatomy, LocalizedString> ConstructRaceAnatomyNameLocalizedStringDictionary()
		{
			var dic = new Dictionary<RaceAnatomy, LocalizedString>();

			for (int i = 0, count = _raceAnatomySettingsList.Count; i < count; ++i)
			{
				var raceAnatomySettings = _raceAnatomySettingsList[i];
				var raceAnatomy = raceAnatomySettings.RaceAnatomy;

				if (!dic.ContainsKey(raceAnatomy))
				{
					dic.Add(raceAnatomy, raceAnatomySettings.NameLocalizedString);
				}
			}
			return dic;
		}
		#endregion PublicFunction
	}
}
