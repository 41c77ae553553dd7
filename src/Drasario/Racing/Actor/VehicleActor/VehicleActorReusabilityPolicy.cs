using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Game.Actor;
using Drasario.Racing.Quality;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using System;
using static Drasario.Racing.Actor.VehicleActor.VehicleActorDynamicsModule;

namespace Drasario.Racing.Actor.VehicleActor
{
/// <summary>
/// Decides whether a parked vehicle actor can be handed out again for a new build request instead
/// of building a fresh one. Every mismatch below returns false, so the caller builds a new actor.
/// </summary>
public class VehicleActorReusabilityPolicy : IVehicleActorReusabilityPolicy
{
	/// <summary>
	/// Only VehicleActorBuildParameters are understood; other parameter types are logged as errors
	/// and never reused.
	/// </summary>
	public override bool CanReuseDeactivatedActor(IVehicleActorBuildParameters requestedBuildParameters, IVehicleActor deactivatedActor)
	{
		if(!(requestedBuildParameters is VehicleActorBuildParameters vehicleActorBuildParameters))
		{
			Logger.LogError(GetType().Name, "This type of parameters is not handled : " + requestedBuildParameters.GetType().Name);
			return false;
		}

		// A null actor, builder, request or parameter set means there is nothing to compare
		// against, so the actor is not reused.
		IVehicleActorBuildParameters deactivatedActorBuildParameters = deactivatedActor?.Builder?.BuildRequest?.BuildParameters;
		if(deactivatedActorBuildParameters == null)
		{
			return false;
		}
		if(!(deactivatedActorBuildParameters is VehicleActorBuildParameters deactivatedVehicleActorBuildParameters))
		{
			return false;
		}

		VehicleSaveData requestedVehicleSaveData = vehicleActorBuildParameters.VehicleSaveData;
		VehicleSaveData deactivatedVehicleSaveData = deactivatedVehicleActorBuildParameters.VehicleSaveData;

		// A different vehicle model always needs a new actor.
		if(requestedVehicleSaveData.ModelDescUniqueID != deactivatedVehicleSaveData.ModelDescUniqueID)
		{
			return false;
		}

		// Compute quality of the vehicle. Currently already created vehicles don't support it.
		// We only unload mesh and animation, we do not reconfigure mesh and colliders, so we can't use them if the quality has changed
		VehicleActor vehicleActorToCheck = vehicleActorBuildParameters.Prefab?.GetComponent<VehicleActor>();
		// A parked actor keeps the part LOD and animation quality it was built with, so a quality
		// change since then blocks reuse. Without a prefab on the request, this check is skipped.
		if(vehicleActorToCheck != null)
		{
			VehiclePartsLODQuality partsLODQuality = QualityManager.GetQuality<VehiclePartsLODQuality>(vehicleActorToCheck.UserQualityTags);
			VehiclePartsAnimationQuality partsAnimationQuality = QualityManager.GetQuality<VehiclePartsAnimationQuality>(vehicleActorToCheck.UserQualityTags);

			if(partsLODQuality != deactivatedActor.QualityModule.PartsLODQuality ||
				partsAnimationQuality != deactivatedActor.QualityModule.PartsAnimationQuality)
			{
				return false;
			}
		}

		// get Prefab
		if(deactivatedVehicleActorBuildParameters.Prefab == null)
		{
			// This shouldn't occur in production, prefabs are' unloaded but they should not be referenced in the scene (as soon
			// as they are referenced, they are loaded automatically and the goal is to unload them when they are not used)
			// We log a warning. For now it'll work (the prefabs will still be loaded and will be unloaded in future versions if they
			// are not referenced)
			Logger.LogWarning(GetType().Name, "The previous prefab used was unloaded. These prefabs should not be referenced in " +
				"the race mode scene, but in some persistent container (or use addressables). The actor can be reused for now but " +
				"it should be temporary");
		}
		else if(vehicleActorBuildParameters.Prefab != deactivatedVehicleActorBuildParameters.Prefab)
		{
			// A missing prefab on the parked actor is tolerated with a warning above, but two
			// different non-null prefabs never match.
			return false;
		}

		// check dynamics parameters
		DynamicsInitializationParameters requestedDynamicsInitParameters =
			vehicleActorBuildParameters.DynamicsInitializationParameters as DynamicsInitializationParameters;
		DynamicsInitializationParameters deactivatedDynamicsInitParameters =
			deactivatedVehicleActorBuildParameters.DynamicsInitializationParameters as DynamicsInitializationParameters;

		// Dynamics parameters must be present on both sides or on neither.
		if(requestedDynamicsInitParameters == null && deactivatedDynamicsInitParameters != null ||
			requestedDynamicsInitParameters != null && deactivatedDynamicsInitParameters == null)
		{
			return false;
		}

		if(requestedDynamicsInitParameters != null && deactivatedDynamicsInitParameters != null)
		{
			// Collider shape is fixed at build time, so switching between simplified and full
			// colliders needs a rebuild.
			if(requestedDynamicsInitParameters.VehicleDynamicsProfile.UseSimplifiedCollider !=
				deactivatedDynamicsInitParameters.VehicleDynamicsProfile.UseSimplifiedCollider)
			{
				return false;
			}

			// Damageable part lists must match by null-ness, length and order. The same names in a
			// different order still count as a mismatch.
			if((requestedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames == null && deactivatedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames != null) ||
				(requestedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames != null && deactivatedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames == null))
			{
				return false;
			}

			if(requestedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames != null &&
				deactivatedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames != null)
			{
				if(requestedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames.Length !=
					deactivatedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames.Length)
				{
					return false;
				}

				int count = requestedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames.Length;
				for(int i = 0; i < count; i++)
				{
					// Element-wise Equals throws if a requested entry is null.
					if(!requestedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames[i].Equals(
						deactivatedDynamicsInitParameters.VehicleDynamicsProfile.DamageablePartNames[i]))
					{
						return false;
					}
				}
			}
		}

		// Everything compared matches; the actor can be reused.
		return true;
	}
}

}
