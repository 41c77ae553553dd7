/*
 * Stores one engineer's personal identifier, the catalog description it uses and the last
 * performance shop it visited, and serializes them by save version. The two-argument constructor
 * sets the identity fields and logs the creation. Reset returns all three fields to
 * UniqueId.Invalid.
 */
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    public class GCU3EngineerSaveData: IVersionnedSaveData<GCU3EngineerSaveVersions>, IVersionable
    {
        private UniqueId _engineerPersonalID = UniqueId.Invalid;
        public UniqueId EngineerPersonalID => _engineerPersonalID;

        private UniqueId _engineerDescriptionUId = UniqueId.Invalid;
        public UniqueId EngineerDescriptionUId => _engineerDescriptionUId;

        private UniqueId _lastVisitedPerformanceShopUId = UniqueId.Invalid;
        public UniqueId LastVisitedPerformanceShopUId
        {
            get => _lastVisitedPerformanceShopUId;
            set => _lastVisitedPerformanceShopUId = value;
        }

        public GCU3EngineerSaveData()
        {
        }
        
        public GCU3EngineerSaveData(UniqueId engineerPersonalID, UniqueId engineerDescriptionUId)
        {
            Debug.Log($"[SAVE] Engineer created ! {engineerPersonalID}");
            _engineerPersonalID = engineerPersonalID;
            _engineerDescriptionUId = engineerDescriptionUId;
        }

        public override void Reset()
        {
            _engineerPersonalID = UniqueId.Invalid;
            _engineerDescriptionUId = UniqueId.Invalid;
            _lastVisitedPerformanceShopUId = UniqueId.Invalid;
        }
        /// <summary>
        /// Handles the personal identifier first, then the description and the shop fields only
        /// when the version includes them. Otherwise the shop field keeps its current value.
        /// </summary>
        protected override void SerializeVersionned(ISerializer serializer, GCU3EngineerSaveVersions serializedVersion)
        {
            //From GCU3EngineerSaveVersions.v1_Initial
            serializer.SerializeObject(ref _engineerPersonalID, "engineerPersonalID");
            
            //From GCU3EngineerSaveVersions.v2_EngineerDescriptionUId
            if (serializedVersion >= GCU3EngineerSaveVersions.v1_AddedDescription)
                serializer.SerializeObject(ref _engineerDescriptionUId, "engineerDescriptionUId");
            else
            {
                // When the version predates stored descriptions, a random catalog description is
                // picked instead; a null result leaves the identifier as UniqueId.Invalid.
                var engineerDescription = EngineerCatalog.GetRandomDescription();
                _engineerDescriptionUId = engineerDescription?.UniqueId ?? UniqueId.Invalid;
            }
            
            //From GCU3EngineerSaveVersions.v3_LastVisitedPerformanceShop
            if (serializedVersion >= GCU3EngineerSaveVersions.v2_AddedVisitedShop)
                serializer.SerializeObject(ref _lastVisitedPerformanceShopUId, "lastVisitedPerformanceShopUId");
        }
    }
}
