/*
 * Serializable wrapper that keeps a GUID as text next to an Engine3UniqueId. The constructor
 * stores the GUID's ToString form, and Serialize writes only that string under guid, so _guid and
 * _uniqueId stay out of the output.
 */
using System;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.BiomeLibraries
{
[Serializable]
public class SelectableGUID : ISerializable
{
    [SerializeField] private string _guidString;
    [SerializeField] private DrasarioGUID _guid;
    [SerializeField] private Engine3UniqueId _uniqueId;

    public string GUIDstring => _guidString;

    public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
    {
        serializer.Serialize(ref _guidString, "guid");
    }

    public SelectableGUID(DrasarioGUID guid, Engine3UniqueId uid)
    {
        _guidString = guid.ToString();
        _uniqueId = uid;
    }
}
}
