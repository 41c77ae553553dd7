/*
 * Keeps the hero vehicle's gearbox type in line with the saved option during a race mode. On game
 * mode start it reads the save data, subscribes to GearBoxTypeModified and applies the value once.
 * Every later change reads the value again from the save data, and Delete unsubscribes.
 */
using Drasario.Racing.Game;
using Drasario.Common;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Vehicle;

namespace Drasario.GCU3.GameModes.RaceModes
{
    using Dynamics = Drasario.Vehicle.Dynamics;
    public class GCU3GearBoxTypeApplierModule : IRaceModeModule
    {
        private GCU3GameSaveData _gameSaveData = null;

        public GCU3GearBoxTypeApplierModule(Core.Game.IGameMode gameMode) : base(gameMode)
        {
        }

        /// <summary>
        /// The gearbox type passed with the event is not used; the type is read again from the
        /// stored save data.
        /// </summary>
        void OnGearBoxTypeModified(GearBoxType gearBoxType) => ApplyGearBoxTypeFromSaveData(_gameSaveData);

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            _gameSaveData = Save.GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.GameSaveData;

            _gameSaveData.GearBoxTypeModified += OnGearBoxTypeModified;

            ApplyGearBoxTypeFromSaveData(_gameSaveData);
        }

        /// <summary>
        /// Logs an error and returns without any change when the save data is null or no hero
        /// vehicle is found.
        /// </summary>
        public void ApplyGearBoxTypeFromSaveData(in GCU3GameSaveData gameSaveData)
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

            // Writes to the gearbox of the hero's input controller, whatever type that controller
            // is.
            vehicleDynamics.InputController.GearBox.Type = gameSaveData.GearBoxType;
        }

        public override void Delete()
        {
            if (_gameSaveData != null)
            {
                _gameSaveData.GearBoxTypeModified -= OnGearBoxTypeModified;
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
