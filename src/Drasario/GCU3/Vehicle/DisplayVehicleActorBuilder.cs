/*
 * Builds a vehicle actor meant only for display. After the base builder creates the standard
 * modules, it swaps in GCU3 characteristics data, adds interior view and graphics modules, and
 * removes the network, racing line, input controller and race modules. The sound and FX modules
 * are taken off the actor but handed to a private holder module, whose Delete is where they get
 * deleted.
 */
using Drasario.Game.Actor;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Actor.VehicleActor;
using Drasario.GCU3.Graphics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Characteristics;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
	/// <summary>
	/// Specific VehicleActorBuilder for GCU3 custom modules.
	/// </summary>
	public sealed class DisplayVehicleActorBuilder : VehicleActorBuilder
	{
		public DisplayVehicleActorBuilder(IVehicleActorBuildRequest buildRequest, IVehicleActorFactory parentFactory) : base(buildRequest, parentFactory)
		{
		}

		protected override void CreateActorModules(VehicleActorBuildParameters buildParameters)
		{
			// The steps below read CharacteristicsModule, SoundModule, FxModule and the other
			// modules being removed, so the base call has to run first.
			base.CreateActorModules(buildParameters);

			(VehicleActorInstance.CharacteristicsModule as VehicleActorCharacteristicsModule).SetCharacteristicsComputationData(new GCU3VehicleCharacteristicsComputationData(VehicleActorInstance));
			
			// The cast gives null when AdditionalData is null or of another type, and then no
			// interior view module is added.
			GCU3VehicleActorAdditionalSettings additionalSettings = buildParameters.AdditionalData as GCU3VehicleActorAdditionalSettings;

			if (additionalSettings != null && additionalSettings.VehicleInteriorViewActorModuleParameters != null)
			{
				VehicleActorInstance.AddModule(new VehicleInteriorViewActorModule(VehicleActorInstance, additionalSettings.VehicleInteriorViewActorModuleParameters));
			}

			VehicleActorInstance.AddModule(new GraphicsActorModule(VehicleActorInstance));

			// Store custom modules before we remove
			var soundModule = VehicleActorInstance.SoundModule;
			var fxModule = VehicleActorInstance.FxModule;

			VehicleActorInstance.RemoveModule(soundModule);
			VehicleActorInstance.RemoveModule(fxModule);

			// Our display actor doesn't own these modules and must manage them
			VehicleActorInstance.AddModule(new DetachedModulesOwner(new IActorModule[] { fxModule, soundModule }));

			// Remove modules not needed for display actor
			VehicleActorInstance.RemoveModule(VehicleActorInstance.NetworkModule);
			VehicleActorInstance.RemoveModule(VehicleActorInstance.RacingLineModule);
			VehicleActorInstance.RemoveModule(VehicleActorInstance.VehicleInputControllerActorModule);
			VehicleActorInstance.RemoveModule(VehicleActorInstance.RaceModule);
		}

		/// <summary>
		/// Only PlayerRacerData counts as the local player; any other racer data type, or null,
		/// gives false.
		/// </summary>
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
		/// Holds modules that were taken off the actor so they can still be deleted; every
		/// lifecycle callback except Delete does nothing.
		/// </summary>
		private sealed class DetachedModulesOwner : IActorModule
		{
			private IActorModule[] _detachedModules;

			public DetachedModulesOwner(IActorModule[] detachedModules)
			{
				_detachedModules = detachedModules;
			}

			public void Delete()
			{
				if (_detachedModules == null)
				{
					return;
				}

				// Null entries are skipped, so a module that was missing on the actor does no harm
				// here.
				foreach(var module in _detachedModules)
				{
					if (module != null)
					{
						module.Delete();
					}
				}

				// Clearing the array makes a second Delete return early instead of deleting the
				// same modules twice.
				_detachedModules = null;
			}

			public void Deactivate()
			{
			}

			public void Activate()
			{
			}

			public void OnModuleAdded(IActorModule addedModule)
			{
			}

			public void OnModuleRemoved(IActorModule removedModule)
			{
			}

			public void OnModuleAttached()
			{
			}

			public void OnModuleDetached()
			{
			}
		}
	}
}
