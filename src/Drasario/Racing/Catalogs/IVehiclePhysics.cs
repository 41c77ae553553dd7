/*
 * Abstract base that exposes a vehicle's physics description and that description's unique id.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Vehicle;

namespace Drasario.Racing.Catalogs
{
    public abstract class IVehiclePhysics
    {
        public abstract UniqueId GetDescriptionUniqueId();
        public abstract IDescription GetPhysicsDescription();
    }
}
