using Drasario.CameraManagement;
using Drasario.CameraManagement.Modifiers;
using Drasario.Common;
using Drasario.Configuration;
using Drasario.Core.DirectionalLightFollower;
using Drasario.Core.Game;
using Drasario.Graphics;
using Drasario.Input;
using Drasario.Racing.RaceHud;
using Drasario.RacingLine;
using Drasario.TrackNetwork;
using Drasario.TrackNetwork.Visualization.SectionsRendering;
using Drasario.Vehicle.Actor.VehicleActor;
using Drasario.Vehicle.Client;
using Drasario.Vehicle.Effects.Actions.Sound.Skidding;
using Drasario.Racing.Effects.BodyDamage;
using Drasario.Racing.Effects.Brakes;
using Drasario.Racing.Effects.Dust;
using Drasario.Racing.Effects.Sound;
using Drasario.Racing.Effects.Shoulder;
using Drasario.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Base for modules that build the race's graphics and warm them up before the race shows.
    /// </summary>
    public abstract class IRaceGraphicsModule : IGameModeModule
    {
        public IRaceGraphicsModule(IGameMode gameMode) : base(gameMode)
        {
        }

        /// <summary>
        /// Returns the transform the graphics were built under, or null when nothing is built.
        /// </summary>
        public abstract Transform InitializeGraphics();
        public abstract void WarmUpGraphics(bool forceDirectUpdateMode = false);
    }
}
