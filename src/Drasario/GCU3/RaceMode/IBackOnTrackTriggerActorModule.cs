/*
 * An actor module, also deletable, that reports whether it is activated and is bound to an entity
 * through InitializeComponents.
 */
using Drasario.Game.Actor;
namespace Drasario.GCU3.RaceMode
{
    using Game.Actor;
    using Common;
    using Unity.Entities;

    public interface IBackOnTrackTriggerActorModule : IActorModule, IDeletable
    {
        bool IsActivated { get; }

        void InitializeComponents(EntityManager entityManager, Entity entity);
    }
}
