/*
 * Builds a tree of graphics nodes for one vehicle part: each node keeps one loader per LOD index
 * and an optional animation, and creates a child node for every sub-part slot of its type whose
 * status is System. Use runs in two passes. UpdateRefs walks the tree asynchronously and records
 * which asset address each LOD and animation should load. UpdateGraphics then walks it again and
 * instantiates the loaded assets under a root transform. Visibility, LOD and animation collection,
 * and null cleanup recurse the same way through the sub-part dictionary, while parenting rules are
 * resolved once at construction from the part type or from the parent node.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using UnityEngine;

using Drasario.Core;
using Drasario.Common;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Quality;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorPartGraphics : IDeletable
    {
        #region Fields
        private VehiclePartTypeDescription _partType;
        private VehiclePartTypeParenting _graphicParenting;
        private VehiclePartTypeSubPartSlot _subPartSlot;

        /// <summary>
        /// Parent node in the graphics tree, or null for a part without a parent actor part; it
        /// supplies inherited parenting rules and same-index LODs for material inheritance.
        /// </summary>
        private VehicleActorPartGraphics _parentGraphics;

        /// <summary>
        /// Keyed by slot UniqueId and left null when the type has no System slots, which is why
        /// every recursive walker checks it for null first.
        /// </summary>
        private Dictionary<UniqueId, VehicleActorPartGraphics> _subPartsGraphics;

        /// <summary>
        /// Keyed by LOD index; an entry is only created once an address is found for that index, so
        /// keys can be sparse, for example {0, 1} when LOD 2 has no asset.
        /// </summary>
        private Dictionary<int, VehicleActorPartLOD> _partLODs = new Dictionary<int, VehicleActorPartLOD>();
        private VehicleActorPartAnimation _partAnimation;
        #endregion

        #region Properties
        public VehiclePartTypeDescription PartType { get { return _partType; } }
        public VehiclePartTypeParenting GraphicParenting { get { return _graphicParenting; } }
        public VehiclePartTypeSubPartSlot SubPartSlot { get { return _subPartSlot; } }
        public Dictionary<UniqueId, VehicleActorPartGraphics> SubPartsGraphics { get { return _subPartsGraphics; } }

        public Dictionary<int, VehicleActorPartLOD> PartLODs { get { return _partLODs; } }
        public VehicleActorPartAnimation PartAnimation { get { return _partAnimation; } }

        #endregion

        /// <summary>
        /// _parentGraphics and _partType must be set before RetrieveGraphicParenting, which reads
        /// both; InitializeSystemSubParts then builds the System children, which read this node's
        /// GraphicParenting.
        /// </summary>
        public VehicleActorPartGraphics(VehicleActorPart vehicleActorPart)
        {
            _parentGraphics = vehicleActorPart.ParentActorPart != null ? vehicleActorPart.ParentActorPart.PartGraphics : null;

            _partType = vehicleActorPart.PartType;
            _subPartSlot = vehicleActorPart.PartTypeSubPartSlot;
            RetrieveGraphicParenting();

            InitializeSystemSubParts();
        }

        /// <summary>
        /// Builds a node for a System sub-part slot, taking the part type from the slot's linked
        /// type; because this also calls InitializeSystemSubParts, nested System slots are built
        /// eagerly all the way down.
        /// </summary>
        public VehicleActorPartGraphics(VehicleActorPartGraphics parentPartGraphics, VehiclePartTypeSubPartSlot subSlot)
        {
            _parentGraphics = parentPartGraphics;

            _subPartSlot = subSlot;
            _partType = _subPartSlot.LinkedType;
            RetrieveGraphicParenting();

            InitializeSystemSubParts();
        }

        /// <summary>
        /// Tears down children first, then LODs and the animation, then drops all references;
        /// afterwards PartLODs is null, so the node cannot be walked again.
        /// </summary>
        public void Delete()
        {
            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics subPartPart in _subPartsGraphics.Values)
                {
                    subPartPart.Delete();
                }
                _subPartsGraphics.Clear();
                _subPartsGraphics = null;
            }

            if (_partLODs != null)
            {
                foreach (VehicleActorPartLOD lod in _partLODs.Values)
                {
                    lod.Delete();
                }
                _partLODs.Clear();
                _partLODs = null;
            }

            if (_partAnimation != null)
            {
                _partAnimation.Delete();
                _partAnimation = null;
            }

            _partType = null;
            _graphicParenting = null;
            _subPartSlot = null;
            _parentGraphics = null;
        }

        /// <summary>
        /// Toggles this node's LOD instances and then every sub-part's, so hiding a root hides the
        /// whole tree.
        /// </summary>
        public void SetVisible(bool visible)
        {
            foreach (VehicleActorPartLOD lod in PartLODs.Values)
            {
                lod.SetVisible(visible);
            }

            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics subPartPart in _subPartsGraphics.Values)
                {
                    subPartPart.SetVisible(visible);
                }
            }
        }

        /// <summary>
        /// Update Renderers pointers and Prefab comparer for animations.
        /// </summary>
        public async Task<bool> UpdateRefs(VehiclePart vehiclePart, VehicleActorPartsResourcesHandler partsResourceHandler)
        {
            // Every step uses non-short-circuit |= so the animation and all sub-parts are still
            // refreshed after an earlier step already reported a change.
            bool changed = await InternalUpdateLODRefs(vehiclePart, partsResourceHandler);
            changed |= InternalUpdateAnimatorRefs(vehiclePart, partsResourceHandler);

            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics subPartPart in _subPartsGraphics.Values)
                {
                    // Sub-parts are awaited one after another, each with the same VehiclePart, so
                    // the provider resolves addresses per slot.
                    changed |= await subPartPart.UpdateRefs(vehiclePart, partsResourceHandler);
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns false if any LOD, sub-part or animator failed, but &amp;= keeps going so every
        /// piece is still attempted; this node's LODs are built before its children, so a child can
        /// inherit materials from them.
        /// </summary>
        public bool UpdateGraphics(Transform rootTransform, PartGraphicsUpdateCoroutineContext context)
        {
            bool successfull = InternalUpdateLODGraphics(rootTransform, context);

            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics partGraphics in _subPartsGraphics.Values)
                {
                    successfull &= partGraphics.UpdateGraphics(rootTransform, context);
                }
            }

            if (_partAnimation != null)
            {
                successfull &= _partAnimation.InstantiateAnimator(rootTransform, this, context);
            }

            return successfull;
        }

        /// <summary>
        /// Appends depth-first into the caller's list without clearing it; a node without that LOD
        /// index just contributes nothing.
        /// </summary>
        public void RetrievePartLODs(int lodIndex, ref List<VehicleActorPartLOD> partLods)
        {
            if (PartLODs.ContainsKey(lodIndex))
            {
                partLods.Add(PartLODs[lodIndex]);
            }

            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics partGraphics in _subPartsGraphics.Values)
                {
                    partGraphics.RetrievePartLODs(lodIndex, ref partLods);
                }
            }
        }

        /// <summary>
        /// Same depth-first collection as RetrievePartLODs, for animations.
        /// </summary>
        public void RetrievePartAnimations(ref List<VehicleActorPartAnimation> partAnimations)
        {
            if (_partAnimation != null)
            {
                partAnimations.Add(_partAnimation);
            }

            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics partGraphics in _subPartsGraphics.Values)
                {
                    partGraphics.RetrievePartAnimations(ref partAnimations);
                }
            }
        }

        /// <summary>
        /// Unity's overloaded == treats destroyed objects as null, so this strips instances
        /// destroyed elsewhere from every LOD list in the tree.
        /// </summary>
        public void RemoveNullGraphics()
        {
            foreach (KeyValuePair<int, VehicleActorPartLOD> pair in PartLODs)
            {
                pair.Value.GraphicInstances.RemoveAll(resource => resource == null);
            }

            if (_subPartsGraphics != null)
            {
                foreach (VehicleActorPartGraphics partGraphics in _subPartsGraphics.Values)
                {
                    partGraphics.RemoveNullGraphics();
                }
            }
        }

        /// <summary>
        /// Uses the part's own rules when there is no parent, or when it has graphics and its rules
        /// cannot be overridden; otherwise it copies the parent's. For example, a graphics-less
        /// sub-part takes the parent's hotspot rules.
        /// </summary>
        private void RetrieveGraphicParenting()
        {
            if (_parentGraphics == null || (_partType.HasGraphics && !_partType.PartParenting.GetCanBeOverriden()))
            {
                _graphicParenting = _partType.PartParenting;
            }
            else
            {
                _graphicParenting = _parentGraphics.GraphicParenting;
            }
        }

        private void InitializeSystemSubParts()
        {
            if (_partType != null && _partType.HasEligibleSubParts)
            {
                // Only slots with status System get nodes here; no other slots of the type are
                // turned into children by this class.
                List<VehiclePartTypeSubPartSlot> systemSlots = _partType.EligibleSubParts.Slots.FindAll(slot => slot.SlotStatus == SubPartSlotStatus.System);

                int count = systemSlots.Count;
                if (count > 0)
                {
                    _subPartsGraphics = new Dictionary<UniqueId, VehicleActorPartGraphics>(count);
                    for (int i = 0; i < count; i++)
                    {
                        VehiclePartTypeSubPartSlot subSlot = systemSlots[i];
                        _subPartsGraphics.Add(subSlot.UniqueId, new VehicleActorPartGraphics(this, subSlot));
                    }
                }
            }
        }

        /// <summary>
        /// For each index below the quality's LODCount it asks the provider for an address, or uses
        /// null when vehiclePart is null. An existing LOD whose address is now empty still gets
        /// SetPartAssetId(null), which queues its old asset for release; an empty address never
        /// creates a new LOD. Example: LODCount 3 with addresses only for 0 and 1 yields entries 0
        /// and 1.
        /// </summary>
        private async Task<bool> InternalUpdateLODRefs(VehiclePart vehiclePart, VehicleActorPartsResourcesHandler partsResourceHandler)
        {
            bool changed = false;

            VehiclePartsResourcesProvider partsResourcesProvider = partsResourceHandler.PartsResourcesProvider;

            VehiclePartsLODQuality LODQuality = partsResourcesProvider.LODQuality;

            for (int lodIndex = 0; lodIndex < LODQuality.LODCount; lodIndex++)
            {
                string assetIdToLoad = vehiclePart != null ? (await partsResourcesProvider.TryGetPartResourceAddressToLoad(vehiclePart, lodIndex, _subPartSlot)).resourceAddress : null;

                VehicleActorPartLOD partLOD;
                // TryGetValue leaves partLOD null when the index is absent, which selects the
                // creation branch.
                PartLODs.TryGetValue(lodIndex, out partLOD);

                if (partLOD == null && !string.IsNullOrEmpty(assetIdToLoad))
                {
                    partLOD = new VehicleActorPartLOD(partsResourceHandler);
                    PartLODs.Add(lodIndex, partLOD);
                }

                if (partLOD != null)
                {
                    changed |= partLOD.SetPartAssetId(assetIdToLoad);
                }
            }

            return changed;
        }

        /// <summary>
        /// Any existing animation is always deleted and replaced. The result is the new animation's
        /// SetPartAnimationAssetId result, or false when no address is found.
        /// </summary>
        private bool InternalUpdateAnimatorRefs(VehiclePart vehiclePart, VehicleActorPartsResourcesHandler partsResourceHandler)
        {
            string assetIdToLoad = "";

            bool hasPartAnimationAssetFile = false;
            if (vehiclePart != null)
            {
                hasPartAnimationAssetFile = partsResourceHandler.PartsResourcesProvider.TryGetPartAnimationAddressToLoad(vehiclePart, PartType, out assetIdToLoad, _subPartSlot);
            }

            if (_partAnimation != null)
            {
                _partAnimation.Delete();
            }
            _partAnimation = null;

            if (hasPartAnimationAssetFile)
            {
                _partAnimation = new VehicleActorPartAnimation(partsResourceHandler);
                return _partAnimation.SetPartAnimationAssetId(assetIdToLoad);
            }

            return false;
        }

        /// <summary>
        /// Returns false with no part type. Otherwise it instantiates each LOD, pairing it with the
        /// parent's LOD of the same index.
        /// </summary>
        private bool InternalUpdateLODGraphics(Transform rootTransform, PartGraphicsUpdateCoroutineContext context)
        {
            if (PartType == null) { return false; }

            bool successfull = true;
            VehicleActorPartLOD parentPartLODToPassInAwkwardCaseScenario = null;

            foreach (KeyValuePair<int, VehicleActorPartLOD> LODPair in PartLODs)
            {
                //So in an ideal world, every part could get their parenting from their root. Awkward cases like winglets that may be present multiple times make this method necessary.
                if (_parentGraphics != null)
                {
                    // TryGetValue resets the variable to null when the parent lacks this index, so
                    // a value from the previous iteration is never passed on.
                    _parentGraphics.PartLODs.TryGetValue(LODPair.Key, out parentPartLODToPassInAwkwardCaseScenario);
                }

                successfull &= LODPair.Value.InstantiateGraphics(rootTransform, parentPartLODToPassInAwkwardCaseScenario, this, context);
            }

            return successfull;
        }
    }
}
