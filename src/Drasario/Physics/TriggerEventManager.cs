/*
 * Routes trigger overlap events from the ECS TriggerSystem to managed observers. Trigger entities
 * are mapped to their TriggerAuthoring. Observers subscribe either to one authoring or to a set of
 * trigger tags, with separate lists for enter, stay and exit. OnEnable must run first: it resolves
 * the main world and the TriggerSystem handle, and it sizes the per-tag arrays from
 * _triggerTagNames. Each Update then pulls the system's stateful trigger events and sends each one
 * to the per-authoring observers, then to the per-tag observers for every tag the authoring
 * carries, and finally clears the event container.
 */
#region Imports

using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.BitArrayWithNamedBits;
using Drasario.Physics.DOTS;
using Unity.Entities;
using UnityEngine;
using Drasario.DOTS;

#endregion

namespace Drasario.Physics
{
    /// <summary>
    /// A generic manager that handles registering/notifying observers whenever an object type with TriggerAuthoring triggers or un-triggers.
    /// </summary>
    public class TriggerEventManager : IGenericManager<TriggerEventManager>
    {
        #region Fields

        /// <summary>
        /// Serialized tag name set. Its TagCount sizes the three per-tag observer arrays in
        /// OnEnable and bounds every tag loop. When it is null, the tag-based methods log an error
        /// and do nothing, and dispatch skips the tag observers.
        /// </summary>
        [SerializeField] BitNames _triggerTagNames;

        // Dictionaries to keep track of Observers
        private Dictionary<Entity, TriggerAuthoring> _triggerEntityToTriggerAuthoring
            = new ();
        /// <summary>
        /// Observer lists are keyed by authoring rather than by entity, so several entities mapped
        /// to the same TriggerAuthoring share one set of observers. A list can exist before its
        /// authoring is registered as an entity, because the observer registration methods create
        /// it on demand.
        /// </summary>
        private Dictionary<TriggerAuthoring, List<ITriggerEnterEventObserver>> _triggerAuthoringToTriggerEnterEventObservers
            = new ();
        private Dictionary<TriggerAuthoring, List<ITriggerStayEventObserver>> _triggerAuthoringToTriggerStayEventObservers
            = new ();
        private Dictionary<TriggerAuthoring, List<ITriggerExitEventObserver>> _triggerAuthoringToTriggerExitEventObservers
            = new ();

        // Lists to keep track of Observers per tag
        List<ITriggerEnterEventObserver>[] _triggerTagEnterEventObservers;
        /// <summary>
        /// These arrays are indexed by tag number i from 0 to TagCount - 1. Slots stay null until
        /// the first observer registers for that tag, which is why registration uses ??= and both
        /// unregistration and dispatch check for null.
        /// </summary>
        List<ITriggerStayEventObserver>[] _triggerTagStayEventObservers;
        List<ITriggerExitEventObserver>[] _triggerTagExitEventObservers;

        // System Handles
        private SystemHandle _triggerSystemHandle;
        /// <summary>
        /// Cached in OnEnable and used by Update each frame to reach the TriggerSystem through
        /// _triggerSystemHandle.
        /// </summary>
        private WorldUnmanaged _worldUnmanaged;

        #endregion

        #region Public Interface

