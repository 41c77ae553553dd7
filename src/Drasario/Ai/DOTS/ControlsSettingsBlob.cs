/*
 * Controls settings blob holding a reaction time, plus the component that references it from an
 * entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct ControlsSettingsBlob
    {
        public float reactionTime;
    }

    public struct ControlsSettingsBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<ControlsSettingsBlob> blobReference;
    }
}
