/*
 * Adds a typed Asset that casts the stored object to T, giving null on mismatch.
 */
using System;

namespace Drasario.TrackNetwork
{
    public class AssetRef<T> : AssetRef where T: UnityEngine.Object
    {
        public new T Asset { get { return _asset as T; } }
    }
}
