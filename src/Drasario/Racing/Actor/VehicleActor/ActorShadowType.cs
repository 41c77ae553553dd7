/*
 * Shadow kinds for an actor; None is zero, so it is the default value.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    public enum ActorShadowType
    {
        None = 0,
        Shadow,
        Occlusion,
    }
}
