/*
 * Component referencing the steering angle computation settings blob from an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SteeringAngleComputationSettingsBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<SteeringAngleComputationSettingsBlob> blobReference;
    }
}
