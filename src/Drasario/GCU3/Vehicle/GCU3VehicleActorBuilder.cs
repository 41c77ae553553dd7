/*
 * Builds gameplay vehicle actors for GCU3 races on top of the base builder. Every actor gets GCU3
 * characteristics data, a graphics module and a wall impact module. When GCU3 settings are
 * present, it also gets a pilot, an optional backfire exhaust and back-on-track modules. The local
 * player additionally gets sensors, a countdown camera, a dashboard, pilot animations, drive
 * rating and, optionally, opponent AR. Modules that need the finished actor are kept in fields and
 * set up in OnActorCreated, which is hooked to CreationCompleted at the end of the settings path
 * and unhooks itself on its first call.
 */
using Drasario.Common;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Actor.VehicleActor;
using Drasario.GCU3.Camera;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Graphics;
using Drasario.GCU3.Pilot;
using Drasario.GCU3.Race;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Sensors;
using Drasario.GCU3.Vehicles;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Characteristics;
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    public sealed class GCU3VehicleActorBuilder : VehicleActorBuilder
    {
        /// <summary>
        /// Set by AddBackOnTrackActorModule and read back in OnActorCreated, which skips each of
        /// these fields while it is null.
        /// </summary>
        private IBackOnTrackTriggerActorModule _backOnTrackTriggerActorModule = null;
        private BackOnTrackExecutionActorModule _backOnTrackExecutionActorModule = null;
        private WallImpactActorModule _wallImpactActorModule = null;

        public GCU3VehicleActorBuilder(IVehicleActorBuildRequest buildRequest, IVehicleActorFactory parentFactory)
            : base(buildRequest, parentFactory)
        {
        }

        protected override void CreateActorModules(VehicleActorBuildParameters buildParameters)
        {
            base.CreateActorModules(buildParameters);

            (VehicleActorInstance.CharacteristicsModule as VehicleActorCharacteristicsModule).SetCharacteristicsComputationData(
                new GCU3VehicleCharacteristicsComputationData(VehicleActorInstance));

            // Only PlayerRacerData counts as the local player; any other racer data, or null, gets
            // the non-player module set.
            bool isLocalPlayer = buildParameters.RacerData is Drasario.Racing.Racer.PlayerRacerData;

            GCU3VehicleActorAdditionalSettings additionalSettings = buildParameters.AdditionalData as GCU3VehicleActorAdditionalSettings;

            VehicleActorInstance.AddModule(new GraphicsActorModule(VehicleActorInstance));

            _wallImpactActorModule = new WallImpactActorModule();
            VehicleActorInstance.AddModule(_wallImpactActorModule);

            // Without GCU3 settings the actor keeps only the base, characteristics, graphics and
            // wall impact modules, and OnActorCreated is not subscribed.
            if (additionalSettings == null)
            {
                return;
            }

            VehicleActorInstance.AddModule(new PilotActorModule(VehicleActorInstance, isLocalPlayer, additionalSettings.PilotActorModuleSettings));

            VehicleBackfireExhaustExtensionData exhaustData;

            // The exhaust module is added only when the model's description carries backfire data;
            // see TryGetExhaustData.
            VehicleDescription vehicleDescription = buildParameters.VehicleSaveData.VehicleModel.VehicleDescription;
            if (TryGetExhaustData(vehicleDescription, out exhaustData))
            {
                VehicleActorInstance.AddModule(new VehicleBackfireExhaustActorModule(VehicleActorInstance, exhaustData));
            }

            if (isLocalPlayer)
            {
                VehicleActorInstance.AddModule(new SensorsActorModule(VehicleActorInstance));
                VehicleActorInstance.AddModule(new CountdownCameraActorModule(VehicleActorInstance, additionalSettings.CountdownCameraSettings));
                VehicleActorInstance.AddModule(new VehicleActorDashboardModule(VehicleActorInstance));
                VehicleActorInstance.AddModule(new PilotIKAnimationActorModule(VehicleActorInstance, additionalSettings.PilotIKAnimationsSettings));
                VehicleActorInstance.AddModule(new PilotWheelAnimationActorModule(VehicleActorInstance, additionalSettings.PilotWheelAnimationActorModuleSettings));
                VehicleActorInstance.AddModule(new DriveRatingActorModule(VehicleActorInstance));

                // Local player opponents AR with closed vehicle view
                if (additionalSettings.OpponentRacerARActorModuleParameters != null)
                {
                    VehicleActorInstance.AddModule(new OpponentRacerARActorModule(VehicleActorInstance, additionalSettings.OpponentRacerARActorModuleParameters));
                }
            }

            // Back-on-track modules are added for every racer that reaches this point, local or
            // not.
            AddBackOnTrackActorModule(additionalSettings.HighwayBackOnTrackTriggerActorModuleSettings);

            // Subscribed last, so the handler finds the module fields already assigned.
            VehicleActorInstance.CreationCompleted += OnActorCreated;
        }

        protected override IVehicleActorDataModule InstantiateVehicleActorDataModule(VehicleActorBuildParameters buildParameters)
        {
            bool isLocalPlayer = buildParameters.RacerData is Drasario.Racing.Racer.PlayerRacerData;
            return new GCU3VehicleActorDataModule(VehicleActorInstance, isLocalPlayer);
        }

        protected override VehicleActorCustomizationModule InstantiateVehicleActorCustomizationModule(VehicleActor vehicleActorInstance)
        {
            return new GCU3VehicleActorCustomizationModule(vehicleActorInstance);
        }

        /// <summary>
        /// Unsubscribes first so it runs once per actor. Wall impact and back-on-track execution
        /// get the event's actor, while the trigger is bound to the dynamics entity of
        /// VehicleActorInstance.
        /// </summary>
        private void OnActorCreated(IVehicleActor vehicleActor)
        {
            vehicleActor.CreationCompleted -= OnActorCreated;

            if (_wallImpactActorModule != null)
            {
                _wallImpactActorModule.InitializeModule(vehicleActor);
            }

            if (_backOnTrackTriggerActorModule != null)
            {
                // The trigger works on ECS data, so it gets the default world's EntityManager and
                // the vehicle dynamics entity rather than the actor.
                EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                _backOnTrackTriggerActorModule.InitializeComponents(entityManager, VehicleActorInstance.DynamicsModule.Dynamics.EntityECS);
            }

            if (_backOnTrackExecutionActorModule != null)
            {
                _backOnTrackExecutionActorModule.InitializeModule(vehicleActor);
            }
        }

        /// <summary>
        /// Returns false with exhaustData null both when the description has no
        /// VehicleBackfireExhaustExtension and when that extension has no data.
        /// </summary>
        private bool TryGetExhaustData(in VehicleDescription vehicleDescription, out VehicleBackfireExhaustExtensionData exhaustData)
        {
            var exhaustDataHolder = vehicleDescription.GetExtension<VehicleBackfireExhaustExtension>();
            if (exhaustDataHolder == null)
            {
                exhaustData = null;
                return false;
            }

            exhaustData = exhaustDataHolder.BackfireExhaustExtensionData;
            return exhaustData != null;
        }

        /// <summary>
        /// Picks the trigger from the current race setup: if highway traffic is enabled, it uses
        /// HighwayBackOnTrackTriggerActorModule with the given settings; otherwise it uses the
        /// default trigger. With no race setup it logs an error and also falls back to the default.
        /// The execution module is added in every case.
        /// </summary>
        private void AddBackOnTrackActorModule(HighwayBackOnTrackTriggerActorModuleSettings highwayBackOnTrackSettings)
        {
            bool isTrafficEnabled = false;
            if (GCU3RaceModeHelpers.TryGetCurrentRaceModeSetup(out IRaceModeSetup raceModeSetup))
            {
                isTrafficEnabled = raceModeSetup.EnableHighwayTraffic;
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>(
                    "There is no IRaceModeSetup ! Setting default back on track.");
            }

            if (isTrafficEnabled)
            {
                _backOnTrackTriggerActorModule = new HighwayBackOnTrackTriggerActorModule(highwayBackOnTrackSettings);
            }
            else
            {
                _backOnTrackTriggerActorModule = new DefaultBackOnTrackTriggerActorModule();
            }

            VehicleActorInstance.AddModule(_backOnTrackTriggerActorModule);

            _backOnTrackExecutionActorModule = new BackOnTrackExecutionActorModule();
            VehicleActorInstance.AddModule(_backOnTrackExecutionActorModule);
        }
    }
}
