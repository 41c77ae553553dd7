/*
 * Abstract contract for race graphics modules: derived modules build the graphics, returning a
 * Transform, and warm them up, optionally forcing direct update mode.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Graphics;
using Drasario.RacingLine;
using Drasario.TrackNetwork;
using UnityEngine;

namespace Drasario.Racing.Game
{
    public abstract class IRaceGraphicsModule : IGameModeModule
    {
        public IRaceGraphicsModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public abstract Transform InitializeGraphics();
        public abstract void WarmUpGraphics(bool forceDirectUpdateMode = false);
    }
}
