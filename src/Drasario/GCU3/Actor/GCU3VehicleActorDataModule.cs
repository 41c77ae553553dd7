using Drasario.Game.Actor;
using Drasario.GCU3.Save;
using Drasario.GCU3.Sensors;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Actor
{
    /// <summary>
    /// Tracks the driven distance of the player's vehicle and writes it to its save data when the
    /// module is deleted.
    /// </summary>
    public sealed class GCU3VehicleActorDataModule : VehicleActorDataModule, IPreloadInitializationActorModule, IUpdatableActorModule
    {
        private bool _isPlayer;
        private GCU3VehicleSaveData _saveData = null;
        private ISensor _totalDistanceSensor = null;
        private float _initialDistance = 0;
        private float _totalDistance = 0;

        public float InitialDistance => _initialDistance;
        public float TotalDistance => _totalDistance;

        public GCU3VehicleActorDataModule(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor, bool isPlayer)
            : base(vehicleActor)
        {
            _isPlayer = isPlayer;
        }

        public override void Delete()
        {
            if (_saveData != null)
            {
                // The sensor's latest reading (the loaded distance before any) is stored as the new
                // EngineDistance; InitialDistance keeps the value loaded at start.
                _saveData.EngineDistance = _totalDistance;

                // Saving is skipped when no save strategy instance exists, for example during
                // teardown; the value is still set on the save data.
                if (GCU3SaveStrategy.HasInstance)
                {
                    GCU3SaveStrategy.Instance.GetModule<Game.Save.GCU3PlayerSaveModule>().TrySave();
                }

                _saveData = null;
            }

            _totalDistanceSensor = null;

            base.Delete();
        }

        public void PreloadInitialize()
        {
            // Tracking starts only for the player, with GCU3 save data and a sensors module;
            // otherwise Delete writes nothing.
            if (_isPlayer && VehicleActor.SaveData is GCU3VehicleSaveData saveData && VehicleActor.TryGetFirstModule(out SensorsActorModule sensorsActorModule))
            {
                _saveData = saveData;
                _initialDistance = saveData.EngineDistance;
                _totalDistance = _initialDistance;
                _totalDistanceSensor = sensorsActorModule.RetrieveSensor(VehicleDynamicsBuiltInSensors.TotalDistance);
            }
        }

        public void Update(float deltaTime)
        {
            if (_totalDistanceSensor != null)
            {
                // Read every update so Delete has a recent value; if Update never runs, the total
                // stays the loaded distance and that gets saved.
                _totalDistance = _totalDistanceSensor.RetrieveValue();
            }
        }
    }
}
