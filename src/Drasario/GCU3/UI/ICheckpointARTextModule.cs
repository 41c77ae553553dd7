/*
 * Abstract race-mode module that checkpoint AR elements query for the text and colour of a marker,
 * which it fills in through the ref arguments.
 */
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public abstract class ICheckpointARTextModule : IRaceModeModule
    {
        public ICheckpointARTextModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public abstract void GetInfoTextAndColor(IRaceMarker marker, CheckpointARElement.MarkerType _currentMarkerType,
            ref string text, ref Color color);
    }
}
