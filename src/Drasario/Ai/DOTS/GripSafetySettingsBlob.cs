/*
 * Grip safety settings blob with its data and a disable flag, plus the component referencing it
 * from an entity.
 */
namespace Drasario.Ai.DOTS
{
    using Unity.Entities;

    public struct GripSafetySettingsBlob
    {
        public GripSafetyData gripSafetyData;
        public bool disableGripSafety;
    }

    public struct GripSafetySettingsBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<GripSafetySettingsBlob> blobReference;
    }
}
