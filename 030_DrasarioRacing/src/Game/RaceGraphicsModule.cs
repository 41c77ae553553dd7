using Drasario.CameraManagement;
using Drasario.CameraManagement.Modifiers;
using Drasario.Common;
using Drasario.Configuration;
using Drasario.Core.Game;
using Drasario.Graphics;
using Drasario.Racing.RaceHud;
using Drasario.RacingLine;
using Drasario.Vehicle.Client;
using Drasario.Racing.Effects.BodyDamage;
using Drasario.Racing.Effects.Brakes;
using Drasario.Racing.Effects.Dust;
using Drasario.Racing.Effects.Sound;
using Drasario.Racing.Effects.Shoulder;
using Drasario.Vehicle.Save;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using Drasario.Racing.Studio.RaceOptions;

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
            return null;
        }

        public override void WarmUpGraphics(bool forceDirectUpdateMode = false)
        {
        }
    }
}
