/*
 * Links one paint description to one paint zone by id and resolves both lazily on first access,
 * caching results in the non-serialized fields. A failed lookup logs a warning and returns null,
 * and it is retried on later access because the cache stays null. PaintSettings and ToString build
 * on the two resolved properties and fall back to the raw ids.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Racing.Actor;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Describer of a paint that resides in a palette, zoned into a paint zone on the vehicle
    /// </summary>
    public class VehicleZonedPaint
    {
        VehiclePaintsDescription _paintDescription;
        VehiclePaintZone _paintZone;
        
        /// <summary>
        /// ID of the paint zone where to apply the paint
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePaintZone))] UniqueId _zoneUniqueId = UniqueId.Invalid;
        
        /// <summary>
        /// ID of the desired paint description
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePaintsDescription))] UniqueId _paintDescriptionUniqueId =  UniqueId.Invalid;

        public VehiclePaintsDescription PaintDescription
        {
            get
            {
                // TryRetrieveDescription writes straight into the cache. The warning is skipped
                // while the catalog is not yet loaded.
                if(_paintDescription == null
                    && !IBuildableCatalog<VehiclePaintsCatalog, VehiclePaintsCatalogData, VehiclePaintsDescription>.TryRetrieveDescription(_paintDescriptionUniqueId, out _paintDescription))
                {
                    VehiclePaintsCatalog catalog = DatabaseManager.Instance.GetCatalog<VehiclePaintsCatalog>();
                    if (catalog.IsCatalogLoaded)
                        IDrasarioLogger.LogWarning<RacingTags.Data>($"VehicleZonedPaint links a VehiclePaintsDescription ({_paintDescriptionUniqueId}) that was not found. Expect issues if you use this paint.");
                }

                return _paintDescription;
            }
        }

        public VehiclePaintZone PaintZone
        {
            get
            {
                // The zone lookup needs the paint configuration. When none can be retrieved, the
                // property returns null with no warning and tries again on the next access.
                VehiclePaintsConfigurationDescription configurationDescription;
                // Note : Does not work for unfixed paint markups.
                if(_paintZone == null && IConfigurationBuildableCatalog<VehiclePaintsCatalog,
                    VehiclePaintsCatalogData,
                    VehiclePaintsDescription,
                    VehiclePaintsConfigurationDescription>.TryRetrieveConfiguration(out configurationDescription))
                {
                    // Building the warning text reads PaintDescription, which may trigger that
                    // lookup as well.
                    if(!configurationDescription.TryGetPaintZone(_zoneUniqueId, out _paintZone))
                        IDrasarioLogger.LogWarning<ActorTags.Paints>($"VehicleZonedPaint is registered for PaintZone ({_zoneUniqueId}) that was not found. Expect issues if you use this paint. It is linked to paint {(PaintDescription != null ? PaintDescription.ToString() : _paintDescriptionUniqueId.ToString())}.");
                }

                return _paintZone;
            }
        }

        /// <summary>
        /// Null when the description did not resolve.
        /// </summary>
        public IPaintSettings PaintSettings => PaintDescription?.PaintSettings;
        
        /// <summary>
        /// Reading the properties here can resolve and cache them, and can log their warnings.
        /// </summary>
        public override string ToString()
        {
            return (PaintDescription != null ? PaintDescription.ToString() : _paintDescriptionUniqueId.ToString())
                + " in "
                + (PaintZone != null ? PaintZone.ToString() : _zoneUniqueId.ToString());
        }
    }
}
