/*
 * Static lookups that turn a ProjectSpecificGameMode into components under a level root, using the
 * details registered in IGameManager.SPECIFIC_GAMEMODES_DETAILS. Both searches include inactive
 * children. IsRuntimeDataValid combines a runtime mode with DoesModeRequireSettings to decide
 * whether runtime data is complete.
 */
using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.Core.Game
{
	public static class GameManagerHelpers
	{
		public static IGameMode RetrieveGameModeInLevel(ProjectSpecificGameMode wantedMode, GameObject levelRootObject)
		{
			ProjectSpecificGameModeDetails projectSpecificGameModeDetails = null;
			if (IGameManager.SPECIFIC_GAMEMODES_DETAILS.TryGetValue(wantedMode, out projectSpecificGameModeDetails))
			{
				Component[] componentsInChildren = levelRootObject.GetComponentsInChildren(projectSpecificGameModeDetails.GameModeType, true);
				if (componentsInChildren.Length != 0)
				{
					// Returns the first component of the registered type. The result is null when
					// the mode is unregistered, when nothing is found, or when the found component
					// is not an IGameMode.
					return componentsInChildren[0] as IGameMode;
				}
			}
			return null;
		}

		public static IGameModeSettings GetGameModeSettings(ProjectSpecificGameMode wantedMode, GameObject levelRootObject)
		{
			// Unlike RetrieveGameModeInLevel, this indexer throws KeyNotFoundException for an
			// unregistered mode.
			Type gameModeSettingsType = IGameManager.SPECIFIC_GAMEMODES_DETAILS[wantedMode].GameModeSettingsType;
			IGameModeSettings gameModeSettings = null;
			foreach (Component component in levelRootObject.GetComponentsInChildren<IGameModeSettings>(true))
			{
				// Only an exact type match counts. The first match is activated, and every other
				// settings object is deactivated, including later exact matches. A null settings
				// type deactivates all of them and returns null.
				if (component.GetType() == gameModeSettingsType && gameModeSettings == null)
				{
					gameModeSettings = (component as IGameModeSettings);
					component.gameObject.SetActive(true);
				}
				else
				{
					component.gameObject.SetActive(false);
				}
			}
			return gameModeSettings;
		}

		public static bool DoesModeRequireSettings(ProjectSpecificGameMode mode)
		{
			ProjectSpecificGameModeDetails projectSpecificGameModeDetails = IGameManager.TryGetGameModeDetails(mode);
			return projectSpecificGameModeDetails != null && projectSpecificGameModeDetails.GameModeSettingsType != null;
		}

		public static bool IsRuntimeDataValid(GameModeRuntimeData runtimeData)
		{
			// For example, the None mode is registered with a null settings type, so it is valid
			// with only a runtime game mode.
			return runtimeData.RuntimeGameMode != null && (runtimeData.RuntimeSettings != null || !GameManagerHelpers.DoesModeRequireSettings(runtimeData.ModeType));
		}
	}
}
