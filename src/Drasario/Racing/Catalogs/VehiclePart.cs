/*
 * Holds the serialized data of one vehicle part and, after deserialization, links it into a tree.
 * Each part points to the VehiclePartCollection that owns it, and a sub-part collection points
 * back to its parent part. OnPostDeserialize stores the owner, then groups sub-parts into per-slot
 * collections, which post-deserialize their own parts, so setup runs down the tree. Tree queries
 * such as root, hierarchy, lookup and flattening walk up through ParentPart or down through
 * _subParts. The in-game name is chosen by one of three naming rules.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.Platforms;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Data Struct holding all the information for one Part in a Vehicle. 
    /// </summary>
    public class VehiclePart : IUnique
    {
        /// <summary>
        /// Localization key looked up by GetLocalizedName. Its %%partType%% and %%partLevel%%
        /// placeholders are replaced for the ConcatenateTypeLevel rule.
        /// </summary>
        public static readonly string GENERIC_PART_NAME_LOCALIZED_KEY = "PARTS_GENERICNAME";

        [DtdSerializeField] UniqueId _uniqueId = UniqueId.NeedsRegistration;

        // used at runtime
        [DtdSerializeField, UniqueIdLinker(typeof(VehicleDescription)), UnityEngine.HideInInspector] 
        UniqueId _vehicleUniqueId;

        [DtdSerializeField] string _name = "Unnamed";
        /// <summary>
        /// Chooses which naming rule GetLocalizedName applies. Unrecognized values log a warning
        /// and fall back to _name.
        /// </summary>
        [DtdSerializeField] PartIngameNaming _ingameNaming;
        [DtdSerializeField] LocalizedString _localizedName = new LocalizedString();

        [DtdSerializeField,UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        UniqueId _partTypeId = UniqueId.Invalid;

        /// <summary>
        /// The slot of the parent's part type that this part fills when it is a sub-part.
        /// CreateFullSubPartsBySlot matches it against the parent type's eligible slots.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePartTypeSubPartSlot))]
        UniqueId _subPartSlotId = UniqueId.Invalid;

        [DtdSerializeField] AddressableReference _addressableReference = AddressableReference.Default;
        [DtdSerializeField] AddressableReference _animatorAddressableReference = AddressableReference.Default;

        /// <summary>
        /// Upgrade level. Collections order parts by it and look them up by it, and
        /// VehiclePartLevelComparer sorts on it.
        /// </summary>
        [DtdSerializeField] int _level;

        [DtdSerializeField] string _iconName = string.Empty;

        /// <summary>
        /// Serialized per-slot references. May be null, which GetSystemSubPartBySlot treats as an
        /// empty list.
        /// </summary>
        [DtdSerializeField] List<VehicleSubPartBySlot> _systemSubPartsBySlot;

        /// <summary>
        /// Defaults to all platforms. AvailableInGame tests it against the running device.
        /// </summary>
        [DtdSerializeField] DevicePlatform _allowedPlatforms = DevicePlatform.All;

        /// <summary>
        /// Serialized sub-parts of this part. CreateFullSubPartsBySlot may remove entries whose
        /// slot no longer qualifies.
        /// </summary>
        [DtdSerializeField, IsEditable(false)] 
        List<VehiclePart> _subParts = new List<VehiclePart>();
        /// <summary>
        /// Rebuilt by each OnPostDeserialize. Null when the part type has no eligible sub-parts,
        /// when there are no sub-parts, or after RemoveSubPart empties its last slot.
        /// </summary>
        Dictionary<UniqueId, VehiclePartCollection> _fullSubPartsBySlot = new Dictionary<UniqueId, VehiclePartCollection>();
        /// <summary>
        /// Owning collection, replaced in OnPostDeserialize. The default has no parent, so an
        /// unlinked part acts as its own root.
        /// </summary>
        VehiclePartCollection _partCollection = new VehiclePartCollection();

        public UniqueId UniqueId => _uniqueId;
        public UniqueId VehicleUniqueId => _vehicleUniqueId;
        public string Name => _name;
        public PartIngameNaming IngameNaming => _ingameNaming;
        public LocalizedString LocalizedName => _localizedName;
        public UniqueId PartTypeId => _partTypeId;
        public UniqueId SubPartSlotId => _subPartSlotId;
        public AddressableReference AddressableReference => _addressableReference;
        public AddressableReference AnimatorAddressableReference => _animatorAddressableReference;
        public int Level => _level;
        public string IconName => _iconName;
        public bool AvailableInGame => DeviceHelper.MatchPlatform(_allowedPlatforms);
        public Dictionary<UniqueId, VehiclePartCollection> FullSubPartsBySlot => _fullSubPartsBySlot;
        public List<VehicleSubPartBySlot> SystemSubParts => _systemSubPartsBySlot;
        public List<VehiclePart> SubParts => _subParts;
        public VehiclePartCollection PartCollection => _partCollection;

        public override string ToString() => $"{_name} ({_uniqueId})";

        /// <summary>
        /// The owning collection calls this for each of its parts after storing its vehicle and
        /// part type, which CreateFullSubPartsBySlot then reads.
        /// </summary>
        public void OnPostDeserialize(VehiclePartCollection parentCollection)
        {
            _partCollection = parentCollection;

            CreateFullSubPartsBySlot();
        }

        /// <summary>
        /// Groups sub-parts whose slot has FullDescription status into one VehiclePartCollection
        /// per slot id and post-deserializes each with this part as parent, so setup recurses
        /// downward. Sub-parts whose slot is not found are logged and removed.
        /// </summary>
        void CreateFullSubPartsBySlot()
        {
            // Cleared first so the early return below leaves null rather than a stale grouping.
            _fullSubPartsBySlot = null;

            // we only create when a subpart exist to create the full dictionary
            if (_partCollection.PartTypeDescription == null
                || !_partCollection.PartTypeDescription.HasEligibleSubParts
                || _subParts.Count <= 0)
            {
                return;
            }

            // Only FullDescription slots qualify. A sub-part in a slot with any other status finds
            // no match below and is removed.
            List<VehiclePartTypeSubPartSlot> desiredSubPartSlots = new List<VehiclePartTypeSubPartSlot>();
            foreach (VehiclePartTypeSubPartSlot subPartSlot in _partCollection.PartTypeDescription.EligibleSubParts.Slots)
            {
                if (subPartSlot.SlotStatus.Equals(SubPartSlotStatus.FullDescription))
                {
                    desiredSubPartSlots.Add(subPartSlot);
                }
            }

            _fullSubPartsBySlot = new Dictionary<UniqueId, VehiclePartCollection>();

            // The subparts are in the part node. We need to place them in the correct interaction for the physics.
            for (int i = _subParts.Count - 1; i >= 0; i--)
            {
                // The loop runs backward so that RemoveSubPart can take items out of _subParts
                // without skipping the following element.
                VehiclePart subPart = _subParts[i];

                UniqueId slotId = subPart.SubPartSlotId;

                VehiclePartTypeSubPartSlot slot = null;
                foreach (VehiclePartTypeSubPartSlot eligibleSubPartSlot in desiredSubPartSlots)
                {
                    if (eligibleSubPartSlot.UniqueId.Equals(slotId))
                    {
                        slot = eligibleSubPartSlot;
                        break;
                    }
                }

                // if we manage to find a corresponding slot, we add the subPart in it
                if (slot != null)
                {
                    // Check for null instance
                    if (_fullSubPartsBySlot == null)
                    {
                        _fullSubPartsBySlot = new Dictionary<UniqueId, VehiclePartCollection>();
                    }
                    // The first sub-part for a slot creates that slot's collection and later ones
                    // reuse it. VehiclePartCollection.Add ignores a repeated id.
                    if (!_fullSubPartsBySlot.ContainsKey(slotId))
                    {
                        VehiclePartCollection partColl = new VehiclePartCollection();
                        _fullSubPartsBySlot.Add(slotId, partColl);
                    }

                    _fullSubPartsBySlot[slotId].Add(subPart);
                }
                else
                {

                    // Builds the part path by prepending names while walking up ParentPart. For
                    // vehicle "V", a parentless part "Block" and sub-part "Piston", the result is
                    // "V/Block/Piston".
                    StringBuilder nameSb = new StringBuilder(subPart.Name);
                    VehiclePart parent = this;
                    while (parent != null)
                    {
                        nameSb.Insert(0, "/");
                        nameSb.Insert(0, parent.Name);
                        parent = parent.PartCollection.ParentPart;
                    }

                    nameSb.Insert(0, "/");
                    nameSb.Insert(0,  PartCollection.VehicleDescription.Gameplay.Name);

                    Logger.LogError(GetType().Name,

                                    "That sub part has been created to fill a slot (" + PartCollection.PartTypeDescription.Name + "/"
                                                                                  + slotId + 
                                                                                  ") that no longer exists ! Part : "
                                                                                  + nameSb 
                                                                                  + ". " +
                                                                                  "Removing that sub part.");

                    // An unmatched slot id was never added as a key, so RemoveSubPart only changes
                    // _subParts here. If every sub-part is removed, the dictionary stays empty
                    // rather than null.
                    RemoveSubPart(subPart.UniqueId);
                }
            }

            // then we pass on the deserialization method
            foreach (KeyValuePair<UniqueId, VehiclePartCollection> kv in _fullSubPartsBySlot)
            {
                // Every key came from a slot found in desiredSubPartSlots, so this search always
                // finds one.
                VehiclePartTypeSubPartSlot correspondingSlot = null;
                foreach (VehiclePartTypeSubPartSlot eligibleSubPartSlot in desiredSubPartSlots)
                {
                    if (eligibleSubPartSlot.UniqueId.Equals(kv.Key))
                    {
                        correspondingSlot = eligibleSubPartSlot;
                        break;
                    }
                }
                // Passes the slot's linked type as the collection's part type and this part as its
                // parent, so sub-parts resolve their own type and can walk back up the tree.
                kv.Value.OnPostDeserialize(_partCollection.VehicleDescription, correspondingSlot.LinkedType, this, correspondingSlot);
            }
        }
        
        /// <summary>
        /// Linear scan that returns the first system entry with the slot's id. Returns null when
        /// nothing matches or the list is null.
        /// </summary>
        public VehicleSubPartBySlot GetSystemSubPartBySlot(VehiclePartTypeSubPartSlot subPartSlot)
        {
            UniqueId subPSlotId = subPartSlot.UniqueId;
            int systemSubPartsCount = _systemSubPartsBySlot?.Count ?? 0;
            for (int i = 0; i < systemSubPartsCount; i++)
            {
                if (_systemSubPartsBySlot[i].SlotUniqueId == subPSlotId)
                {
                    return _systemSubPartsBySlot[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Linear search by id. Logs an error and returns null when the id is absent;
        /// FindSubPartDescription probes with ContainsSubPart first to avoid that log.
        /// </summary>
        public VehiclePart FindSubPart(UniqueId partUniqueId)
        {
            foreach (VehiclePart node in _subParts)
            {
                if (node.UniqueId.Equals(partUniqueId))
                {
                    return node;
                }
            }
            Logger.LogError(typeof(VehiclePart).Name, "Vehicle part description not present");
            return null;
        }

        /// <summary>
        /// Replaces any existing sub-part with the same id, then stamps the new one with this
        /// part's vehicle id before adding it.
        /// </summary>
        private void AddSubPart(VehiclePart vehiclePart)
        {
            // check for serialization remnant
            VehiclePart foundSubPart = FindSubPart(vehiclePart.UniqueId);
            if (foundSubPart != null)
            {
                _subParts.Remove(foundSubPart);
            }

            vehiclePart._vehicleUniqueId = _vehicleUniqueId;
            _subParts.Add(vehiclePart);
        }

        /// <summary>
        /// Removes the part from _subParts and from its slot collection. An emptied slot is
        /// dropped, and a dictionary left with no slots becomes null.
        /// </summary>
        private void RemoveSubPart(UniqueId partUniqueId)
        {

            VehiclePart subPartToRemove = FindSubPart(partUniqueId);

            _subParts.Remove(subPartToRemove);

            UniqueId slotId = subPartToRemove.SubPartSlotId;
            if (_fullSubPartsBySlot != null && _fullSubPartsBySlot.ContainsKey(slotId) && _fullSubPartsBySlot[slotId].ContainsKey(partUniqueId))
            {
                _fullSubPartsBySlot[slotId].Remove(partUniqueId);

                // avoiding having slot filled with nothing
                if (_fullSubPartsBySlot[slotId].Count == 0)
                {
                    _fullSubPartsBySlot.Remove(slotId);

                    if(_fullSubPartsBySlot.Count == 0)
                        _fullSubPartsBySlot = null;
                }
            }
        }

        /// <summary>
        /// Matches by reference, unlike the id overload below.
        /// </summary>
        public bool ContainsSubPart(VehiclePart part)
        {
            return _subParts.Contains(part);
        }

        public bool ContainsSubPart(UniqueId partDescriptionUniqueID)
        {
            return _subParts.Exists(item => item.UniqueId == partDescriptionUniqueID);
        }

        public string GetLocalizedName()
        {
            switch (_ingameNaming)
            {
                // The generic text receives the part type's localized name and the level. For
                // example, "%%partType%% %%partLevel%%" becomes "Engine 3". If the key is missing,
                // control falls through to Name.
                case PartIngameNaming.ConcatenateTypeLevel:
                    LocalizationCatalog catalog = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();
                    if (catalog.HasString(GENERIC_PART_NAME_LOCALIZED_KEY))
                        return catalog.GetString(GENERIC_PART_NAME_LOCALIZED_KEY).Replace("%%partType%%", PartCollection.PartTypeDescription.GetLocalizedName()).Replace("%%partLevel%%", Level.ToString());
                    break;
                case PartIngameNaming.UseLocalization:
                    return _localizedName.Text;
                case PartIngameNaming.UseEditionName:
                    return Name;
                default:
                    Logger.LogWarning(GetType().Name, "Unspecified naming for the rule " + _ingameNaming);
                    break;
            }

            // Reached when the generic key is missing or the naming value is unrecognized.
            return Name;
        }

        /// <summary>
        /// Function returning the hierarchy (one order) of parts to get to this part.
        /// </summary>
        /// <returns></returns>
        public VehiclePart GetRootPart()
        {
            // Until we don't have a parent (so that this parent is the root part and drive us back here) we throw a recursive call. 
            if (_partCollection.ParentPart != null)
                return _partCollection.ParentPart.GetRootPart();

            return this;
        }

        /// <summary>
        /// True when an ancestor exists, because GetRootPart returns this only at the top of the
        /// tree.
        /// </summary>
        public bool IsSubPart()
        {
            VehiclePart rootPart = GetRootPart();

            // If root part is not current instance (this) we have a parent somewhere (we're part of the hierarchy)
            return this != rootPart;
        }

        /// <summary>
        /// Returns the ancestors root first, ending with this part. For sub-part C of B of A, the
        /// list is [A, B, C].
        /// </summary>
        public void ConstructPartHierarchy(out List<VehiclePart> hierarchy)
        {
            hierarchy = new List<VehiclePart>();

            AddPartsHierarchy(ref hierarchy);
        }

        /// <summary>
        /// Recursing into the parent before adding itself is what puts the root first.
        /// </summary>
        void AddPartsHierarchy(ref List<VehiclePart> hierarchy)
        {
            // Not at the top of the hierarchy? Take parts of parent.
            if (_partCollection.ParentPart != null)
                _partCollection.ParentPart.AddPartsHierarchy(ref hierarchy);

            hierarchy.Add(this);
        }

        /// <summary>
        /// Pass the dictionary, add every subPart in the dictionary (recursive)
        /// </summary>
        /// <param name="allParts"></param>
        public void PopulateWithSubParts(ref Dictionary<UniqueId, VehiclePart> allParts)
        {
            // Walks depth-first. A duplicate id keeps the first part seen, but its sub-parts are
            // still walked.
            foreach (VehiclePart subPart in _subParts)
            {
                if (!allParts.ContainsKey(subPart.UniqueId))
                {
                    allParts.Add(subPart.UniqueId, subPart);
                }
                subPart.PopulateWithSubParts(ref allParts);
            }

        }

        /// <summary>
        /// Checks ContainsSubPart first, so a missing id returns null without FindSubPart's error
        /// log.
        /// </summary>
        public VehiclePart FindSubPartDescription(UniqueId partUID)
        {
            if (ContainsSubPart(partUID))
            {
                return FindSubPart(partUID);
            }
            return null;
        }
    }
}