        /// <summary>
        /// Register a trigger entity to the manager
        /// </summary>
        public void RegisterTriggerEntity(Entity triggerEntity, TriggerAuthoring triggerAuthoring)
        {
            // Dictionary.Add throws ArgumentException if this entity is already registered, so an
            // entity must be unregistered before it is registered again. Several entities may map
            // to the same authoring.
            _triggerEntityToTriggerAuthoring.Add(triggerEntity, triggerAuthoring);

            // Make sure the dictionary has the key, '_triggerAuthoringToTriggerEnterEventObservers'
            if (_triggerAuthoringToTriggerEnterEventObservers.ContainsKey(triggerAuthoring) == false)
            {
                _triggerAuthoringToTriggerEnterEventObservers.Add(triggerAuthoring, new List<ITriggerEnterEventObserver>());
            }

            // Make sure the dictionary has the key, '_triggerAuthoringToTriggerStayEventObservers'
            if (_triggerAuthoringToTriggerStayEventObservers.ContainsKey(triggerAuthoring) == false)
            {
                _triggerAuthoringToTriggerStayEventObservers.Add(triggerAuthoring, new List<ITriggerStayEventObserver>());
            }

            // Make sure the dictionary has the key, '_triggerAuthoringToTriggerExitEventObservers'
            if (_triggerAuthoringToTriggerExitEventObservers.ContainsKey(triggerAuthoring) == false)
            {
                _triggerAuthoringToTriggerExitEventObservers.Add(triggerAuthoring, new List<ITriggerExitEventObserver>());
            }
        }

        public void UnregisterTriggerEntity(Entity triggerEntity)
        {
            // Unknown entities are ignored. For a known entity, all three observer lists of its
            // authoring are removed. This drops every observer registered on that authoring,
            // including the observers of other entities that map to it. Tag-based observers are
            // untouched.
            if (_triggerEntityToTriggerAuthoring.TryGetValue(triggerEntity, out var triggerAuthoring))
            {
                _triggerAuthoringToTriggerEnterEventObservers.Remove(triggerAuthoring);
                _triggerAuthoringToTriggerStayEventObservers.Remove(triggerAuthoring);
                _triggerAuthoringToTriggerExitEventObservers.Remove(triggerAuthoring);
                _triggerEntityToTriggerAuthoring.Remove(triggerEntity);
            }
        }

        public void RegisterTriggerEnterEventObserver(ITriggerEnterEventObserver triggerEnterEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // Adds to the existing list, or creates one when the authoring has no entry yet.
            // Registering the same observer twice adds it twice, and it is then called twice per
            // event.
            if(_triggerAuthoringToTriggerEnterEventObservers.TryGetValue(triggerAuthoring, out var triggerEnterEventObservers))
            {
                triggerEnterEventObservers.Add(triggerEnterEventObserver);
                return;
            }
            _triggerAuthoringToTriggerEnterEventObservers.Add(triggerAuthoring, new List<ITriggerEnterEventObserver> { triggerEnterEventObserver } );
        }

        public void UnregisterTriggerEnterEventObserver(ITriggerEnterEventObserver triggerEnterEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // List.Remove drops only the first matching occurrence, so an observer added twice
            // needs two calls. A missing authoring or a missing observer makes the call a no-op.
            if (_triggerAuthoringToTriggerEnterEventObservers.TryGetValue(triggerAuthoring, out var triggerEnterEventObservers))
            {
                triggerEnterEventObservers.Remove(triggerEnterEventObserver);
            }
        }

        public void RegisterTriggerStayEventObserver(ITriggerStayEventObserver triggerStayEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // Uses the same add-or-create pattern as the enter variant, so stay observers can also
            // be registered before the entity.
            if (_triggerAuthoringToTriggerStayEventObservers.TryGetValue(triggerAuthoring, out var triggerStayEventObservers))
            {
                triggerStayEventObservers.Add(triggerStayEventObserver);
                return;
            }
            _triggerAuthoringToTriggerStayEventObservers.Add(triggerAuthoring, new List<ITriggerStayEventObserver> { triggerStayEventObserver } );
        }

        public void UnregisterTriggerStayEventObserver(ITriggerStayEventObserver triggerStayEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // Removes one occurrence; an unknown authoring is ignored.
            if (_triggerAuthoringToTriggerStayEventObservers.TryGetValue(triggerAuthoring, out var triggerStayEventObservers))
            {
                triggerStayEventObservers.Remove(triggerStayEventObserver);
            }
        }

