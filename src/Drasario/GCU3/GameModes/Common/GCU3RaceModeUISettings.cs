/*
 * Asset that maps each ProjectSpecificGameMode to its UI settings element.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
	[Drasario.Common.UseVisualElements]
	public sealed class GCU3RaceModeUISettings : ScriptableObject
	{
		#region Fields
		[SerializeField]          private List<GCU3RaceModeUISettingsElement> _settings = new List<GCU3RaceModeUISettingsElement>();
		#endregion Fields

		#region Publics
		/// <summary>
		/// Linear search returning the first element whose GameMode equals the given mode, so later
		/// duplicates are never reached; on no match the out value is null and the result is false.
		/// </summary>
		public bool TryGetSettings(ProjectSpecificGameMode raceMode, out GCU3RaceModeUISettingsElement settings)
		{
			for (int i = 0, count = _settings.Count; i < count; ++i)
			{
				GCU3RaceModeUISettingsElement settingsElement = _settings[i];
				if (settingsElement.GameMode == raceMode)
				{
					settings = settingsElement;
					return true;
				}
			}

			settings = null;
			return false;
		}
		#endregion Publics
	}
}
