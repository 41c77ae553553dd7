/*
 * Customization module whose only change from its base is that paint objects are created as
 * GCU3VehicleActorPaint.
 */
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.GCU3.Actor.VehicleActor
{
    public sealed class GCU3VehicleActorCustomizationModule : Drasario.Racing.Actor.VehicleActor.VehicleActorCustomizationModule
	{
		#region VehicleActorCustomizationModule
		public GCU3VehicleActorCustomizationModule(IRenderingAccessor renderingAccessor) : base(renderingAccessor)
		{
		}
		
		/// <summary>
		/// Every paint built through this module receives the model and paint save data passed in,
		/// unchanged.
		/// </summary>
		protected override VehicleActorPaint InstantiateVehicleActorPaint(VehicleModel vehicleModel, VehiclePaintSaveData vehiclePaintSaveData)
		{
			return new GCU3VehicleActorPaint(vehicleModel, vehiclePaintSaveData);
		}
		#endregion
	}
}