        public void RegisterTriggerExitEventObserver(ITriggerExitEventObserver triggerExitEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // Uses the same add-or-create pattern for exit observers; duplicates are kept.
            if (_triggerAuthoringToTriggerExitEventObservers.TryGetValue(triggerAuthoring, out var triggerExitEventObservers))
            {
                triggerExitEventObservers.Add(triggerExitEventObserver);
                return;
            }
            _triggerAuthoringToTriggerExitEventObservers.Add(triggerAuthoring, new List<ITriggerExitEventObserver> { triggerExitEventObserver } );
        }

        public void UnregisterTriggerExitEventObserver(ITriggerExitEventObserver triggerExitEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // Removes one occurrence from the exit list; an unknown authoring is ignored.
            if (_triggerAuthoringToTriggerExitEventObservers.TryGetValue(triggerAuthoring, out var triggerExitEventObservers))
            {
                triggerExitEventObservers.Remove(triggerExitEventObserver);
            }
        }

        public void RegisterTriggerEventObserver(ITriggerEventObserver triggerEventObserver, TriggerAuthoring triggerAuthoring)
        {
            // The same object is added to all three per-authoring lists, so it receives enter,
            // stay and exit for that authoring. The matching unregister method removes it from all
            // three.
            RegisterTriggerEnterEventObserver(triggerEventObserver, triggerAuthoring);
            RegisterTriggerStayEventObserver(triggerEventObserver, triggerAuthoring);
            RegisterTriggerExitEventObserver(triggerEventObserver, triggerAuthoring);
        }

        public void UnregisterTriggerEventObserver(ITriggerEventObserver triggerEventObserver, TriggerAuthoring triggerAuthoring)
        {
            UnregisterTriggerEnterEventObserver(triggerEventObserver, triggerAuthoring);
            UnregisterTriggerStayEventObserver(triggerEventObserver, triggerAuthoring);
            UnregisterTriggerExitEventObserver(triggerEventObserver, triggerAuthoring);
        }

        // Tag based functions
        public void RegisterTriggerEnterEventObserver(ITriggerEnterEventObserver triggerEnterEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            // The per-tag arrays are only allocated in OnEnable when tag names are set, so this
            // guard also prevents indexing a null array.
            if (_triggerTagNames == null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
                return;
            }

            int layerCount = _triggerTagNames.TagCount;

            for (int i = 0; i < layerCount; ++i)
            {
                // Tests triggerTags with 1 << i for each tag index i. For example, an observer
                // registered with tags 0 and 2 set is added to slots 0 and 2. When an authoring
                // carries both tags, the observer is then called once per matching slot.
                if (triggerTags.BitArray.GetBit(1 << i))
                {
                    // Lazily creates the slot list; without ??= the Add below would throw on a
                    // null slot.
                    _triggerTagEnterEventObservers[i] ??= new List<ITriggerEnterEventObserver>();
                    _triggerTagEnterEventObservers[i].Add(triggerEnterEventObserver);
                }
            }
        }

        public void UnregisterTriggerEnterEventObserver(ITriggerEnterEventObserver triggerEnterEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            if (_triggerTagNames == null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
                return;
            }

            int layerCount = _triggerTagNames.TagCount;

            for (int i = 0; i < layerCount; ++i)
            {
                if (triggerTags.BitArray.GetBit(1 << i))
                {
                    // The null-conditional call makes removal from a tag that nobody registered
                    // for a no-op.
                    _triggerTagEnterEventObservers[i]?.Remove(triggerEnterEventObserver);
                }
            }
        }

        public void RegisterTriggerStayEventObserver(ITriggerStayEventObserver triggerStayEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            if (_triggerTagNames == null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
                return;
            }

            int layerCount = _triggerTagNames.TagCount;

            for (int i = 0; i < layerCount; ++i)
            {
                if (triggerTags.BitArray.GetBit(1 << i))
                {
                    // Creates the stay slot on first use, as the enter variant does.
                    _triggerTagStayEventObservers[i] ??= new List<ITriggerStayEventObserver>();
                    _triggerTagStayEventObservers[i].Add(triggerStayEventObserver);
                }
            }
        }

