using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.StoreContent
{
    /// <summary>
    /// One DLC or consumable: the game's GUID for it, its name, and its identifier on each store.
    /// </summary>
    [Serializable]
    public class DLCIdentifier
    {
        [SerializeField] private DrasarioGUID _dlcGuid;
        [SerializeField] private string _name;
        [SerializeField] private uint _steamDLCId;

        public DLCIdentifier() { }

        public DLCIdentifier(DrasarioGUID dlcGuid, string name, uint steamDLCId)
        {
            _dlcGuid = dlcGuid;
            _name = name;
            _steamDLCId = steamDLCId;
        }

        public DrasarioGUID DLCGuid => _dlcGuid;
        public string Name => _name;
        public uint SteamDLCId => _steamDLCId;
    }
}
