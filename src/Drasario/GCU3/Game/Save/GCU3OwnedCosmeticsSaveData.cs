using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Save data for the player's cosmetic parts, paints, and per-vehicle-model common paints. Ids
    /// are stored in hash sets, so each part or paint is owned at most once.
    /// </summary>
    public sealed class GCU3OwnedCosmeticsSaveData : ISaveData
    {
        private static readonly byte CURRENT_VERSION = 2;
        private byte _serializedVersion = CURRENT_VERSION;

        private HashSet<UniqueId> _ownedCosmeticPartIds = new HashSet<UniqueId>();
        private HashSet<UniqueId> _ownedPaintIds = new HashSet<UniqueId>();
        private Dictionary<UniqueId, PlayerPaintsSaveData> _ownedCommonPaints = new Dictionary<UniqueId, PlayerPaintsSaveData>();

        private Action<UniqueId> _newPaintAcquiredEvent = null;
        private Action<UniqueId> _newCosmeticPartAcquiredEvent = null;

        /// <summary>
        /// Fired when a new Paint is acquired. Won't fire if the player had already acquired the paint. Parameter is the id of the paint
        /// </summary>
        public event Action<UniqueId> NewPaintAcquired
        {
            add
            {
                // Removing before adding means a handler is never registered twice, so subscribing
                // the same handler again still gives one call per event.
                _newPaintAcquiredEvent -= value;
                _newPaintAcquiredEvent += value;
            }
            remove
            {
                _newPaintAcquiredEvent -= value;
            }
        }

        /// <summary>
        /// Fired when a new CosmeticPart is acquired. Won't fire if the player had already acquired the part. Parameter is the id of the part
        /// </summary>
        public event Action<UniqueId> NewCosmeticPartAcquired
        {
            add
            {
                // Removing before adding means a handler is never registered twice, so subscribing
                // the same handler again still gives one call per event.
                _newCosmeticPartAcquiredEvent -= value;
                _newCosmeticPartAcquiredEvent += value;
            }
            remove
            {
                _newCosmeticPartAcquiredEvent -= value;
            }
        }

        /// <summary>
        /// Returns the number of acquired CosmeticParts
        /// </summary>
        public int CosmeticPartsCount => _ownedCosmeticPartIds.Count;

        /// <summary>
        /// Returns the number of acquired Paints
        /// </summary>
        public int PaintsCount => _ownedPaintIds.Count;

        /// <summary>
        /// List of all acquired CosmeticParts
        /// </summary>
        public IReadOnlyCollection<UniqueId> PartsList => _ownedCosmeticPartIds;

        /// <summary>
        /// List of all acquired Paints
        /// </summary>
        public IReadOnlyCollection<UniqueId> PaintsList => _ownedPaintIds;

        /// <summary>
        ///  Sets all non-persistent data back to their default value
        /// </summary>
        public void Reset()
        {
            _ownedCommonPaints.Clear();
            _ownedCosmeticPartIds.Clear();
            _ownedPaintIds.Clear();
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The version is written or read first, before any field that depends on it is
            // handled.
            HandleVersion(serializer);

            if (serializer.IsReading())
            {
                // The sets and common paints are emptied before reading, so loaded ids replace the
                // current ones and are not merged into them.
                _ownedCosmeticPartIds.Clear();
                _ownedPaintIds.Clear();
                _ownedCommonPaints.Clear();
            }

            // The sets are copied into lists because the serializer works with lists. When
            // reading, the filled lists are copied back into the sets, which also drops duplicate
            // ids.
            var cosmeticList = new List<UniqueId>(_ownedCosmeticPartIds);
            var paintList = new List<UniqueId>(_ownedPaintIds);

            serializer.SerializeObjects(ref cosmeticList, "OwnedCosmeticPartIds");
            serializer.SerializeObjects(ref paintList, "OwnedPaintIds");

            if (serializer.IsReading())
            {
                _ownedCosmeticPartIds.UnionWith(cosmeticList);
                _ownedPaintIds.UnionWith(paintList);
            }

            // Version 1 saves have no common paints, so the dictionary stays empty after the
            // load.
            if (_serializedVersion >= 2)
            {
                var commonPaintsDictionary = new Dictionary<string, PlayerPaintsSaveData>();
                if (serializer.IsWriting())
                {
                    foreach (var kvp in _ownedCommonPaints)
                    {
                        // Keys are written as strings and turned back into ids with UniqueId.Parse
                        // on read, so ToString and Parse must stay inverses.
                        commonPaintsDictionary[kvp.Key.ToString()] = kvp.Value;
                    }
                    serializer.SerializeObjects(ref commonPaintsDictionary, "OwnedCommonPaints");
                }
                else
                {
                    serializer.SerializeObjects(ref commonPaintsDictionary, "OwnedCommonPaints");
                    foreach (var commonPaint in commonPaintsDictionary)
                    {
                        _ownedCommonPaints[UniqueId.Parse(commonPaint.Key)] = commonPaint.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new CosmeticPart for a given UniqueId if it isn't already acquired.
        /// </summary>
        public void AddCosmeticPartId(UniqueId uniqueId)
        {
            if (_ownedCosmeticPartIds.Add(uniqueId)) //HashSet.Add() return false if already exists
            {
                _newCosmeticPartAcquiredEvent?.Invoke(uniqueId);
            }
        }

        /// <summary>
        /// The paint event fires on every call, even if the paint is already in this model's
        /// palette, unlike AddPaintId.
        /// </summary>
        public void AddCommonPaintIdForVehicle(UniqueId vehicleModelId, UniqueId paintId)
        {
            if (!_ownedCommonPaints.TryGetValue(vehicleModelId, out var commonPaints))
            {
                commonPaints = new PlayerPaintsSaveData();
                _ownedCommonPaints[vehicleModelId] = commonPaints;
            }
            commonPaints.AddPaintPalette(paintId);
            _newPaintAcquiredEvent?.Invoke(paintId);
        }

        public bool TryGetCommonPaintsForVehicle(UniqueId vehicleModelId, out IReadOnlyCollection<UniqueId> commonPaints)
        {
            if (_ownedCommonPaints.TryGetValue(vehicleModelId, out var commonPaintsData))
            {
                commonPaints = commonPaintsData.PaintPalettesId;
                return true;
            }
            commonPaints = null;
            return false;
        }

        /// <summary>
        /// Adds a new Paint for a given UniqueId if it isn't already acquired.
        /// </summary>
        public void AddPaintId(UniqueId uniqueId)
        {
            if (_ownedPaintIds.Add(uniqueId)) //HashSet.Add() return false if already exists
            {
                _newPaintAcquiredEvent?.Invoke(uniqueId);
            }
        }

        /// <summary>
        /// Used for the safe data version checker
        /// </summary>
        public byte GetCurrentVersion() => CURRENT_VERSION;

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