        public void UnregisterTriggerStayEventObserver(ITriggerStayEventObserver triggerStayEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            if (_triggerTagNames == null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
                return;
            }

            int layerCount = _triggerTagNames.TagCount;

            for (int i = 0; i < layerCount; ++i)
            {
                if (triggerTags.BitArray.GetBit(1 << i))
                {
                    // A null slot means no stay observer was ever added for this tag, so there is
                    // nothing to remove.
                    _triggerTagStayEventObservers[i]?.Remove(triggerStayEventObserver);
                }
            }
        }

        public void RegisterTriggerExitEventObserver(ITriggerExitEventObserver triggerExitEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            if (_triggerTagNames == null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
                return;
            }

            int layerCount = _triggerTagNames.TagCount;

            for (int i = 0; i < layerCount; ++i)
            {
                if (triggerTags.BitArray.GetBit(1 << i))
                {
                    // Creates the exit slot on first use before adding.
                    _triggerTagExitEventObservers[i] ??= new List<ITriggerExitEventObserver>();
                    _triggerTagExitEventObservers[i].Add(triggerExitEventObserver);
                }
            }
        }

        public void UnregisterTriggerExitEventObserver(ITriggerExitEventObserver triggerExitEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            if (_triggerTagNames == null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
                return;
            }

            int layerCount = _triggerTagNames.TagCount;

            for (int i = 0; i < layerCount; ++i)
            {
                if (triggerTags.BitArray.GetBit(1 << i))
                {
                    // Removes one occurrence per matching tag slot; null slots are skipped.
                    _triggerTagExitEventObservers[i]?.Remove(triggerExitEventObserver);
                }
            }
        }

        public void RegisterTriggerEventObserver(ITriggerEventObserver triggerEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            // Registers the observer for enter, stay and exit on the same tags. Each call repeats
            // the tag-name null check and logs its own error when it fails, so a missing tag set
            // logs three errors.
            RegisterTriggerEnterEventObserver(triggerEventObserver, triggerTags);
            RegisterTriggerStayEventObserver(triggerEventObserver, triggerTags);
            RegisterTriggerExitEventObserver(triggerEventObserver, triggerTags);
        }

