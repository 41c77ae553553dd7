/*
 * Holds the Steam app id in a Unity-serialized private field and exposes it read-only.
 */
using System;
using UnityEngine;

namespace Drasario.StoreCommon.Steam
{
    [Serializable]
    public class SteamSerializedLoginSettings : ISteamLoginSettings
    {
        [SerializeField] private uint _steamAppId;

        public uint SteamAppId => _steamAppId;
    }
}
