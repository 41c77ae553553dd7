/*
 * Detects SteamOS or a Steam Deck, first through the Steam API when it is initialized and
 * otherwise through environment variables.
 */
using System;
using Drasario.StoreCommon.Steam;
using Steamworks;

namespace Drasario.GCU3.Platforms
{
	public static class SteamOSHelper
	{
		const string STEAM_OS_ENVIRONMENT_VARIABLE = "SteamOS";
		const string STEAM_DECK_ENVIRONMENT_VARIABLE = "SteamDeck";
		
		const string ENABLED_ENVIRONMENT_VALUE = "1";
		
		public static bool IsAppRunningOnSteamOS()
		{
			//Steam is initialized
			if (SteamSystem.Initialized && SteamUtils.IsSteamRunningOnSteamDeck())
			{
				return true;
			}
			
			//Steam not initialized
			var IsRunningOnSteamOSEnvironmentVariableSet  = IsEnvironmentVariableEnabled(STEAM_OS_ENVIRONMENT_VARIABLE);
			var IsRunningOnSteamDeckEnvironmentVariableSet  = IsEnvironmentVariableEnabled(STEAM_DECK_ENVIRONMENT_VARIABLE);
			
			return IsRunningOnSteamOSEnvironmentVariableSet || IsRunningOnSteamDeckEnvironmentVariableSet;
		}
		
		private static bool IsEnvironmentVariableEnabled(string variableName)
		=> System.Environment.GetEnvironmentVariable(variableName) == ENABLED_ENVIRONMENT_VALUE;
	}
}
