/*
 * Tracks the set of part ids the player has crafted and raises NewPartCrafted whenever one is
 * added. Serialize first handles a one-byte version under the key "v", then round-trips the set
 * through a temporary list, because the serializer works on lists. When reading, the set is
 * cleared and refilled from the loaded list, so repeated ids in stored data collapse into one
 * entry.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3CraftedPartsSaveData : ISaveData, ISerializable, IVersionable
    {
        #region Constructor

        public GCU3CraftedPartsSaveData()
        {
            
        }

        #endregion
        
        #region Fields

        private static readonly byte        CURRENT_VERSION = 1;
        private byte                        _serializedVersion = CURRENT_VERSION;
        private HashSet<UniqueId>           _craftedParts = new HashSet<UniqueId>();
        private Action<UniqueId>            _newPerfPartCraftedEvent;
        #endregion

        #region Properties
        public IReadOnlyCollection<UniqueId>    CraftedParts => (_craftedParts);
        #endregion

        #region Event
        
        /// <summary>
        /// Removing before adding means subscribing the same delegate twice still leaves a single
        /// subscription, so it fires once per added part.
        /// </summary>
        public event Action<UniqueId>           NewPartCrafted
        {
            add
            {
                _newPerfPartCraftedEvent -= value;
                _newPerfPartCraftedEvent += value;
            }
            remove
            {
                _newPerfPartCraftedEvent -= value;
            }
        }

        #endregion
        #region ISaveData

        /// <summary>
        /// Only the set is cleared; subscribers and the stored version byte stay as they were.
        /// </summary>
        public void                             Reset()
        {
            _craftedParts.Clear();
        }

        public void                             Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);

            if (serializer.IsReading())
            {
                _craftedParts.Clear();
            }
            
            var serializedCraftedParts = new List<UniqueId>(_craftedParts);
            serializer.SerializeObjects(ref serializedCraftedParts, "CraftedPartIds");
            
            if (serializer.IsReading())
            {
                _craftedParts.UnionWith(serializedCraftedParts);
            }
        }
        #endregion

        #region Instance API

        /// <summary>
        /// The event is raised on every call, including for an id already in the set, which leaves
        /// the set itself unchanged.
        /// </summary>
        public void                             AddCraftedPartId(UniqueId partId)
        {
            _craftedParts.Add(partId);
            _newPerfPartCraftedEvent?.Invoke(partId);
        }
        #endregion
        public byte                         GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
        /// <summary>
        /// When writing, the stored version is forced to CURRENT_VERSION before it goes out; when
        /// reading, the value from the data overwrites it.
        /// </summary>
        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }

            serializer.Serialize(ref _serializedVersion, "v");
        }
    }
}
