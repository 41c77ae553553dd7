/*
 * Packs the grazing state held in a GrazingContextComponentData's NativeGrazingContext into one
 * read-only struct, which is filled once in its constructor and cannot be changed afterwards.
 */
namespace Drasario.GCU3.Dynamics.System
{
    using Drasario.Vehicle.DOTS;
    public readonly struct GrazingContextInfos
    {
        public readonly NativeContext NativeContext;
        public readonly int NumberOfGrazedVehicles;
        public readonly bool IsTheVehicleCollidingTheParentOfGrazingZone;
        public readonly float RelativeVelocityWithRespectToGrazingZone;
        
        public readonly bool HasTheVehicleCrossedAGrazingZone;
        
        /// <summary>
        /// The component is passed by readonly reference, so reading its fields does not copy the
        /// whole component first.
        /// </summary>
        public GrazingContextInfos(in GrazingContextComponentData grazingContextComponentData)
        {
            NativeContext = grazingContextComponentData.NativeGrazingContext.NativeContext;
            NumberOfGrazedVehicles = grazingContextComponentData.NativeGrazingContext.NumberOfGrazedVehicles;
            IsTheVehicleCollidingTheParentOfGrazingZone = grazingContextComponentData.NativeGrazingContext.IsTheVehicleCollidingTheParentOfGrazingZone;
            RelativeVelocityWithRespectToGrazingZone = grazingContextComponentData.NativeGrazingContext.RelativeVelocityWithRespectToGrazingZone;
            // The source field IsGrazingCrossedZone appears here under a different name.
            HasTheVehicleCrossedAGrazingZone = grazingContextComponentData.NativeGrazingContext.IsGrazingCrossedZone;
        }
    }
}
