/*
 * Driving settings blob: slow-speed cap, counter-steering and slip-angle offset ratios, and the
 * maximum lateral-deviation change speed. It also holds data for braking zones, curves and default
 * driving. A component references the blob from an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct DrivingSettingsBlob
    {
        public float maxSlowVelocity;
        public float counterSteeringControlRatio;
        public float steeringSlipAngleOffsetRatio;
        public float maxPathLateralDeviationChangeSpeed;
        public BrakingZoneDrivingData brakingZoneDrivingData;
        public CurveDrivingData curveDrivingData;
        public DefaultDrivingData defaultDrivingData;
    }

    public struct DrivingSettingsBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<DrivingSettingsBlob> blobReference;
    }
}