        public void UnregisterTriggerEventObserver(ITriggerEventObserver triggerEventObserver, NamedBitArray<TriggerTagNames> triggerTags)
        {
            // Mirrors the register call; each per-event list loses one occurrence in every
            // matching slot.
            UnregisterTriggerEnterEventObserver(triggerEventObserver, triggerTags);
            UnregisterTriggerStayEventObserver(triggerEventObserver, triggerTags);
            UnregisterTriggerExitEventObserver(triggerEventObserver, triggerTags);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Requires CommonDOTSManager's main world to exist and to contain TriggerSystem when this
        /// runs. Update relies on the world and the handle stored here.
        /// </summary>
        protected override void OnEnable()
        {
            _worldUnmanaged = CommonDOTSManager.Instance.GetMainWorld().Unmanaged;
            _triggerSystemHandle = _worldUnmanaged.GetExistingUnmanagedSystem<TriggerSystem>();

            // The arrays are sized once here, so changing _triggerTagNames or its TagCount
            // afterwards does not resize them. Without tag names, only per-authoring observers
            // work, and a warning is logged instead.
            if (_triggerTagNames != null)
            {
                _triggerTagEnterEventObservers = new List<ITriggerEnterEventObserver>[_triggerTagNames.TagCount];
                _triggerTagStayEventObservers = new List<ITriggerStayEventObserver>[_triggerTagNames.TagCount];
                _triggerTagExitEventObservers = new List<ITriggerExitEventObserver>[_triggerTagNames.TagCount];
                return;
            }

            IDrasarioLogger.LogWarning<PhysicsRuntimeTags>($"No trigger tag names set in TriggerEventManager.");
        }

        protected void Update()
        {
            // The system is accessed by reference each frame, so the events read and cleared below
            // are the system's own container.
            var stateEvents = _worldUnmanaged.GetUnsafeSystemRef<TriggerSystem>(_triggerSystemHandle).GetStatefulTriggerEvents();

            // An event container that was never allocated means there is nothing to dispatch this
            // frame.
            if (!stateEvents.IsCreated)
            {
                return;
            }

            var eventCount = stateEvents.Length;
            // Events are dispatched in container order. Observer exceptions are caught inside
            // dispatch, so one failing observer does not stop later events or the Clear that
            // follows.
            for (var eventIndex = 0; eventIndex < eventCount; ++eventIndex)
            {
                var triggerEvent = stateEvents[eventIndex];
                DispatchTriggerEvent(triggerEvent);
            }

            // Clear the events after processing
            stateEvents.Clear();
        }

        /// <summary>
        /// Clears the entity map and the per-authoring lists; the per-tag arrays are not cleared
        /// here.
        /// </summary>
        protected override void OnDestroy()
        {
            _triggerAuthoringToTriggerEnterEventObservers.Clear();
            _triggerAuthoringToTriggerStayEventObservers.Clear();
            _triggerAuthoringToTriggerExitEventObservers.Clear();
            _triggerEntityToTriggerAuthoring.Clear();
        }

        #endregion

        #region Private Methods

        private void DispatchTriggerEvent(StatefulTriggerEvent triggerEvent)
        {
            // Both sides of the pair are checked independently. When A is a registered trigger,
            // A's observers get B as the triggerer; when B is also registered, B's observers get A
            // in the same call. Two registered triggers overlapping therefore produce two
            // notifications.
            var entity1 = triggerEvent.EntityA;
            var entity2 = triggerEvent.EntityB;

            if (IsRegisteredTriggerEntity(entity1, out var triggerAuthoring1))
            {
                DispatchTriggerEvent(triggerEvent.State, triggerAuthoring1, entity2);
            }

            if (IsRegisteredTriggerEntity(entity2, out var triggerAuthoring2))
            {
                DispatchTriggerEvent(triggerEvent.State, triggerAuthoring2, entity1);
            }
        }

        private void DispatchTriggerEvent(EventOverlapState triggerEventState, TriggerAuthoring triggerAuthoring, Entity triggererEntity)
        {
            // For each state, the per-authoring observers are called first, then the per-tag
            // observers for every tag set in the authoring's TriggerTags. An observer that is
            // listed in both places, or in two slots matching the authoring's tags, is called once
            // for each listing.
            switch (triggerEventState)
            {
                case EventOverlapState.Enter:
                {
                    if(_triggerAuthoringToTriggerEnterEventObservers.TryGetValue(triggerAuthoring, out var observers))
                    {
                        // A snapshot is enumerated, so registering or unregistering on this list
                        // from inside the callback takes effect from the next event.
                        foreach (var observer in observers.ToArray())
                        {
                            // Each callback is wrapped so that an exception is logged and the
                            // remaining observers still run.
                            try
                            {
                                observer.OnTriggerEnter(triggererEntity, triggerAuthoring);
                            }
                            catch (System.Exception e)
                            {
                                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"OnTriggerEnter: {e}");
                            }
                        }
                    }

                    // The tag pass is skipped entirely when no tag names are set, because the
                    // per-tag arrays were never allocated in that case.
                    if (_triggerTagNames != null)
                    {
                        int layerCount = _triggerTagNames.TagCount;
                        for (int i = 0; i < layerCount; ++i)
                        {
                            // For example, an authoring with tags 1 and 3 set reaches the
                            // observers in slots 1 and 3 and never those in other slots.
                            if (triggerAuthoring.TriggerTags.BitArray.GetBit(1 << i))
                            {
                                var observersByLayer = _triggerTagEnterEventObservers[i];
                                if (observersByLayer != null)
                                {
                                    foreach (var observer in observersByLayer.ToArray())
                                    {
                                        try
                                        {
                                            observer.OnTriggerEnter(triggererEntity, triggerAuthoring);
                                        }
                                        catch (System.Exception e)
                                        {
                                            IDrasarioLogger.LogError<PhysicsRuntimeTags>($"OnTriggerEnter: {e}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                    break;

                case EventOverlapState.Stay:
                    // Stay uses the same order as enter: authoring observers first, then per-tag
                    // observers, with each callback guarded.
                    if (_triggerAuthoringToTriggerStayEventObservers.TryGetValue(triggerAuthoring, out var observers2))
                    {
                        foreach (var observer in observers2.ToArray())
                        {
                            try
                            {
                                observer.OnTriggerStay(triggererEntity, triggerAuthoring);
                            }
                            catch (System.Exception e)
                            {
                                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"OnTriggerStay: {e}");
                            }
                        }
                    }

                    // Same tag pass as for enter, reading the stay array instead.
                    if (_triggerTagNames != null)
                    {
                        int layerCount = _triggerTagNames.TagCount;
                        for (int i = 0; i < layerCount; ++i)
                        {
                            if (triggerAuthoring.TriggerTags.BitArray.GetBit(1 << i))
                            {
                                var observersByLayer = _triggerTagStayEventObservers[i];
                                if (observersByLayer != null)
                                {
                                    foreach (var observer in observersByLayer.ToArray())
                                    {
                                        try
                                        {
                                            observer.OnTriggerStay(triggererEntity, triggerAuthoring);
                                        }
                                        catch (System.Exception e)
                                        {
                                            IDrasarioLogger.LogError<PhysicsRuntimeTags>($"OnTriggerStay: {e}");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;

                case EventOverlapState.Exit:
                    // Only entities still in the entity map reach this point. After
                    // UnregisterTriggerEntity, an exit event arriving for that entity notifies
                    // nobody.
                    if (_triggerAuthoringToTriggerExitEventObservers.TryGetValue(triggerAuthoring, out var observers3))
                    {
                        foreach (var observer in observers3.ToArray())
                        {
                            try
                            {
                                observer.OnTriggerExit(triggererEntity, triggerAuthoring);
                            }
                            catch (System.Exception e)
                            {
                                IDrasarioLogger.LogError<PhysicsRuntimeTags>($"OnTriggerExit: {e}");
                            }
                        }
                    }

                    // Same tag pass as for enter, reading the exit array.
                    if (_triggerTagNames != null)
                    {
                        int layerCount = _triggerTagNames.TagCount;
                        for (int i = 0; i < layerCount; ++i)
                        {
                            if (triggerAuthoring.TriggerTags.BitArray.GetBit(1 << i))
                            {
                                var observersByLayer = _triggerTagExitEventObservers[i];
                                if (observersByLayer != null)
                                {
                                    foreach (var observer in observersByLayer.ToArray())
                                    {
                                        try
                                        {
                                            observer.OnTriggerExit(triggererEntity, triggerAuthoring);
                                        }
                                        catch (System.Exception e)
                                        {
                                            IDrasarioLogger.LogError<PhysicsRuntimeTags>($"OnTriggerExit: {e}");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns false with a null authoring for entities that were never registered or have
        /// already been unregistered. Dispatch uses this to skip the non-trigger side of a pair.
        /// </summary>
        private bool IsRegisteredTriggerEntity(Entity entity, out TriggerAuthoring triggerAuthoring)
        {
            if (_triggerEntityToTriggerAuthoring.TryGetValue(entity, out triggerAuthoring))
            {
                return true;
            }

            triggerAuthoring = null;
            return false;
        }

        #endregion
    }
}
