/*
 * Concrete physics reference that stores only the serialized id of a VehiclePhysicsDescription. It
 * resolves that id on demand through the VehiclePhysicsCatalog of the scene's DatabaseManager.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0044:Add readonly modifier", Justification = "Serialization fails if readonly")]
    public sealed class VehiclePhysics : IVehiclePhysics
    {
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePhysicsDescription))]
        UniqueId _physicsDescriptionId = UniqueId.Invalid;

        public override UniqueId GetDescriptionUniqueId()
        {
            return _physicsDescriptionId;
        }

        public override IDescription GetPhysicsDescription()
        {
            // Resolved on every call; nothing is cached here.
            VehiclePhysicsCatalog catalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehiclePhysicsCatalog>();

            if (catalog != null)
            {
                return catalog.Data.GetDescription(_physicsDescriptionId);
            }
            // Reached only when the catalog is not loaded; with the catalog loaded, the result is
            // whatever GetDescription returns for the id.
            IDrasarioLogger.LogError<RacingTags>("Physic description not found");
            return null;
        }
    }
}
