/*
 * Pushes the player's assistance options from the saved game settings onto the hero vehicle while
 * a race mode runs. On game mode start it fetches the save data, subscribes to AssistancesModified
 * and applies the current values at once, and each later change applies all of them again.
 * Applying finds the first dynamics flagged IsHero and requires its input controller to be an
 * AssistanceInputControllerMixer. It then sets the ratios on that mixer and updates the drift
 * context on the vehicle's ECS entity. Delete unsubscribes, so the save data no longer calls back
 * into a deleted module.
 */
using Drasario.Racing.Game;
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Vehicle;

namespace Drasario.GCU3.GameModes.RaceModes
{
    using Racing = Drasario.Racing;
    using Dynamics = Drasario.Vehicle.Dynamics;
    public class GCU3DynamicAssistanceModule : IRaceModeModule
    {
        private GCU3GameSaveData _gameSaveData = null;

        public GCU3DynamicAssistanceModule(Core.Game.IGameMode gameMode) : base(gameMode)
        {
        }

        /// <summary>
        /// Does not check which value changed; it applies every assistance again from the stored
        /// save data.
        /// </summary>
        void OnAssistancesModified() => ApplyAssistanceFromSaveData(_gameSaveData);

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            _gameSaveData = Save.GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.GameSaveData;

            _gameSaveData.AssistancesModified += OnAssistancesModified;

            ApplyAssistanceFromSaveData(_gameSaveData);
        }

        /// <summary>
        /// Each check runs before any value is assigned, so a failed step logs an error and leaves
        /// all assistances as they were.
        /// </summary>
        public void ApplyAssistanceFromSaveData(in GCU3GameSaveData gameSaveData)
        {
            if (gameSaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(GCU3OptionsSaveData) + " null");
                return;
            }

            if (!TryGetMainPlayerVehicleDynamics(out Dynamics vehicleDynamics))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No vehicleDynamics for main Vehicle");
                return;
            }

            // Only the mixer controller carries assistance ratios; any other controller type is
            // logged and left unchanged.
            if (vehicleDynamics.InputController is not AssistanceInputControllerMixer assistanceInputControllerMixer)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No " + nameof(AssistanceInputControllerMixer));
                return;
            }

            assistanceInputControllerMixer.BrakingAssistanceRatio = gameSaveData.AssistanceBraking;
            assistanceInputControllerMixer.ThrottleAssistanceRatio = gameSaveData.AssistanceBraking;
            assistanceInputControllerMixer.SteeringAssistanceRatio = gameSaveData.AssistanceStreering;

            // The drift assistance is held on the ECS side, so it is written through the vehicle's
            // entity rather than through the controller.
            Racing.DynamicsContext.LeveledDriftContextComponentData.UpdateDriftContextRatio(vehicleDynamics.EntityECS, gameSaveData.AssistanceDrift);
        }

        public override void Delete()
        {
            if (_gameSaveData != null)
            {
                _gameSaveData.AssistancesModified -= OnAssistancesModified;
                _gameSaveData = null;
            }

            base.Delete();
        }

        /// <summary>
        /// Returns the first dynamics in list order that is flagged IsHero; if none is flagged, the
        /// out value is null and the result is false.
        /// </summary>
        private bool TryGetMainPlayerVehicleDynamics(out Dynamics vehicleDynamics)
        {
            foreach (Dynamics dynamics in DynamicsSingleton.Instance.DynamicsList)
            {
                if (dynamics.IsHero)
                {
                    vehicleDynamics = dynamics;
                    return true;
                }
            }

            vehicleDynamics = null;
            return false;
        }
    }
}
