/*
 * Component referencing the steering PID settings blob.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct SteeringPidSettingsBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<PidSettingsBlob> blobReference;
    }
}
