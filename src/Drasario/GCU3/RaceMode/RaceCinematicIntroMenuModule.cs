/*
 * UI module for the race cinematic intro menu; the asset reference and preload flag go straight to
 * the generic game mode UI base.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.RaceMode;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
	public sealed class RaceCinematicIntroMenuModule : IGameModeUIModule<Race.UI.RaceCinematicIntroMenu>
	{
		public RaceCinematicIntroMenuModule(IGameMode gameMode, UnityEngine.AddressableAssets.AssetReference assetRef, bool preload) : base(gameMode, assetRef, preload)
		{ }
	}
}
