/*
 * Base for the vehicle actor resource handlers, which implement Delete plus preloading,
 * asynchronous loading and unloading of their assets; this constructor ignores its save data.
 */
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;
using System.Threading.Tasks;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorResourcesHandler : IDeletable
    {
        public IVehicleActorResourcesHandler(VehicleSaveData vehicleSaveData)
        {
        }

        abstract public void Delete();

        abstract public void UnloadAllAssets();

        abstract public void PreloadAllAssets();

        abstract public Task LoadAllAssets();
    }
}
