/*
 * Adds to a snapshot name a rolling hash of the parts the part type catalog marks as cosmetic, so
 * changing those parts usually changes the name. It walks the part tree recursively. For each
 * sub-part it resolves the slot to its linked type before checking whether that type is cosmetic.
 */
using System.Text;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.NameFormatter
{
    public class CosmeticsDecorator : ISnapshotNameFormatterDecorator
    {
        public CosmeticsDecorator(IVehicleSnapshotNameFormatter wrappee) : base(wrappee)
        {
        }

        /// <summary>
        /// With no part type catalog, nothing is appended, not even the separator.
        /// </summary>
        public override void AppendOwnFormat(VehicleSaveData vehicleSaveData, char separator, ref StringBuilder nameBuilder)
        {
            var partTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            if (partTypeCatalog == null)
            {
                return;
            }

            var parts = vehicleSaveData.PartsData;
            // Starts at 13; one cosmetic part with hash h gives 37 × 13 + h, that is 481 + h. Int
            // arithmetic wraps on overflow in the default unchecked context.
            var cosmeticsHashCode = HASHCODE_BASE;

            foreach (var partSaveData in parts)
            {
                AppendCosmeticsHashCode(partSaveData, partTypeCatalog, null, ref cosmeticsHashCode);
            }

            nameBuilder.Append(separator);
            nameBuilder.Append(cosmeticsHashCode);
        }

        private void AppendCosmeticsHashCode(VehiclePartSaveData partSaveData,
                                             VehiclePartTypeCatalog partTypeCatalog,
                                             VehiclePartTypeDescription parentType,
                                             ref int hashCode)
        {
            // For a sub-part, TypeUniqueID is matched against the parent type's slot ids and
            // replaced by that slot's LinkedTypeId. An unmatched id is used as it stands.
            var typeUniqueId = partSaveData.TypeUniqueID;
            if (parentType != null)
            {
                foreach (var subPartSlot in parentType.EligibleSubParts.Slots)
                {
                    if (subPartSlot.UniqueId == partSaveData.TypeUniqueID)
                    {
                        typeUniqueId = subPartSlot.LinkedTypeId;
                        break;
                    }
                }
            }

            var typeDescription = partTypeCatalog.Data.GetDescription(typeUniqueId);
            // Sub-parts are visited only under a cosmetic part, so everything below a non-cosmetic
            // part is left out of the hash.
            if (typeDescription != null && typeDescription.IsCosmetic())
            {
                hashCode = HASHCODE_SEED * hashCode + partSaveData.CurrentPartUniqueID.GetHashCode();

                if (partSaveData.SubPartsData != null)
                {
                    foreach (var subPart in partSaveData.SubPartsData)
                    {
                        AppendCosmeticsHashCode(subPart, partTypeCatalog, typeDescription, ref hashCode);
                    }
                }
            }
        }       
    }
}
