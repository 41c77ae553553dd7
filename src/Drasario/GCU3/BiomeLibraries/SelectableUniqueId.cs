/*
 * Serializable holder of one Engine3UniqueId; its Serialize hands off to the id itself, which
 * writes under the label uniqueId.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.BiomeLibraries
{
[Serializable]
public class SelectableUniqueId : ISerializable
{
    [SerializeField] private Engine3UniqueId _uniqueId;
    public Engine3UniqueId UniqueId => _uniqueId;

    public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
    {
        _uniqueId.Serialize(serializer, "uniqueId");
    }
}
}
