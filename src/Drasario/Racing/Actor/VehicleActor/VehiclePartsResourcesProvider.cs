/*
 * Works out which vehicle part assets and animations to preload at the quality levels chosen from
 * a set of quality tags. The constructor fetches the LOD and animation quality objects once.
 * FindResourcesToPreloadFromSaveData then walks each LOD level, each saved part with graphics and
 * its eligible sub-part slots, asking TryGetPartResourceAddressToLoad and
 * TryGetPartAnimationAddressToLoad for addresses and pushing each one found into the caller's
 * handler. Save data with no parts can optionally be filled first with a random default part per
 * part type. Delete drops the quality references, so it belongs at the end of the provider's use.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core.Catalogs;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Quality;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Provides resources requests for a vehicle
    /// </summary>
    public class VehiclePartsResourcesProvider : IDeletable
    {
        /// <summary>
        /// Both are resolved once in the constructor and cleared by Delete; the lookup methods
        /// below dereference them.
        /// </summary>
        private VehiclePartsLODQuality _partsLODQuality;
        private VehiclePartsAnimationQuality _partsAnimationsQuality;

        public VehiclePartsLODQuality LODQuality => _partsLODQuality;
        public VehiclePartsAnimationQuality AnimationsQuality => _partsAnimationsQuality;

        /// <summary>
        /// Constructor. 
        /// </summary>
        /// <param name="userQualityTags"> The UserQualityTags are used to request a Quality which that matches the UserQualityTags</param>
        public VehiclePartsResourcesProvider(UserQualityTags userQualityTags)
        {
            UserQualityTags qualityTags = userQualityTags;

            // Both qualities are requested with the same tags, so LOD and animation choices follow
            // one profile.
            _partsLODQuality = QualityManager.GetQuality<VehiclePartsLODQuality>(qualityTags);
            _partsAnimationsQuality = QualityManager.GetQuality<VehiclePartsAnimationQuality>(qualityTags);
        }

        /// <summary>
        /// Resets the instance and removes its reference to the Quality instances
        /// </summary>
        public void Delete()
        {
            _partsLODQuality = null;
            _partsAnimationsQuality = null;
        }

        /// <summary>
        /// Parses the parts of the saveData and stores in the handler the resources and animations to preload.
        /// </summary>
        public async Task FindResourcesToPreloadFromSaveData(VehicleSaveData vehicleSaveData, VehicleActorPartsResourcesHandler partsResourcesHandler, bool setRandomPartsIfNoPartsInData = false)
        {
            // The handler may still be gaining entries until the returned task completes, so the
            // caller awaits it before loading what it holds.
            VehiclePartTypeCatalog vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            // The save data's own parts list is read and, when filling randomly, modified in
            // place, so the random parts end up in the caller's save data.
            VehiclePartTypeCatalogData partTypeCatalogData = vehiclePartTypeCatalog.Data;
            List<VehiclePartSaveData> partsData = vehicleSaveData.PartsData;
            int partsCount = partsData.Count;

            // Random filling happens only when the list is empty and the caller opted in; the
            // count is re-read because the fill replaces the list's contents.
            if (partsCount == 0 && setRandomPartsIfNoPartsInData)
            {
                FillWithRandomParts(vehicleSaveData, partsData);
                partsCount = partsData.Count;
            }

            // The outer loop runs per LOD, so each part is visited once per level: 3 LODs and 5
            // parts give 15 part visits, and a part's animation address is requested again on
            // every level.
            int lodsCount = _partsLODQuality.LODCount;

            // Iterate on lod levels
            for (int lodIndex = 0; lodIndex < lodsCount; ++lodIndex)
            {
                for (int partIndex = 0; partIndex < partsCount; ++partIndex)
                {
                    VehiclePartSaveData vehiclePartTypeData = partsData[partIndex];
                    // Part types are looked up by the saved type ID; a part whose type has no
                    // graphics adds nothing.
                    VehiclePartTypeDescription partType = partTypeCatalogData.GetDescription(vehiclePartTypeData.TypeUniqueID);

                    if (partType.HasGraphics)
                    {
                        VehiclePart vehiclePart = vehicleSaveData.FindCurrentPartByType(vehiclePartTypeData.TypeUniqueID);

                        // Base
                        ResourceAddressData addressData = await TryGetPartResourceAddressToLoad(vehiclePart, lodIndex);

                        // Only found addresses reach the handler; a miss is skipped here, and any
                        // warning is left to the lookup.
                        if (addressData.wasAddressFound)
                            partsResourcesHandler.AddPartAssetToPreload(addressData.resourceAddress);

                        if (TryGetPartAnimationAddressToLoad(vehiclePart, partType, out string animationAddress))
                            partsResourcesHandler.AddPartAnimationToPreload(animationAddress);

                        // Sub Parts
                        if (partType.HasEligibleSubParts)
                        {
                            // Each eligible slot is resolved by its status. System slots belong to
                            // the parent part and are looked up through it, while FullDescription
                            // slots point to a linked type with its own current part in the save
                            // data.
                            List<VehiclePartTypeSubPartSlot> slots = partType.EligibleSubParts.Slots;
                            int slotsCount = slots.Count;

                            for (int slotIndex = 0; slotIndex < slotsCount; ++slotIndex)
                            {
                                VehiclePartTypeSubPartSlot subPartSlot = slots[slotIndex];
                                VehiclePartTypeDescription subPartLinkedType = subPartSlot.LinkedType;

                                SubPartSlotStatus slotStatus = subPartSlot.SlotStatus;
                                switch (slotStatus)
                                {
                                    case SubPartSlotStatus.System:
                                        // Passing the slot makes the lookup read the sub-part
                                        // reference instead of the parent's base reference, while
                                        // LOD eligibility is still checked against the parent
                                        // part's type.
                                        addressData = await TryGetPartResourceAddressToLoad(vehiclePart, lodIndex, subPartSlot);
                                        if (addressData.wasAddressFound)
                                            partsResourcesHandler.AddPartAssetToPreload(addressData.resourceAddress);

                                        if (TryGetPartAnimationAddressToLoad(vehiclePart, subPartLinkedType, out animationAddress, subPartSlot))
                                            partsResourcesHandler.AddPartAnimationToPreload(animationAddress);

                                        break;

                                    case SubPartSlotStatus.FullDescription:

                                        VehiclePart vehiclesubPart = vehicleSaveData.FindCurrentPartByType(subPartLinkedType.UniqueId);

                                        // A FullDescription slot whose linked type has no current
                                        // part in the save data is skipped.
                                        if (vehiclesubPart != null)
                                        {
                                            addressData = await TryGetPartResourceAddressToLoad(vehiclesubPart, lodIndex);
                                            if (addressData.wasAddressFound)
                                                partsResourcesHandler.AddPartAssetToPreload(addressData.resourceAddress);

                                            if (TryGetPartAnimationAddressToLoad(vehiclesubPart, subPartLinkedType, out animationAddress))
                                                partsResourcesHandler.AddPartAnimationToPreload(animationAddress);
                                        }

                                        break;

                                    default:
                                        // Any slot status other than the two handled here throws,
                                        // faulting the returned task.
                                        throw new System.NotImplementedException();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields an address only when the LOD level has settings that include the part's type and
        /// the chosen reference is valid. The reference is resolved asynchronously to its asset
        /// address, then turned into a quality-specific address by the LOD settings; an empty
        /// result counts as not found.
        /// </summary>
        public async Task<ResourceAddressData> TryGetPartResourceAddressToLoad(VehiclePart vehiclePart, int lodIndex, VehiclePartTypeSubPartSlot subPartSlot = null)
        {
            IVehicleActorLODSettings lodSettings = _partsLODQuality.GetLODSettings(lodIndex);

            VehiclePartTypeDescription partTypeDescription = vehiclePart.PartCollection.PartTypeDescription;

            if (lodSettings != null && lodSettings.HasPart(partTypeDescription))
            {
                AddressableReference addressableReference = AddressableReference.Default;

                // Only a System slot switches to the sub-part reference; a null slot or any other
                // status uses the part's base reference. If the part has no sub-part in that slot,
                // the reference stays Default and the check below rejects it.
                if (subPartSlot?.SlotStatus == SubPartSlotStatus.System)
                    GetSystemSubPartAddressableReference(vehiclePart, subPartSlot, out addressableReference);
                else
                    GetBaseAddressableReference(vehiclePart, out addressableReference);

                if (!addressableReference.IsDefault() && addressableReference.RuntimeKeyIsValid())
                {
                    string partReferenceAddress = await Core.AddressablesHelpers.AddressablesHelper.TryFindAssetReferenceAddress(addressableReference);
                    string resourceAddress = lodSettings.ComputeQualityProfiledVehiclePartAddress(partTypeDescription, partReferenceAddress);
                    
                    // # DEBUG Logs
                    if (string.IsNullOrEmpty(resourceAddress) && !string.IsNullOrEmpty(partReferenceAddress))
                    {
                        IDrasarioLogger.LogWarning<ActorTags>("The computed address is empty. Maybe the base address lacks some suffixes (_RESX) : " + partReferenceAddress);
                    }
                    // # DEBUG Logs
                    
                    return new ResourceAddressData(!string.IsNullOrEmpty(resourceAddress), resourceAddress);
                }
            }

            return new ResourceAddressData(false, string.Empty);
        }

        /// <summary>
        /// Reports an animation only when the animation quality enables animations and the given
        /// part type has one; the address is the reference's runtime key as a string. A System slot
        /// uses that slot's animator reference, and everything else uses the part's own; a missing
        /// sub-part leaves the Default reference in place.
        /// </summary>
        public bool TryGetPartAnimationAddressToLoad(VehiclePart vehiclePart, VehiclePartTypeDescription partType, out string animationAddress, VehiclePartTypeSubPartSlot subPartSlot = null)
        {
            bool hasAnimation = false;
            animationAddress = string.Empty;

            if (_partsAnimationsQuality.EnableAnimations && partType.HasAnimation)
            {
                AddressableReference partAddressableReference = AddressableReference.Default;

                if (subPartSlot != null && subPartSlot.SlotStatus == SubPartSlotStatus.System)
                {
                    VehicleSubPartBySlot vehicleSubPartBySlot = vehiclePart.GetSystemSubPartBySlot(subPartSlot);

                    if (vehicleSubPartBySlot != null)
                        partAddressableReference = vehicleSubPartBySlot.SubPartAnimatorReference;
                }
                else
                    partAddressableReference = vehiclePart.AnimatorAddressableReference;

                if (partAddressableReference.RuntimeKeyIsValid())
                {
                    animationAddress = partAddressableReference.RuntimeKey.ToString();

                    hasAnimation = true;
                }
            }

            if (!hasAnimation)
                animationAddress = string.Empty;

            return hasAnimation;
        }

        /// <summary>
        /// Returns false with default(AddressableReference) for a null part; the caller ignores the
        /// boolean and filters by the reference's own checks.
        /// </summary>
        private bool GetBaseAddressableReference(VehiclePart vehiclePart, out AddressableReference addressableReference)
        {
            if (vehiclePart != null)
            {
                addressableReference = vehiclePart.AddressableReference;
                return true;
            }

            addressableReference = default;
            return false;
        }

        /// <summary>
        /// Looks up the part's sub-part for the slot; without one, it returns false with
        /// AddressableReference.Default.
        /// </summary>
        private bool GetSystemSubPartAddressableReference(VehiclePart vehiclePart,
            VehiclePartTypeSubPartSlot partTypeSubSlot, out AddressableReference addressableReference)
        {
            if (vehiclePart != null)
            {
                VehicleSubPartBySlot vehicleSubPartBySlot = vehiclePart.GetSystemSubPartBySlot(partTypeSubSlot);
                if (vehicleSubPartBySlot != null)
                {
                    addressableReference = vehicleSubPartBySlot.SubPartReference;
                    return true;
                }
            }

            addressableReference = AddressableReference.Default;
            return false;
        }

        /// <summary>
        /// Replaces the list's contents with one entry per catalog part type for which the model
        /// offers a default part, recording that part's ID as current. Types with none are left
        /// out, so 10 catalog types with 7 defaults give 7 entries. Because selection is random,
        /// repeated calls can produce different parts.
        /// </summary>
        private void FillWithRandomParts(VehicleSaveData vehicleSaveData, List<VehiclePartSaveData> vehiclePartTypesList)
        {
            // 1) We clear the data structure
            vehiclePartTypesList.Clear();

            // 2) We find a random default part for each part type
            VehiclePartTypeCatalog vehiclePartTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            VehicleModel vehicleModel = vehicleSaveData.VehicleModel;
            List<VehiclePartTypeDescription> partTypeDescriptions = vehiclePartTypeCatalog.Data.Descriptions;
            int partsCount = partTypeDescriptions.Count;

            for (int partIndex = 0; partIndex < partsCount; ++partIndex)
            {
                VehiclePartTypeDescription partTypeDescription = partTypeDescriptions[partIndex];
                VehiclePart part = vehicleModel.GetRandomDefaultPart(partTypeDescription.UniqueId);

                if (part != null)
                {
                    VehiclePartSaveData partTypeSaveData = new VehiclePartSaveData(partTypeDescription.UniqueId)
                    {
                        CurrentPartUniqueID = part.UniqueId
                    };

                    vehiclePartTypesList.Add(partTypeSaveData);
                }
            }
        }

        /// <summary>
        /// Holds data about an AddressableReference string
        /// </summary>
        public readonly struct ResourceAddressData
        {
            /// <summary>
            /// On a miss the lookups pair false with an empty string; on success the string is the
            /// quality-specific address.
            /// </summary>
            public readonly bool wasAddressFound;
            public readonly string resourceAddress;

            public ResourceAddressData(bool wasAddressFound, string resourceAddress)
            {
                this.wasAddressFound = wasAddressFound;
                this.resourceAddress = resourceAddress;
            }
        }
    }
}
