/*
 * Observer contracts for trigger enter, stay and exit, each called with the triggering entity and
 * the TriggerAuthoring involved. Keeping the phases separate lets a class implement only the ones
 * it needs, and the combined interface inherits all three for classes that handle every phase.
 */
using Drasario.Physics.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Physics
{
    public interface ITriggerEnterEventObserver
    {
        void OnTriggerEnter(Entity triggererEntity, TriggerAuthoring triggerAuthoring);
    }

    public interface ITriggerExitEventObserver
    {
        void OnTriggerExit(Entity triggererEntity, TriggerAuthoring triggerAuthoring);
    }

    public interface ITriggerStayEventObserver
    {
        void OnTriggerStay(Entity triggererEntity, TriggerAuthoring triggerAuthoring);
    }
}

namespace Drasario.Physics
{
    /// <summary>
    /// An observer of all three trigger phases.
    /// </summary>
    public interface ITriggerEventObserver : ITriggerEnterEventObserver, ITriggerStayEventObserver, ITriggerExitEventObserver
    {
    }
}
