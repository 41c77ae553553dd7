/*
 * Meets the race graphics contract without building anything: callers get a null root transform
 * and a warm-up that returns at once, and post-stop only runs the base cleanup.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Graphics;
using Drasario.RacingLine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Empty graphics implementation: it builds nothing and InitializeGraphics returns null.
    /// </summary>
    public class RaceGraphicsModule : IRaceGraphicsModule
    {
        public RaceGraphicsModule(IGameMode gameMode) : base(gameMode)
        {
        }
        
        public override void OnGameModePostStop()
        {
            base.OnGameModePostStop();
        }

        public override Transform InitializeGraphics()
        {
            // Callers must treat this null as "no graphics root".
            return null;
        }

        /// <summary>
        /// forceDirectUpdateMode is ignored, as there is nothing to warm up.
        /// </summary>
        public override void WarmUpGraphics(bool forceDirectUpdateMode = false)
        {
        }
    }
}
