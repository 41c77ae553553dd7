/*
 * Wraps a serialized list of addressable references to scenaric behaviour assets; the getter
 * returns that list itself, so callers can modify it.
 */
using Drasario.Core.Catalogs;
using Drasario.Racing.Game;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class ScenaricBehaviours
    {
        public List<AddressableReference> ScenaricBehaviourAssetRefs => _scenaricBehaviourAssetRefs;

        [DtdSerializeField]
        private List<AddressableReference> _scenaricBehaviourAssetRefs = new List<AddressableReference>();
    }
}
