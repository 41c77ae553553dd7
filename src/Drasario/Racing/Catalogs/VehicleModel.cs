/*
 * Describes one vehicle model and decides which parts, sub-parts, paints and decals it may install
 * and which it gets by default. After deserialization, VehicleModel.OnPostDeserialize stores the
 * shared VehicleDescription and passes it to each custom repartition in its three dictionaries.
 * The decal, paint and part repartitions shown here then drop rules whose items no longer exist
 * and build their installable lists. Each query first tries the model's custom repartition for the
 * part type, paint zone or decal target, and falls back to the full collections of the
 * VehicleDescription when there is none. Part repartitions form a tree keyed by sub-part id that
 * mirrors the part hierarchy, and VehicleModelInstallableRule flags decide installability, default
 * candidacy and bundle purchase at each level.
 */
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// A model is tied to its VehicleDescription only by OnPostDeserialize. Until then ToString and
    /// the lookups that dereference VehicleDescription throw NullReferenceException;
    /// GetPhysicsDescription is the exception, because it checks for null first.
    /// </summary>
    public class VehicleModel : IUnique
    {
        /// <summary>
        /// This class never writes the id itself, so any value other than NeedsRegistration comes
        /// from deserialization or from outside the class.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        public UniqueId UniqueId
        {
            get { return _uniqueId; }
        }

        [DtdSerializeField]
        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
        }

        [DtdSerializeField]
        private LocalizedString _localizedName = new LocalizedString();
        public LocalizedString LocalizedName
        {
            get { return _localizedName; }
        }

        /// <summary>
        /// Defaults to UniqueId.Invalid and is only exposed through SirenId; nothing in this class
        /// reads it.
        /// </summary>
        [DtdSerializeField]
        private UniqueId _sirenId = UniqueId.Invalid;
        public UniqueId SirenId
        {
            get { return _sirenId; }
        }

        /// <summary>
        /// Keyed by part type id through UniqueIdComparer. When a part type has an entry here, part
        /// queries use that repartition instead of VehicleDescription.PartsByType.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<UniqueId, VehicleModelPartTypeCustomRepartition> _customRepartitionByPartType = new Dictionary<UniqueId, VehicleModelPartTypeCustomRepartition>(new UniqueIdComparer());
        /// <summary>
        /// Read by GetRandomDefaultPaint(VehiclePaintZone) to choose among the potential-default
        /// paints; the overload that takes a policy ignores it.
        /// </summary>
        [DtdSerializeField]
        [Tooltip("This will be used when there is no CustomRepartition found for the required zone")]
        private DefaultPaintPolicy _defaultPaintPolicy = DefaultPaintPolicy.Random;
        /// <summary>
        /// Keyed by paint-zone id. A zone with no entry treats every one of its paints as
        /// installable and as a potential default.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<UniqueId, VehicleModelPaintsCustomRepartition> _customRepartitionByPaintZone = new Dictionary<UniqueId, VehicleModelPaintsCustomRepartition>(new UniqueIdComparer());
        /// <summary>
        /// Keyed by DecalTarget through DecalTargetComparer. When a target has an entry, the
        /// default decal comes from its rules instead of level 0 of the target's collection.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<DecalTarget, VehicleModelDecalTargetCustomRepartition> _customRepartitionByDecalTarget = new Dictionary<DecalTarget, VehicleModelDecalTargetCustomRepartition>(new DecalTargetComparer());
        [DtdSerializeField]
        private TagRefCollection _tagCollection = new TagRefCollection();
        public TagRefCollection TagCollection { get => _tagCollection; }
        /// <summary>
        /// Not serialized; OnPostDeserialize is the only place that assigns it.
        /// </summary>
        private VehicleDescription _vehicleDescription;
        public VehicleDescription VehicleDescription
        {
            get
            {
                return _vehicleDescription;
            }
        }
        /// <summary>
        /// These getters return the live dictionaries, so changes made by callers affect this
        /// model's later queries.
        /// </summary>
        public Dictionary<UniqueId, VehicleModelPartTypeCustomRepartition> CustomRepartitionByPartType
        {
            get { return _customRepartitionByPartType; }
        }
        public Dictionary<UniqueId, VehicleModelPaintsCustomRepartition> CustomRepartitionByPaintZone
        {
            get { return _customRepartitionByPaintZone; }
        }
        public Dictionary<DecalTarget, VehicleModelDecalTargetCustomRepartition> CustomRepartitionByDecalTarget
        {
            get { return _customRepartitionByDecalTarget; }
        }

        /// <summary>
        /// First takes the first candidate; Random draws one uniformly with UnityEngine.Random.
        /// </summary>
        public enum DefaultPaintPolicy
        {
            First,
            Random,
        }

        /// <summary>
        /// Chooses how GetRandomDefaultPart(UniqueId, DefaultPartPolicy) picks among a type's
        /// parts.
        /// </summary>
        public enum DefaultPartPolicy
        {
            First,
            Random,
        }

        /// <summary>
        /// Needs OnPostDeserialize to have run, because it dereferences _vehicleDescription and its
        /// Gameplay.
        /// </summary>
        public override string ToString()
        {
            return _vehicleDescription.Gameplay.Name + " - " + _name;
        }

        /// <summary>
        /// Must run after deserialization and before the queries. Each repartition receives the
        /// same description so it can prune rules for removed items and build its installable
        /// lists; vehicleCatalog is not used here.
        /// </summary>
        public void OnPostDeserialize(IVehicleCatalog vehicleCatalog, VehicleDescription vehicleDescription)
        {
            _vehicleDescription = vehicleDescription;
            foreach (KeyValuePair<UniqueId, VehicleModelPartTypeCustomRepartition> repartition in _customRepartitionByPartType)
            {
                repartition.Value.OnPostDeserialize(_vehicleDescription);
            }
            foreach (KeyValuePair<UniqueId, VehicleModelPaintsCustomRepartition> repartition in _customRepartitionByPaintZone)
            {
                repartition.Value.OnPostDeserialize(_vehicleDescription);
            }
            foreach (KeyValuePair<DecalTarget, VehicleModelDecalTargetCustomRepartition> repartition in _customRepartitionByDecalTarget)
            {
                repartition.Value.OnPostDeserialize(_vehicleDescription);
            }
        }

        /// <summary>
        /// Logs an error and returns null when the description or its physics is missing, so
        /// callers must handle a null result.
        /// </summary>
        public IDescription GetPhysicsDescription()
        {
            if( VehicleDescription != null && VehicleDescription.VehiclePhysics != null )
            {
                return VehicleDescription.VehiclePhysics.GetPhysicsDescription();
            }
            else
            {
                Drasario.Common.IDrasarioLogger.LogError<RacingTags>("Physic description not found", null);
                return null;
            }
        }

        /// <summary>
        /// Two-step lookup: part type id to collection, then part id within that collection.
        /// Returns null if either step misses.
        /// </summary>
        public VehiclePart GetPartDescription(UniqueId partTypeUID, UniqueId partUID)
        {
            VehiclePartCollection collection;
            VehiclePart part;

            if (VehicleDescription.TryGetVehiclePartCollection(partTypeUID, out collection) &&
                collection.TryGetValue(partUID, out part))
            {
                return part;
            }

            return null;
        }

        /// <summary>
        /// ContainsSubPart is checked before FindSubPart, so a missing sub-part yields null.
        /// </summary>
        public VehiclePart FindSubPartDescription(VehiclePart partDescription, UniqueId partUID)
        {
            if (partDescription.ContainsSubPart(partUID))
                return partDescription.FindSubPart(partUID);
            else
                return null;
        }

        /// <summary>
        /// A custom repartition for the type makes the choice through GetDefaultPart(true). Without
        /// one, the first value of the type's collection is returned, or null if the type is
        /// unknown or its collection is empty.
        /// </summary>
        public VehiclePart GetRandomDefaultPart(UniqueId partTypeUID)
        {
            if (CustomRepartitionByPartType.TryGetValue(partTypeUID, out var repartition))
            {
                return repartition.GetDefaultPart(true);
            }

            VehiclePartCollection partCollection;

            if (VehicleDescription.PartsByType.TryGetValue(partTypeUID, out partCollection))
            {
                return partCollection.Values.FirstOrDefault();
            }
            else return null;
        }

        /// <summary>
        /// Ignores custom repartitions and picks straight from VehicleDescription.PartsByType. The
        /// int overload of UnityEngine.Random.Range excludes the upper bound, so with 3 parts the
        /// index is 0, 1 or 2. On an empty collection ElementAtOrDefault gives a default entry
        /// whose Value is null.
        /// </summary>
        public VehiclePart GetRandomDefaultPart(UniqueId partTypeUniqueId, DefaultPartPolicy defaultPolicy)
        {
            if (!VehicleDescription.PartsByType.TryGetValue(partTypeUniqueId, out var partCollection))
                return null;

            switch (defaultPolicy)
            {
                case DefaultPartPolicy.First:
                    return partCollection.ElementAtOrDefault(0).Value;
                case DefaultPartPolicy.Random:
                    var index = UnityEngine.Random.Range(0, partCollection.Count);
                    return partCollection.ElementAtOrDefault(index).Value;
                // Any value outside the enum's members yields null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Clears the caller's list before filling it. A custom repartition for the type replaces
        /// the description's full collection rather than adding to it. The final pass removes parts
        /// that are not AvailableInGame, whichever source they came from.
        /// </summary>
        public void RetrieveInstallableParts(UniqueId partTypeUId, ref List<VehiclePart> installableParts)
        {
            installableParts.Clear();

            if (CustomRepartitionByPartType.TryGetValue(partTypeUId, out var repartition))
            {
                installableParts.AddRange(repartition.InstallableParts);
            }
            else if (VehicleDescription.PartsByType.TryGetValue(partTypeUId, out var defaultParts))
            {
                installableParts.AddRange(defaultParts.Values);
            }

            installableParts.RemoveAll((VehiclePart part) => { return !part.AvailableInGame; });
        }

        /// <summary>
        /// Walks the repartition tree along the parent chain of parentPart, then asks the node for
        /// parentPart for a default in slotUID. If the chain breaks at any level, or that node
        /// returns null, it falls back to the first sub-part that parentPart registers for the
        /// slot, or to null.
        /// </summary>
        public VehiclePart GetRandomDefaultSubPart(VehiclePart parentPart, UniqueId slotUID)
        {
            VehiclePart subPart = null;

            // Each ancestor is inserted at index 0, so the list runs from the top ancestor down to
            // parentPart. For example, C under B under A gives [A, B, C].
            List<VehiclePart> parts = new List<VehiclePart>();

            //first reccursive then take the first
            parts.Add(parentPart);
            var part = parentPart.PartCollection.ParentPart;
            while (part != null)
            {
                parts.Insert(0, part);
                part = part.PartCollection.ParentPart;
            }

            // The top part's type selects the part-type repartition, and the top part's id selects
            // the first node in it.
            var topParent = parts[0];

            if (CustomRepartitionByPartType.TryGetValue(topParent.PartTypeId, out var repartition))
            {
                //first level
                if (repartition.InstallablePartRepartitions.TryGetValue(topParent.UniqueId, out var pRepartition))
                {
                    //next level
                    for (var i = 1; i < parts.Count; i++)
                    {
                        // Descends one level for each remaining part: with [A, B, C], the node for
                        // A leads to the node for B and then to the node for C. A missing child
                        // map or key ends the walk with null, which sends control to the fallback
                        // below.
                        if (pRepartition.InstallableSubPartRepartitions != null && pRepartition.InstallableSubPartRepartitions.TryGetValue(parts[i].UniqueId, out var subRepartition))
                        {
                            pRepartition = subRepartition;
                        }
                        else
                        {
                            pRepartition = null;
                            break;
                        }
                    }

                    if (pRepartition != null)
                    {
                        subPart = pRepartition.GetRandomDefaultSubPart(slotUID);
                    }
                }
            }

            // This branch also runs when a matching node exists but offers no default for the
            // slot.
            if ((subPart == null) && (parentPart.FullSubPartsBySlot != null) && parentPart.FullSubPartsBySlot.TryGetValue(slotUID, out var partCollection))
            {
                subPart = partCollection.Values.FirstOrDefault();
            }

            return subPart;
        }

        /// <summary>
        /// Uses the same tree walk as GetRandomDefaultSubPart. Once a node for parentPart is found,
        /// its list is used as it is, even when empty, with no fallback to FullSubPartsBySlot.
        /// </summary>
        public void RetrieveInstallableSubParts(VehiclePart parentPart, UniqueId slotUId, ref List<VehiclePart> installableSubParts)
        {
            installableSubParts.Clear();

            List<VehiclePart> parts = new List<VehiclePart>();

            //first reccursive then take the first
            parts.Add(parentPart);
            var part = parentPart.PartCollection.ParentPart;
            while (part != null)
            {
                parts.Insert(0, part);
                part = part.PartCollection.ParentPart;
            }

            var topParent = parts[0];

            // Stays null when the part type has no repartition, because && stops before the second
            // TryGetValue. That TryGetValue also sets it to null when the top part has no node.
            VehicleModelPartCustomRepartition pRepartition = null;

            if (CustomRepartitionByPartType.TryGetValue(topParent.PartTypeId, out var repartition) &&
                repartition.InstallablePartRepartitions.TryGetValue(topParent.UniqueId, out pRepartition))
            {
                //next level
                for (var i = 1; i < parts.Count; i++)
                {
                    if (pRepartition.InstallableSubPartRepartitions != null && pRepartition.InstallableSubPartRepartitions.ContainsKey(parts[i].UniqueId))
                    {
                        pRepartition = pRepartition.InstallableSubPartRepartitions[parts[i].UniqueId];
                    }
                    else
                    {
                        pRepartition = null;
                        break;
                    }
                }
            }

            if (pRepartition != null)
            {
                pRepartition.RetrieveInstallableSubParts(slotUId, ref installableSubParts);
            }
            else if ((parentPart.FullSubPartsBySlot != null) && parentPart.FullSubPartsBySlot.TryGetValue(slotUId, out var partCollection))
            {
                installableSubParts.AddRange(partCollection.Values);
            }

            // The filter applies to both sources, so parts that are not AvailableInGame are never
            // returned.
            installableSubParts.RemoveAll((VehiclePart part) => { return !part.AvailableInGame; });
        }

        /// <summary>
        /// Returns null when the target has no decal collection or the decal id is not in it.
        /// </summary>
        public VehicleDecal GetVehicleDecal(DecalTarget decalTarget, UniqueId decalUID)
        {
            VehicleDecalCollection collection;
            VehicleDecal decal;

            if (VehicleDescription.DecalsByTarget.TryGetValue(decalTarget, out collection) &&
                collection.TryGetValue(decalUID, out decal))
            {
                return decal;
            }

            return null;
        }

        /// <summary>
        /// With a custom repartition, the choice is random among that repartition's default decals.
        /// Without one, GetDecalByLevel(0) of the target's collection is returned.
        /// </summary>
        public VehicleDecal GetRandomDefaultDecal(DecalTarget decalTarget)
        {
            if (CustomRepartitionByDecalTarget.TryGetValue(decalTarget, out var repartition))
            {
                return repartition.GetDefaultDecal(true);
            }

            if (VehicleDescription.DecalsByTarget.TryGetValue(decalTarget, out var decalCollection))
            {
                return decalCollection.GetDecalByLevel(0);
            }

            return null;
        }

        public VehiclePaintPalette GetPaintDescription(UniqueId paintUID)
        {
            VehiclePaintPalette paint;

            if (VehicleDescription.TryGetPaint(paintUID, out paint))
            {
                return paint;
            }

            return null;
        }

        /// <summary>
        /// Collects the indexes of paints that may be defaults, then picks one according to
        /// _defaultPaintPolicy. A paint counts unless the zone's repartition has a rule for it with
        /// PotentialDefault false. Example: 4 paints with only paint 1 ruled out gives [0, 2, 3];
        /// First returns paint 0, and Random draws Range(0, 3) and returns paint 0, 2 or 3. Returns
        /// null when the zone is unknown or every paint is ruled out.
        /// </summary>
        public VehiclePaintPalette GetRandomDefaultPaint(VehiclePaintZone paintZone)
        {
            if (!VehicleDescription.PaintsByMainZone.TryGetValue(paintZone.UniqueId, out var paintCollection))
                return null;

            // The returned bool is discarded because repartition is null when the zone has no
            // entry.
            _ = CustomRepartitionByPaintZone.TryGetValue(paintZone.UniqueId, out var repartition);

            List<int> defaultIndexes = null;

            for (int index = 0; index < paintCollection.Count; ++index)
            {
                var potentialDefault = true;
                var potentialPaint = paintCollection[index];

                // With a null repartition the ?. expression yields null, and null == true is
                // false, so the paint keeps its default status.
                if (repartition?.InstallablePaintRules.TryGetValue(potentialPaint.UniqueId, out var rule) == true)
                    potentialDefault = rule.PotentialDefault;

                if (!potentialDefault)
                    continue;

                // The list is allocated on first use, so a null list below means there is no
                // candidate.
                defaultIndexes ??= new List<int>();
                defaultIndexes.Add(index);
            }

            if (defaultIndexes == null)
                return null;

            // This is an index into defaultIndexes, not into paintCollection. A policy value
            // outside the enum's members throws NotImplementedException.
            var randomIndex = _defaultPaintPolicy switch
            {
                DefaultPaintPolicy.First => 0,
                DefaultPaintPolicy.Random => UnityEngine.Random.Range(0, defaultIndexes.Count),
                _ => throw new NotImplementedException(),
            };

            return paintCollection[defaultIndexes[randomIndex]];
        }

        /// <summary>
        /// Ignores both the zone's rules and _defaultPaintPolicy and picks from every paint in the
        /// zone. ElementAtOrDefault returns null when the collection is empty.
        /// </summary>
        public VehiclePaintPalette GetRandomDefaultPaint(UniqueId paintZoneUniqueId, DefaultPaintPolicy defaultPolicy)
        {
            if (!VehicleDescription.PaintsByMainZone.TryGetValue(paintZoneUniqueId, out var paintCollection))
                return null;

            switch (defaultPolicy)
            {
                case DefaultPaintPolicy.First:
                    return paintCollection.ElementAtOrDefault(0);
                case DefaultPaintPolicy.Random:
                    var index = UnityEngine.Random.Range(0, paintCollection.Count);
                    return paintCollection.ElementAtOrDefault(index);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Clears the list first. A paint is kept unless its rule in the zone's repartition sets
        /// Installable to false, so a zone without a repartition installs all its paints. No
        /// AvailableInGame filter is applied here.
        /// </summary>
        public void RetrieveInstallablePaints(VehiclePaintZone paintZone, ref List<VehiclePaintPalette> installablePaints)
        {
            installablePaints.Clear();

            if (!VehicleDescription.PaintsByMainZone.TryGetValue(paintZone.UniqueId, out var paintCollection))
                return;

            _ = CustomRepartitionByPaintZone.TryGetValue(paintZone.UniqueId, out var repartition);
            // Declared outside the loop for the out parameter. A value left from an earlier paint
            // is not read when TryGetValue fails, because the condition is then false.
            VehicleModelInstallableRule rule = null;

            for (int index = 0; index < paintCollection.Count; ++index)
            {
                var installable = true;
                var paint = paintCollection[index];

                if (repartition?.InstallablePaintRules.TryGetValue(paint.UniqueId, out rule) == true)
                    installable = rule.Installable;

                if (installable)
                    installablePaints.Add(paint);
            }
        }
    }

    /// <summary>
    /// Holds the decal rules for one DecalTarget. OnPostDeserialize must run before the queries,
    /// because _installableDecals stays empty until then.
    /// </summary>
    public class VehicleModelDecalTargetCustomRepartition
    {
        [DtdSerializeField]
        private DecalTarget _decalTarget;
        private VehicleDescription _vehicleDescription;
        public VehicleDescription VehicleDescription
        {
            get
            {
                return _vehicleDescription;
            }
        }

        public DecalTarget DecalTarget
        {
            get { return _decalTarget; }
        }
        public Dictionary<UniqueId, VehicleModelInstallableRule> InstallableDecalRules
        {
            get { return _installableDecalRules; }
        }
        public List<VehicleDecal> InstallableDecals
        {
            get { return _installableDecals; }
        }

        /// <summary>
        /// Keyed by decal id. After OnPostDeserialize it holds only ids that exist in the target's
        /// collection.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<UniqueId, VehicleModelInstallableRule> _installableDecalRules = new Dictionary<UniqueId, VehicleModelInstallableRule>();
        /// <summary>
        /// A derived list of decals whose rule is Installable, in the rules' enumeration order;
        /// UpdateCompatibleDecals rebuilds it.
        /// </summary>
        private List<VehicleDecal> _installableDecals = new List<VehicleDecal>();

        /// <summary>
        /// The keys are copied before removal because removing from a Dictionary while enumerating
        /// it throws InvalidOperationException. If this vehicle has no collection for the target,
        /// all rules are dropped and no decal is installable.
        /// </summary>
        public void OnPostDeserialize(VehicleDescription vehicleDescription)
        {
            _vehicleDescription = vehicleDescription;

            VehicleDecalCollection collection = null;
            if (_vehicleDescription.DecalsByTarget.TryGetValue(_decalTarget, out collection))
            {
                var installableDecalRuleUniqueIds = new List<UniqueId>(_installableDecalRules.Keys);
                foreach (var decalUniqueId in installableDecalRuleUniqueIds)
                {
                    if (collection.ContainsKey(decalUniqueId))
                    {
                        continue;
                    }

                    Drasario.Common.IDrasarioLogger.Log<RacingTags>(string.Format("[Custom decal repartition {0} {1}] A decal has been removed. Removing the corresponding rule.",_vehicleDescription.Gameplay.Name, _decalTarget), null);
                    _installableDecalRules.Remove(decalUniqueId);
                }
            }
            else
            {
                _installableDecalRules.Clear();
            }

            UpdateCompatibleDecals();
        }

        /// <summary>
        /// Prefers a potential default, chosen at random or as the first one. Otherwise it returns
        /// the first installable decal, and null when nothing is installable.
        /// </summary>
        public VehicleDecal GetDefaultDecal(bool random)
        {
            var defaultDecals = new List<VehicleDecal>();
            GetDefaultDecals(ref defaultDecals);

            var count = defaultDecals.Count;

            if (count > 0)
            {
                if (random)
                {
                    return defaultDecals[UnityEngine.Random.Range(0, count)];
                }
                else
                {
                    return defaultDecals[0];
                }
            }

            if (_installableDecals.Count > 0)
            {
                return _installableDecals[0];
            }

            return null;
        }

        /// <summary>
        /// Clears the caller's list first. Indexing the rules by each decal's id relies on
        /// _installableDecals being built only from rule keys.
        /// </summary>
        public void GetDefaultDecals(ref List<VehicleDecal> defaultDecals)
        {
            defaultDecals.Clear();
            foreach (var decal in _installableDecals)
            {
                if (_installableDecalRules[decal.UniqueId].PotentialDefault)
                {
                    defaultDecals.Add(decal);
                }
            }
        }

        /// <summary>
        /// A linear scan over the installable decals; returns null when none matches.
        /// </summary>
        public VehicleDecal GetDecalIfInstallable(int decalId)
        {
            foreach (var decal in _installableDecals)
            {
                if (decal.UniqueId.Equals(decalId))
                {
                    return decal;
                }
            }
            return null;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it, so the results for several targets can
        /// be gathered into one list.
        /// </summary>
        public void AddDecalsPurchasedInBundle(ref List<VehicleDecal> purchasedDecals)
        {
            foreach (var decal in _installableDecals)
            {
                if (_installableDecalRules[decal.UniqueId].Purchased)
                {
                    purchasedDecals.Add(decal);
                }
            }
        }

        /// <summary>
        /// A decal is added only when its rule is Installable and its id exists in the target's
        /// collection.
        /// </summary>
        private void UpdateCompatibleDecals()
        {
            _installableDecals.Clear();

            VehicleDecalCollection collection = null;

            if (_vehicleDescription.DecalsByTarget.TryGetValue(_decalTarget, out collection))
            {
                foreach (KeyValuePair<UniqueId, VehicleModelInstallableRule> installableDecalRule in _installableDecalRules)
                {
                    if (collection.ContainsKey(installableDecalRule.Key) && installableDecalRule.Value.Installable)
                    {
                        _installableDecals.Add(collection[installableDecalRule.Key]);
                    }
                }
            }
        }
    }

    /// <summary>
    /// All three flags default to false, and only deserialization sets them. Installable gates
    /// listing, PotentialDefault gates default picks among installable items, and Purchased gates
    /// bundle collection.
    /// </summary>
    public class VehicleModelInstallableRule
    {
        [DtdSerializeField]
        private bool _installable;
        [DtdSerializeField]
        private bool _purchased;
        [DtdSerializeField]
        private bool _potentialDefault;

        public bool Installable
        {
            get { return _installable; }
        }
        public bool Purchased
        {
            get { return _purchased; }
        }
        public bool PotentialDefault
        {
            get { return _potentialDefault; }
        }
    }

    /// <summary>
    /// Keeps no installable list and does not store its zone; VehicleModel reads these rules
    /// directly and applies them to the zone's paints.
    /// </summary>
    public class VehicleModelPaintsCustomRepartition
    {
        [DtdSerializeField]
        private Dictionary<UniqueId, VehicleModelInstallableRule> _installablePaintRules = new Dictionary<UniqueId, VehicleModelInstallableRule>();
        public Dictionary<UniqueId, VehicleModelInstallableRule> InstallablePaintRules
        {
            get { return _installablePaintRules; }
        }

        /// <summary>
        /// Starts from all rule ids and strikes out each id found among the description's paints.
        /// The ids left over have no paint, and their rules are removed. Iterating the copied list
        /// allows the dictionary to be modified.
        /// </summary>
        public void OnPostDeserialize(VehicleDescription vehicleDescription)
        {
            var paintUniqueIds = new List<UniqueId>(_installablePaintRules.Keys);
            foreach (var paint in vehicleDescription.Paints)
            {
                if (paintUniqueIds.Contains(paint.UniqueId))
                {
                    paintUniqueIds.Remove(paint.UniqueId);
                }
            }

            foreach (var paintId in paintUniqueIds)
            {
                Drasario.Common.IDrasarioLogger.Log<RacingTags>(string.Format("[Custom paint repartition {0}] A paint has been removed ({1}). Removing the corresponding rule.", vehicleDescription.Gameplay.Name, paintId), null);
                _installablePaintRules.Remove(paintId);
            }
        }
    }

    /// <summary>
    /// A node in a tree that mirrors a part and its sub-parts: each node has its own rule and
    /// optional child nodes keyed by sub-part id. _installableSubPartRepartitions may be null,
    /// either as deserialized or after pruning empties it. Readers therefore either check for null
    /// or go through _installableSubPartBySlot, which is empty in that case.
    /// </summary>
    public class VehicleModelPartCustomRepartition
    {
        [DtdSerializeField]
        private VehicleModelInstallableRule _selfInstallableRule = new VehicleModelInstallableRule();
        [DtdSerializeField]
        private Dictionary<UniqueId, VehicleModelPartCustomRepartition> _installableSubPartRepartitions; //key is subPart uniqueId
        private VehiclePart _installablePart;
        /// <summary>
        /// Installable sub-parts grouped by SubPartSlotId and rebuilt by UpdateCompatibleSubParts.
        /// A slot's list is created only when a part is added to it, so no stored list is empty.
        /// </summary>
        private Dictionary<UniqueId, List<VehiclePart>> _installableSubPartBySlot = new Dictionary<UniqueId, List<VehiclePart>>();
        public VehiclePart InstallablePart
        {
            get
            {
                return _installablePart;
            }
        }
        public VehicleModelInstallableRule InstallableRule
        {
            get
            { 
                return _selfInstallableRule; 
            }
        }
        public Dictionary<UniqueId, VehicleModelPartCustomRepartition> InstallableSubPartRepartitions
        {
            get
            {
                return _installableSubPartRepartitions;
            }
        }

        /// <summary>
        /// Prunes child rules for sub-parts the part no longer has, and sets the map to null if
        /// none remain. It then groups the installable sub-parts by slot and recurses into the
        /// child node of each one. The indexer in the recursion relies on the slot map being filled
        /// only from that dictionary's keys; when the map is null, the slot map is empty and the
        /// loop does nothing.
        /// </summary>
        public void OnPostDeserialize(VehiclePart part)
        {
            _installablePart = part;
            if (_installableSubPartRepartitions != null)
            {
                var installableSubPartRepartitionsKeys = new List<UniqueId>(_installableSubPartRepartitions.Keys);
                foreach (var key in installableSubPartRepartitionsKeys)
                {
                    if (_installablePart.ContainsSubPart(key))
                    {
                        continue;
                    }

                    Drasario.Common.Logger.Log(nameof(VehicleModelPartCustomRepartition), "[Custom part repartition " + _installablePart.Name + "] A sub part has been removed. Removing the corresponding rule.");
                    _installableSubPartRepartitions.Remove(key);
                }

                if (_installableSubPartRepartitions.Count == 0)
                {
                    _installableSubPartRepartitions = null;
                }
            }

            UpdateCompatibleSubParts();

            foreach (var compatibleSubPartBySlot in _installableSubPartBySlot)
            {
                var count = compatibleSubPartBySlot.Value.Count;
                for (var i = 0; i < count; i++)
                {
                    _installableSubPartRepartitions[compatibleSubPartBySlot.Value[i].UniqueId].OnPostDeserialize(compatibleSubPartBySlot.Value[i]);
                }
            }
        }

        /// <summary>
        /// Returns a random pick among the slot's potential defaults, else the slot's first
        /// installable sub-part, else null. Indexing [0] is safe because slot lists are never
        /// empty.
        /// </summary>
        public VehiclePart GetRandomDefaultSubPart(UniqueId subPartSlotId)
        {
            var defaultSubParts = GetDefaultSubParts(subPartSlotId);

            if (defaultSubParts != null && defaultSubParts.Count > 0)
            {
                return defaultSubParts[UnityEngine.Random.Range(0, defaultSubParts.Count)];
            }

            List<VehiclePart> installableSubParts = null;
            if (_installableSubPartBySlot.TryGetValue(subPartSlotId, out installableSubParts))
            {
                return installableSubParts[0];
            }

            return null;
        }

        /// <summary>
        /// Clears the caller's list; an unknown slot leaves it empty.
        /// </summary>
        public void RetrieveInstallableSubParts(UniqueId subPartSlotId, ref List<VehiclePart> installableSubParts)
        {
            installableSubParts.Clear();

            List<VehiclePart> installableSubPartsFind;
            if (_installableSubPartBySlot.TryGetValue(subPartSlotId, out installableSubPartsFind))
            {
                installableSubParts.AddRange(installableSubPartsFind);
            }
        }

        /// <summary>
        /// Returns null for an unknown slot, and an empty list when the slot has no potential
        /// default.
        /// </summary>
        private List<VehiclePart> GetDefaultSubParts(UniqueId subPartSlotId)
        {
            List<VehiclePart> defaultSubParts = null;

            List<VehiclePart> installableSubParts = null;
            if (_installableSubPartBySlot.TryGetValue(subPartSlotId, out installableSubParts))
            {
                defaultSubParts = new List<VehiclePart>();
                foreach (var installableSubpart in installableSubParts)
                {
                    if (_installableSubPartRepartitions[installableSubpart.UniqueId].InstallableRule.PotentialDefault)
                    {
                        defaultSubParts.Add(installableSubpart);
                    }
                }
            }

            return defaultSubParts;
        }

        /// <summary>
        /// A sub-part is added only if the part still contains it and the sub-part's own rule is
        /// Installable.
        /// </summary>
        private void UpdateCompatibleSubParts()
        {
            _installableSubPartBySlot.Clear();

            if (_installableSubPartRepartitions != null)
            {
                VehiclePart part = null;
                foreach (KeyValuePair<UniqueId, VehicleModelPartCustomRepartition> repartition in _installableSubPartRepartitions)
                {
                    if (_installablePart.ContainsSubPart(repartition.Key) && repartition.Value.InstallableRule.Installable)
                    {
                        part = _installablePart.FindSubPart(repartition.Key);
                        if (!_installableSubPartBySlot.ContainsKey(part.SubPartSlotId))
                        {
                            _installableSubPartBySlot[part.SubPartSlotId] = new List<VehiclePart>();
                        }
                        _installableSubPartBySlot[part.SubPartSlotId].Add(part);
                    }
                }
            }
        }

        /// <summary>
        /// Looks only at child rules, not at their Installable flag, and returns the child's
        /// InstallablePart, which that child's OnPostDeserialize sets.
        /// </summary>
        public VehiclePart GetSubPartIfInstallable(UniqueId partId)
        {
            VehicleModelPartCustomRepartition installablePartRepartition = null;
            if (_installableSubPartRepartitions != null && _installableSubPartRepartitions.TryGetValue(partId, out installablePartRepartition))
            {
                return installablePartRepartition.InstallablePart;
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Works depth-first: adds this part if its rule is Purchased, then recurses into each
        /// child node. It appends to the caller's list without clearing it.
        /// </summary>
        public void AddPartsPurchasedInBundle(ref List<VehiclePart> purchasedParts)
        {
            if (_selfInstallableRule.Purchased)
            {
                purchasedParts.Add(_installablePart);
            }

            if (_installableSubPartRepartitions != null)
            {
                foreach (var subPartRepartition in _installableSubPartRepartitions)
                {
                    subPartRepartition.Value.AddPartsPurchasedInBundle(ref purchasedParts);
                }
            }
        }
    }
}
