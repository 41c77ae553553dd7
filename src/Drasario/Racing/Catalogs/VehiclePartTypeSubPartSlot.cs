/*
 * A sub-part slot on a part type. It stores its own unique id, the id of the linked part type, a
 * status, a UI hotspot name and whether it inherits material. The linked part type description is
 * resolved on demand from the part type catalog and then cached.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using JetBrains.Annotations;
using Drasario.Common;
using System;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeSubPartSlot : IUnique
    {
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePartTypeDescription))] 
        private UniqueId _linkedTypeId = UniqueId.Invalid;
        
        [DtdSerializeField]
        private SubPartSlotStatus _slotStatus;
        
        [DtdSerializeField]
        private string _uiHotspotName = "H_UI_";

        [DtdSerializeField]
        private bool _inheritMaterial;
        
        /// <summary>
        /// Cache for LinkedType; it stays null until a lookup succeeds.
        /// </summary>
        private VehiclePartTypeDescription _linkedPartType;

        public UniqueId UniqueId => _uniqueId;
        public UniqueId LinkedTypeId => _linkedTypeId;
        public SubPartSlotStatus SlotStatus => _slotStatus;
        public bool InheritMaterial => _inheritMaterial;
        public string UIHotspotName => _uiHotspotName;
        
        public VehiclePartTypeDescription LinkedType
        {
            get
            {
                if (_linkedPartType == null)
                {
                    var linkedPartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
                    _linkedPartType = linkedPartTypeCatalog.Data?.GetDescription(_linkedTypeId);
                    // A miss is logged only once the catalog reports itself loaded. Misses are not
                    // cached, so every later read retries the lookup.
                    if (_linkedPartType == null && linkedPartTypeCatalog.IsCatalogLoaded) //We don't care about the result if the catalog is not yet ready
                    {
                        Logger.LogError(GetType().Name, $"Couldn't find {nameof(VehiclePartTypeDescription)} ({_linkedTypeId}) in {linkedPartTypeCatalog.name}. Check subslots configuration.");
                    }
                }
                return _linkedPartType;
            }
        }
        
        public override string ToString()
        {
            // Reading LinkedType here can trigger the catalog lookup and its error log; an
            // unresolved type prints as Unknown Type.
            return $"{(LinkedType != null ? LinkedType.Name : "Unknown Type")} on {_uiHotspotName} ({_uniqueId})";
        }
    }
}
