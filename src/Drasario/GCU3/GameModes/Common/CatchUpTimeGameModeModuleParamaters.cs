/*
 * Holds the catch-up threshold, default 1, that the elapsed-time gap must exceed in
 * CatchUpTimeGameModeModule.Update.
 */
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
	[Drasario.Common.UseVisualElements]
	public sealed class CatchUpTimeGameModeModuleParamaters : IGameModeModuleParameters
	{
		public float MinimumTimeToCatchUp => _minimumTimeToCatchUp;

		[SerializeField] private float _minimumTimeToCatchUp = 1f;
	}
}
