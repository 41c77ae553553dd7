/*
 * Component referencing the route-planning parameters blob from an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct RoutePlanificationParametersBlobContainer : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<AiRoutePlanificationParametersBlob> blobReference;
    }
}
