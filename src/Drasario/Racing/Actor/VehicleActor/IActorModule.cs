/*
 * Two actor-module contracts, one for initialization and one for preload initialization.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    public interface IInitializationActorModule
    {
        void Initialize();
    }

    public interface IPreloadInitializationActorModule
    {
        void PreloadInitialize();
    }
}
