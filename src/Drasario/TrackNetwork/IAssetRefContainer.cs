/*
 * Implementers append their AssetRef entries to a list supplied by the caller.
 */
namespace Drasario.TrackNetwork
{
    public interface IAssetRefContainer
    {
        void GetAssetRefs(System.Collections.Generic.List<AssetRef> assetRefs);
    }
}
