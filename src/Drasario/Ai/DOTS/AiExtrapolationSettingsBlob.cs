using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Blob version of AiExtrapolationSettings
    /// </summary>
    public struct AiExtrapolationSettingsBlob
    {
        /// <summary>
        /// A BlobArray stores a relative offset, so this struct must be built with a BlobBuilder
        /// and used only by reference inside the blob, never copied by value.
        /// </summary>
        public float extrapolationTimeStep;
        public BlobArray<float> extrapolationTimes;
    }

    /// <summary>
    /// Single Entity component used to shared AI Extrapolation data for all the AI.
    /// </summary>
    public struct AiExtrapolationSettingsBlobContainer : IComponentData
    {
        /// <summary>
        /// BlobAssetReference of the Extrapolation settings shared for all AI.
        /// </summary>
        public BlobAssetReference<AiExtrapolationSettingsBlob> blobReference;
    }
}
