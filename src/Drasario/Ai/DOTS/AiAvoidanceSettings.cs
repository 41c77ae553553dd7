using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Blob version of AvoidanceSettings
    /// </summary>
    public struct AiAvoidanceSettingsBlob
    {
        /// <summary>
        /// Fields hold plain floats so the struct can be built into one blob asset and read by
        /// every AI through the container's reference.
        /// </summary>
        public float clrSamplingPeriod;
        public float lateralSafetyDistance;
        public float noseToTailSafetyDistance;
    }

    /// <summary>
    /// Single Entity component used to shared AI Avoidance data for all the AI.
    /// </summary>
    public struct AiAvoidanceSettingsBlobContainer : IComponentData
    {
        /// <summary>
        /// BlobAssetReference of the Avoidance settings shared for all AI.
        /// </summary>
        public BlobAssetReference<AiAvoidanceSettingsBlob> blobReference;
    }
}
