/*
 * Describes one vehicle build (model id, per-type parts, per-zone paints and decals) and turns it
 * into a GCU3VehicleSaveData. GenerateVehicleSaveData looks the model up in the vehicle catalog,
 * fills the parts list, then the paints list, and finally takes the first decal's id. Entries with
 * an explicit id are copied as they are; entries left Invalid get a random default from the model,
 * chosen under the configured part or paint policy. Part and paint failures are logged instead of
 * reaching the caller, but their scope differs: a part failure ends the whole parts pass, while a
 * paint failure only blanks that one zone.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;
using Drasario.Racing.Catalogs;
using UnityEngine;
using System;
using Drasario.Core.FileSystem;
using Drasario.GCU3;
using Drasario.Common;

namespace Drasario.GCU3.Vehicle.Configuration
{
    using Racing = Drasario.Racing;
    [Serializable]
    [UseVisualElements]
    public sealed class VehicleConfiguration
    {
        #region PUBLIC PROPERTIES
        public UniqueId ModelUniqueId => _modelUniqueId;
        #endregion

        #region PUBLIC METHODS
        public GCU3VehicleSaveData GenerateVehicleSaveData()
        {
            // The catalog is cast to the generic vehicle catalog interface to reach
            // FindVehicleModel, and the model it returns is passed to both generation passes.
            VehicleModel model = ((IVehicleCatalog<VehicleCatalog, VehicleCatalogData, VehicleDescription, VehicleCatalogConfigurationDescription>)DatabaseManager.Instance.GetCatalog<VehicleCatalog>()).FindVehicleModel(_modelUniqueId);

            var parts = new List<Racing.Vehicle.Save.VehiclePartSaveData>();
            var paints = new List<Racing.Vehicle.Save.VehiclePaintSaveData>();

            // Each pass has its own try, so a failure in the parts pass still lets paints and the
            // decal be generated. Entries added before a throw stay in the list: with three parts
            // where the second has no default, the save data holds only the first part.
            try
            {
                GeneratePartsSaveData(model, ref parts);
            }
            catch (Exception e)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, e.Message);
            }

            try
            {
                GeneratePaintsSaveData(model, ref paints);
            }
            catch (Exception e)
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, e.Message);
            }

            UniqueId decalId = GenerateDecalSaveData();

            return new GCU3VehicleSaveData(_modelUniqueId, parts, paints, decalId);
        }

        private void GeneratePartsSaveData(VehicleModel model, ref List<Racing.Vehicle.Save.VehiclePartSaveData> parts)
        {
            foreach (var part in _parts)
            {
                Racing.Vehicle.Save.VehiclePartSaveData partSaveData;

                // A part id that is set is used as is; it is not checked against the model.
                if (part.PartUniqueId != UniqueId.Invalid)
                {
                    partSaveData = new Racing.Vehicle.Save.VehiclePartSaveData(part.PartTypeUniqueId, part.PartUniqueId);
                }
                else
                {
                    // Otherwise the model supplies a random default for this part type, chosen
                    // under _partsDefaultPolicy.
                    VehiclePart defaultPart = model.GetRandomDefaultPart(part.PartTypeUniqueId, _partsDefaultPolicy);

                    // A missing default is an error. The message names the type's description when
                    // one can be retrieved and its raw id otherwise, and the throw skips every
                    // remaining part.
                    if (defaultPart == null)
                    {
                        // trying to get type des name for logging
                        UniqueId typeUID = part.PartTypeUniqueId;
                        VehiclePartTypeDescription typeDescription = new VehiclePartTypeDescription();
                        if (typeUID.TryRetrieveDescription(out typeDescription))
                        {
                            throw new Exception($"Exception when generating parts save data for vehicle model {model}. " +
                                $"No part found for part type {typeDescription}!");
                        }
                        throw new Exception($"Exception when generating parts save data for vehicle model {model}. " +
                            $"No part found for part type of UID {part.PartTypeUniqueId}!");
                    }

                    partSaveData = new Racing.Vehicle.Save.VehiclePartSaveData(part.PartTypeUniqueId, defaultPart.UniqueId);
                }

                parts.Add(partSaveData);
            }
        }

        private void GeneratePaintsSaveData(VehicleModel model, ref List<Racing.Vehicle.Save.VehiclePaintSaveData> paints)
        {
            foreach (var paint in _paints)
            {
                Racing.Vehicle.Save.VehiclePaintSaveData paintSaveData;

                // A palette id that is set is copied; an Invalid one makes GetDefaultPaint look
                // for a palette for the zone.
                if (paint.PaintPaletteUniqueId != UniqueId.Invalid)
                {
                    paintSaveData = new Racing.Vehicle.Save.VehiclePaintSaveData(paint.PaintZoneUniqueId, paint.PaintPaletteUniqueId);
                }
                else
                {
                    // The try sits inside the loop, so a failing zone is logged and replaced by a
                    // default-constructed VehiclePaintSaveData while the remaining zones are still
                    // processed.
                    try
                    {
                        VehiclePaintPalette defaultPaint = GetDefaultPaint(model, paint.PaintZoneUniqueId);
                        paintSaveData = new Racing.Vehicle.Save.VehiclePaintSaveData(paint.PaintZoneUniqueId, defaultPaint.UniqueId);
                    }
                    catch (Exception e)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, e.Message);
                        paintSaveData = new Racing.Vehicle.Save.VehiclePaintSaveData();
                    }
                }

                paints.Add(paintSaveData);
            }
        }

        /// <summary>
        /// Picks a default palette under _paintsDefaultPolicy and throws, naming the zone's
        /// description or raw id, when none exists. HasExcludedPaint then decides whether a second
        /// pick is made.
        /// </summary>
        private VehiclePaintPalette GetDefaultPaint(VehicleModel model, UniqueId paintZoneUniqueId)
        {
            VehiclePaintPalette palette = model.GetRandomDefaultPaint(paintZoneUniqueId, _paintsDefaultPolicy);

            if (palette == null)
            {
                // trying to get type des name for logging
                if (IConfigurationBuildableCatalog<VehiclePaintsCatalog, VehiclePaintsCatalogData, VehiclePaintsDescription, VehiclePaintsConfigurationDescription>.TryRetrieveConfiguration(out VehiclePaintsConfigurationDescription config)
                    && config.TryGetPaintZone(paintZoneUniqueId, out VehiclePaintZone zoneDesc))
                {
                    throw new Exception($"Exception when generating paints save data for vehicle model {model}. " +
                        $"No paint palette found for paint zone {zoneDesc} !");
                }
                throw new Exception($"Exception when generating paints save data for vehicle model {model}. " +
                    $"No paint palette found for paint zone of UID {paintZoneUniqueId} !");
            }

            // A palette that contains any excluded paint is chosen again once with DefaultFirst,
            // and that choice is kept.
            if (HasExcludedPaint(palette))
            {
                palette = model.GetRandomDefaultPaint(paintZoneUniqueId, VehicleModel.DefaultPaintPolicy.First); // rechoose with default paint

                // A null second pick is reported in the same way as a null first pick.
                if (palette == null)
                {
                    // trying to get type des name for logging
                    if (IConfigurationBuildableCatalog<VehiclePaintsCatalog, VehiclePaintsCatalogData, VehiclePaintsDescription, VehiclePaintsConfigurationDescription>.TryRetrieveConfiguration(out VehiclePaintsConfigurationDescription config)
                        && config.TryGetPaintZone(paintZoneUniqueId, out VehiclePaintZone zoneDesc))
                    {
                        throw new Exception($"Exception when generating paints save data for vehicle model {model}. " +
                            $"No paint palette found for paint zone {zoneDesc} !");
                    }
                    throw new Exception($"Exception when generating paints save data for vehicle model {model}. " +
                        $"No paint palette found for paint zone of UID {paintZoneUniqueId} !");
                }
            }

            return palette;
        }

        /// <summary>
        /// ORs together the exclusion flag of every zoned paint without stopping early, so a single
        /// flagged paint is enough and an empty palette gives false.
        /// </summary>
        private bool HasExcludedPaint(VehiclePaintPalette palette)
        {
            bool hasExcludedPaint = false;

            foreach (VehicleZonedPaint zonePaint in palette.ZonedPaints)
            {
                // The extension's flag is read without a check, so every zoned paint's description
                // must carry this extension.
                ExcludedFromRandomSelectionPaintDescriptionExtension extension = ((IDescription)zonePaint.PaintDescription).GetExtension<ExcludedFromRandomSelectionPaintDescriptionExtension>();

                hasExcludedPaint |= extension.IsExcludedFromRandomPaintSelection;
            }

            return hasExcludedPaint;
        }

        /// <summary>
        /// Only the decal's id reaches the save data; its Target is not passed on.
        /// </summary>
        private UniqueId GenerateDecalSaveData()
        {
            // only use the first decal (currently no gameplay is available to allow several decals)
            return _decals.Count <= 0 ? UniqueId.Invalid : _decals[0].DecalUniqueId;
        }
        #endregion

        #region DTDSERIALIZEFIELD
        [DtdSerializeField, SerializeField, UniqueIdLinker(typeof(VehicleModel))]
        private UniqueId _modelUniqueId = UniqueId.Invalid;

        [DtdSerializeField, SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.NoFoldoutOnList)]
        private List<VehicleConfigurationPart> _parts = new List<VehicleConfigurationPart>();

        /// <summary>
        /// When left unset, this policy holds the enum's default value, whereas the paint policy is
        /// set to First explicitly.
        /// </summary>
        [DtdSerializeField, SerializeField]
        private VehicleModel.DefaultPartPolicy _partsDefaultPolicy;

        [DtdSerializeField, SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.NoFoldoutOnList)]
        private List<VehicleConfigurationPaint> _paints = new List<VehicleConfigurationPaint>();

        [DtdSerializeField, SerializeField]
        private VehicleModel.DefaultPaintPolicy _paintsDefaultPolicy = VehicleModel.DefaultPaintPolicy.First;

        [DtdSerializeField, SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.NoFoldoutOnList)]
        private List<VehicleConfigurationDecal> _decals = new List<VehicleConfigurationDecal>();
        #endregion
    }
}
