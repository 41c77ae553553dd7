/*
 * Component referencing the steering target settings blob from an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SteeringTargetSettingsBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<SteeringTargetSettingsBlob> blobReference;
    }
}
