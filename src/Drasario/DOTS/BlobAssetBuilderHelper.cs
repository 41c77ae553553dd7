/*
 * Copies one unmanaged value into a new blob asset and returns a reference to it. The temporary
 * builder is disposed after the persistent reference is created. Nothing here keeps or frees the
 * returned reference.
 */
using Unity.Entities;
using UnityEngine;
using static Unity.Entities.BlobBuilder;

namespace Drasario.DOTS
{
    public static class BlobAssetBuilderHelper
    {
        public static BlobAssetReference<t_BlobAssetType> BuildBlobAssetReference<t_BlobAssetType>(t_BlobAssetType dataToBlobify)
            where t_BlobAssetType : unmanaged
        {
            BlobBuilder blobBuilder = new BlobBuilder(Unity.Collections.Allocator.Temp);
            ref t_BlobAssetType rootBlobAsset = ref blobBuilder.ConstructRoot<t_BlobAssetType>();
            rootBlobAsset = dataToBlobify;
            BlobAssetReference<t_BlobAssetType> returnValue = blobBuilder.CreateBlobAssetReference<t_BlobAssetType>(Unity.Collections.Allocator.Persistent);
            blobBuilder.Dispose();
            return returnValue;
        }
    }
}
