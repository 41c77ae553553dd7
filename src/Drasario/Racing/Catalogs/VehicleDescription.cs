/*
 * Full description of one vehicle: graphics, audio, gameplay and physics settings plus its lists
 * of parts, paint palettes, decals and models. The lists are serialized; the lookup tables derived
 * from them are not and are rebuilt in OnPostDeserialize, which expects an IVehicleCatalog. Query
 * methods scan the lists linearly, except sub-part queries, which read the flattened part table
 * built last in that pass. Until OnPostDeserialize has run, the grouped views are empty and
 * sub-part queries find nothing.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs.Audio;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehicleDescription : IDescription
    {
        [DtdSerializeField]
        private VehicleGraphics _vehicleGraphics = new VehicleGraphics();

        [DtdSerializeField]
        private VehicleAudio _vehicleAudio = new VehicleAudio();

        [DtdSerializeField]
        private VehicleGameplay _vehicleGameplay = new VehicleGameplay();

        [DtdSerializeField]
        [OptionalModule] // To remove in order to debug physics
        private IVehiclePhysics _vehiclePhysics = new VehiclePhysics();

        /// <summary>
        /// Top-level parts only; sub-parts are reached through PopulateWithSubParts into the
        /// flattened table.
        /// </summary>
        [DtdSerializeField]
        private List<VehiclePart> _parts = new List<VehiclePart>();

        [DtdSerializeField]
        private List<VehiclePaintPalette> _paints = new List<VehiclePaintPalette>();

        [DtdSerializeField]
        private List<VehicleDecal> _decals = new List<VehicleDecal>();

        [DtdSerializeField]
        private List<VehicleModel> _vehicleModels = new List<VehicleModel>();

        /// <summary>
        /// Derived tables, not serialized: parts grouped by part type, palettes by main paint zone,
        /// decals by target, and every part with its sub-parts by UniqueId; each is cleared and
        /// refilled by OnPostDeserialize.
        /// </summary>
        Dictionary<UniqueId, VehiclePartCollection> _partsByType = new Dictionary<UniqueId, VehiclePartCollection>(new UniqueIdComparer());
        Dictionary<UniqueId, List<VehiclePaintPalette>> _paintsByMainZone = new Dictionary<UniqueId, List<VehiclePaintPalette>>(new UniqueIdComparer());
        Dictionary<DecalTarget, VehicleDecalCollection> _decalsByTarget = new Dictionary<DecalTarget, VehicleDecalCollection>(new DecalTargetComparer());
        /// <summary>
        /// Uses the default equality comparer for UniqueId, unlike the other three tables.
        /// </summary>
        Dictionary<UniqueId, VehiclePart> _allPartDescriptions = new Dictionary<UniqueId, VehiclePart>();

        public VehicleAudio VehicleAudio => _vehicleAudio;
        public VehicleGraphics VehicleGraphics => _vehicleGraphics;
        /// <summary>
        /// A null physics module gives UniqueId.Invalid instead of throwing.
        /// </summary>
        public UniqueId PhysicsDescriptionId => _vehiclePhysics?.GetDescriptionUniqueId() ?? UniqueId.Invalid;

        public IVehiclePhysics VehiclePhysics => _vehiclePhysics;
        public VehicleGameplay Gameplay => _vehicleGameplay;

        public List<VehiclePart> Parts => _parts;

        /// <summary>
        /// Resolved at build, not serialize
        /// </summary>
        public Dictionary<UniqueId, VehiclePartCollection> PartsByType => _partsByType;
        public List<VehiclePaintPalette> Paints => _paints;

        /// <summary>
        /// Resolved at build, not serialize
        /// </summary>
        public Dictionary<UniqueId, List<VehiclePaintPalette>> PaintsByMainZone => _paintsByMainZone;
        public List<VehicleDecal> Decals => _decals;

        /// <summary>
        /// Resolved at build, not serialize
        /// </summary>
        public Dictionary<DecalTarget, VehicleDecalCollection> DecalsByTarget => _decalsByTarget;
        public List<VehicleModel> Models => _vehicleModels;

        /// <summary>
        /// Linear scan of the model list; returns the first model with that id, or null.
        /// </summary>
        public VehicleModel FindModel(UniqueId modelUniqueId)
        {
            foreach (VehicleModel model in _vehicleModels)
            {
                if (model.UniqueId.Equals(modelUniqueId))
                {
                    return model;
                }
            }
            return null;
        }

        public bool ContainsModel(UniqueId modelUniqueId)
        {
            foreach (VehicleModel model in _vehicleModels)
            {
                if (model.UniqueId.Equals(modelUniqueId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Without includeSubParts only top-level parts are searched and the first match wins; with
        /// it the flattened table from PopulateAllParts is used, so sub-parts are found too but
        /// only after OnPostDeserialize. Returns false with a null part when nothing matches.
        /// </summary>
        public bool TryGetPart(UniqueId partUniqueId, out VehiclePart foundPart, bool includeSubParts = false)
        {
            foundPart = null;

            if (!includeSubParts)
            {
                foreach (var part in _parts)
                {
                    if (part.UniqueId.Equals(partUniqueId))
                    {
                        foundPart = part;
                        break;
                    }
                }
            }
            else
            {
                _allPartDescriptions.TryGetValue(partUniqueId, out foundPart);
            }

            return foundPart != null;
        }

        /// <summary>
        /// Same search as TryGetPart, returning null instead of a flag.
        /// </summary>
        public VehiclePart FindPart(UniqueId partUniqueId, bool includeSubParts = false)
        {
            VehiclePart foundPart = null;

            if (!includeSubParts)
            {
                foreach (var part in _parts)
                {
                    if (part.UniqueId.Equals(partUniqueId))
                    {
                        foundPart = part;
                        break;
                    }
                }
            }
            else
            {
                _allPartDescriptions.TryGetValue(partUniqueId, out foundPart);
            }

            return foundPart;
        }

        /// <summary>
        /// Follows the same two paths as TryGetPart.
        /// </summary>
        public bool ContainsPart(UniqueId partUniqueId, bool includeSubParts = false)
        {
            if (!includeSubParts)
            {
                foreach (var part in _parts)
                {
                    if (part.UniqueId.Equals(partUniqueId))
                    {
                        return true;
                    }
                }
            }
            else
            {
                return _allPartDescriptions.ContainsKey(partUniqueId);
            }

            return false;
        }

        /// <summary>
        /// Returns false and a null collection when no part of this vehicle has that type id.
        /// </summary>
        public bool TryGetVehiclePartCollection(UniqueId typeId, out VehiclePartCollection partsCollection)
        {
            if (_partsByType != null)
            {
                return _partsByType.TryGetValue(typeId, out partsCollection);
            }

            partsCollection = null;
            return false;
        }

        public VehiclePaintPalette FindPaint(UniqueId paintUniqueId)
        {
            foreach (VehiclePaintPalette paint in _paints)
            {
                if (paint.UniqueId.Equals(paintUniqueId))
                {
                    return paint;
                }
            }
            return null;
        }

        public bool ContainsPaint(UniqueId paintUniqueId)
        {
            foreach (VehiclePaintPalette paint in _paints)
            {
                if (paint.UniqueId.Equals(paintUniqueId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A single scan that both tests for and returns the palette; the first match wins.
        /// </summary>
        public bool TryGetPaint(UniqueId paintUniqueId, out VehiclePaintPalette foundPaint)
        {
            foreach (VehiclePaintPalette paint in _paints)
            {
                if (paint.UniqueId.Equals(paintUniqueId))
                {
                    foundPaint = paint;
                    return true;
                }
            }

            foundPaint = null;
            return false;
        }


        public VehicleDecal FindDecal(int decalUniqueId)
        {
            foreach (VehicleDecal decal in _decals)
            {
                if (decal.UniqueId.Equals(decalUniqueId))
                {
                    return decal;
                }
            }
            return null;
        }

        public bool ContainsDecal(int decalUniqueId)
        {
            foreach (VehicleDecal decal in _decals)
            {
                if (decal.UniqueId.Equals(decalUniqueId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Order matters: the grouped tables are rebuilt first, then gameplay resolves its
        /// constructor and nationality, then each model runs its own post-deserialize with this
        /// description, and the flattened part table comes last. A catalog that is not an
        /// IVehicleCatalog only logs an error, leaving every derived table as it was.
        /// </summary>
        public override void OnPostDeserialize(ICatalog catalog)
        {
            base.OnPostDeserialize(catalog);

           var vehicleCatalog = catalog as IVehicleCatalog;

            if (vehicleCatalog != null)
            {
                CreatePartsByType();
                CreatePaintsByMainZone();
                CreateDecalByTarget();

                // Gameplay logs but does not throw on a missing constructor or nationality, so the
                // rest of the pass still runs.
                _vehicleGameplay.OnPostDeserialize(vehicleCatalog, this);
               
                foreach (var vehicleModel in _vehicleModels)
                {
                    vehicleModel.OnPostDeserialize(vehicleCatalog, this);
                }

                PopulateAllParts();
            }
            else
            {
                IDrasarioLogger.LogError<RacingTags>("The ICatalog of type (" + catalog.GetType().Name + ") passed in parameter is not of type (" + typeof(IVehicleCatalog).Name + ")");
            }
        }

        /// <summary>
        /// Groups top-level parts by PartTypeId, creating a collection the first time a type is
        /// seen: parts A1 and A2 of type A and B1 of type B give two entries, A holding A1 and A2.
        /// Each collection then receives its type's description from the VehiclePartTypeCatalog, so
        /// that catalog must already be available from DatabaseManager.
        /// </summary>
        private void CreatePartsByType()
        {
            //parts 
            _partsByType.Clear();

            foreach (VehiclePart part in _parts)
            {
                UniqueId typeUniqueId = part.PartTypeId;

                if (!_partsByType.ContainsKey(typeUniqueId))
                {
                    VehiclePartCollection vehiclePartCollection = new VehiclePartCollection();
                    _partsByType.Add(typeUniqueId, vehiclePartCollection);
                }

                _partsByType[typeUniqueId].Add(part);
            }

            // Resolve Unique id and Sort by select order
            VehiclePartTypeCatalog catalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();

            foreach (var typeParts in _partsByType)
            {
                var typeDescription = catalog.Data.GetDescription(typeParts.Key);
                typeParts.Value.OnPostDeserialize(this, typeDescription);
            }
        }

        /// <summary>
        /// Adds each top-level part by UniqueId, then lets the part add its own sub-parts to the
        /// same table; two top-level parts sharing an id make Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        void PopulateAllParts()
        { 
            _allPartDescriptions.Clear();

            foreach (var partDescription in _parts)
            {
                _allPartDescriptions.Add(partDescription.UniqueId, partDescription);
                partDescription.PopulateWithSubParts(ref _allPartDescriptions);
            }
        }

        /// <summary>
        /// Palettes whose GetMainZone returns null are grouped under UniqueId.Invalid, so they stay
        /// reachable from PaintsByMainZone.
        /// </summary>
        private void CreatePaintsByMainZone()
        {
            _paintsByMainZone.Clear();

            foreach (VehiclePaintPalette paint in _paints)
            {
                VehiclePaintZone mainZone = paint.GetMainZone();

                UniqueId mainZoneUniqueId = mainZone == null ? UniqueId.Invalid : mainZone.UniqueId;

                if (!_paintsByMainZone.ContainsKey(mainZoneUniqueId))
                {
                    List<VehiclePaintPalette> paintPalettes = new List<VehiclePaintPalette>();
                    _paintsByMainZone.Add(mainZoneUniqueId, paintPalettes);
                }

                _paintsByMainZone[mainZoneUniqueId].Add(paint);
            }
        }

        /// <summary>
        /// Public so the grouping can be rebuilt after Decals is edited. Each target gets one
        /// collection, which drops decals with a repeated UniqueId and is then sorted by level:
        /// levels 2, 0 and 1 on one target end up ordered 0, 1, 2.
        /// </summary>
        public void CreateDecalByTarget()
        {
            _decalsByTarget.Clear();

            foreach (VehicleDecal decal in _decals)
            {
                DecalTarget decalTarget = decal.Target;

                if (!_decalsByTarget.ContainsKey(decalTarget))
                {
                    VehicleDecalCollection vehicleDecalCollection = new VehicleDecalCollection();
                    _decalsByTarget.Add(decalTarget, vehicleDecalCollection);
                }

                _decalsByTarget[decalTarget].Add(decal);
            }

            // Sorting runs once per target after all decals are added, not on each insert.
            foreach (var decalCollection in _decalsByTarget)
            {
                decalCollection.Value.OnPostDeserialize();
            }
        }
    }
}
