/*
 * Component referencing the racing-line-to-path parameters blob from an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct RacingLineToPathParametersBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<RacingLineToPathParametersBlob> blobReference;
    }
}
