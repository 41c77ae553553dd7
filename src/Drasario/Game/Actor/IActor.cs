/*
 * Modular actor on a GameObject that passes frame updates and activation changes on to its
 * IActorModule list. OnBeforeModulesCreated must run before any module is added, because AddModule
 * and TryGetFirstModule dereference the list it creates. AddModule also files each module into
 * per-kind lists for Update, LateUpdate and FixedUpdate, so each Unity callback iterates only
 * modules of its kind, and it notifies the other modules. RemoveModule undoes both steps.
 * Destroying the GameObject deletes every module.
 */
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.Actor
{
    // Base class of all actors in the gameplay scene (pedestrians, vehicles, ...).
    [UseVisualElements]
    public abstract class IActor : MonoBehaviour
    {
        // Modules of the actor.
        private List<IActorModule> _modules = null;

        // List of updatable modules (avoids using the 'is' operator in the Update function).
        private List<IUpdatableActorModule> _updatableModules = null;

        // List of late updatable modules (avoids using the 'is' operator in the Update function).
        private List<ILateUpdatableActorModule> _lateUpdatableModules = null;

        // List of fixed updatable modules (avoids using the 'is' operator in the FixedUpdate function).
        private List<IFixedUpdatableActorModule> _fixedUpdatableModules = null;

        /// <summary>
        /// These protected accessors may return null: the main list is null before
        /// OnBeforeModulesCreated and after OnDestroy, and each per-kind list stays null until a
        /// module of that kind is added.
        /// </summary>
        protected List<IActorModule> Modules { get => _modules; }
        protected List<IUpdatableActorModule> UptableModules { get => _updatableModules; }
        protected List<ILateUpdatableActorModule> LateUpdatableModules { get => _lateUpdatableModules; }
        protected List<IFixedUpdatableActorModule> FixedUptableModules { get => _fixedUpdatableModules; }

        /// <summary>
        /// The first call creates the list with the given capacity, 16 by default. Later calls
        /// delete and clear the current modules and keep the lists for reuse.
        /// </summary>
        public virtual void OnBeforeModulesCreated(int modulesCapacity = 16)
        {
            if (_modules == null)
            {
                _modules = new List<IActorModule>(modulesCapacity);
            }
            else
            {
                DeleteModules();
            }
        }

        /// <summary>
        /// Uses activeSelf, the object's own flag, so an actor under an inactive parent still
        /// returns false here.
        /// </summary>
        public bool IsDeactivated()
        {
            return !gameObject.activeSelf;
        }

        /// <summary>
        /// The GameObject is deactivated before the modules are told; Activate follows the same
        /// order.
        /// </summary>
        public virtual void Deactivate()
        {
            gameObject.SetActive(false);
            if (_modules != null)
            {
                foreach (IActorModule module in _modules)
                {
                    module.Deactivate();
                }
            }
        }

        public virtual void Activate()
        {
            gameObject.SetActive(true);
            if (_modules != null)
            {
                foreach (IActorModule module in _modules)
                {
                    module.Activate();
                }
            }
        }

        /// <summary>
        /// Ignores null and modules that are already present. The order is: append,
        /// OnModuleAttached, per-kind lists, then OnModuleAdded on every other module. A module
        /// that implements several update interfaces is filed into each matching list.
        /// </summary>
        public virtual void AddModule(IActorModule newModule)
        {
            if (newModule != null && !_modules.Contains(newModule))
            {
                _modules.Add(newModule);
                newModule.OnModuleAttached();

                if (newModule is IUpdatableActorModule updatableModule)
                {
                    if(_updatableModules == null)
                    {
                        _updatableModules = new List<IUpdatableActorModule>();
                    }
                    _updatableModules.Add(updatableModule);
                }
                if (newModule is ILateUpdatableActorModule lateUpdatableModule)
                {
                    if(_lateUpdatableModules == null)
                    {
                        _lateUpdatableModules = new List<ILateUpdatableActorModule>();
                    }
                    _lateUpdatableModules.Add(lateUpdatableModule);
                }
                if(newModule is IFixedUpdatableActorModule fixedUpdatableModule)
                {
                    if (_fixedUpdatableModules == null)
                    {
                        _fixedUpdatableModules = new List<IFixedUpdatableActorModule>();
                    }
                    _fixedUpdatableModules.Add(fixedUpdatableModule);
                }

                // The count is read once, so a module added from inside an OnModuleAdded callback
                // is not visited by this loop.
                int modulesCount = _modules.Count;
                for (int i = 0; i < modulesCount; ++i)
                {
                    IActorModule module = _modules[i];
                    if (module != newModule)
                    {
                        module.OnModuleAdded(newModule);
                    }
                }
            }
        }

        /// <summary>
        /// Removing from the main list first means the removed module is not among the modules told
        /// through OnModuleRemoved.
        /// </summary>
        public virtual void RemoveModule(IActorModule removedModule)
        {
            if (removedModule != null)
            {
                _modules.Remove(removedModule);
                removedModule.OnModuleDetached();

                if (removedModule is IUpdatableActorModule updatableModule)
                {
                    _updatableModules?.Remove(updatableModule);
                }
                if(removedModule is ILateUpdatableActorModule lateUpdatableModule)
                {
                    _lateUpdatableModules?.Remove(lateUpdatableModule);
                }
                if(removedModule is IFixedUpdatableActorModule fixedUpdatableModule)
                {
                    _fixedUpdatableModules?.Remove(fixedUpdatableModule);
                }

                int modulesCount = _modules.Count;
                for (int i = 0; i < modulesCount; ++i)
                {
                    _modules[i].OnModuleRemoved(removedModule);
                }
            }
        }

        /// <summary>
        /// Returns the first module in insertion order that is a T. Needs the list created by
        /// OnBeforeModulesCreated.
        /// </summary>
        public bool TryGetFirstModule<T>(out T module) where T : class, IActorModule
        {
            int modulesCount = _modules.Count;
            for(int i = 0; i < modulesCount; i++)
            {
                module = _modules[i] as T;
                if (module != null)
                {
                    return true;
                }
            }

            module = null;
            return false;
        }

        // -------- MonoBehaviour --------

        protected virtual void OnDestroy()
        {
            // Nulling the list afterwards makes a later OnBeforeModulesCreated create a fresh one.
            if (_modules != null)
            {
                DeleteModules();

                _modules = null;
            }
        }

        // Called on the first updated frame.
        protected virtual void Start()
        {
        }

        // Called for each updated frame.
        protected virtual void Update()
        {
            if (_updatableModules != null)
            {
                // Time.deltaTime is read once and passed to every module, so all see the same step
                // in a frame.
                float deltaTime = Time.deltaTime;
                foreach (IUpdatableActorModule updatableModule in _updatableModules)
                {
                    updatableModule.Update(deltaTime);
                }
            }
        }

        protected virtual void LateUpdate()
        {
            if (_lateUpdatableModules != null)
            {
                float deltaTime = Time.deltaTime;
                foreach (ILateUpdatableActorModule lateUpdatableModule in _lateUpdatableModules)
                {
                    lateUpdatableModule.LateUpdate(deltaTime);
                }
            }
        }

        // Called for each fixed updated frame.
        protected virtual void FixedUpdate()
        {
            if (_fixedUpdatableModules != null)
            {
                // Passes Time.fixedDeltaTime, the physics step, rather than the frame delta.
                float fixedDeltaTime = Time.fixedDeltaTime;
                foreach (IFixedUpdatableActorModule fixedUpdatableModule in _fixedUpdatableModules)
                {
                    fixedUpdatableModule.FixedUpdate(fixedDeltaTime);
                }
            }
        }

        // -------- Private functions --------

        void DeleteModules()
        {
            // Calls Delete on each module before clearing the lists. No OnModuleDetached or
            // OnModuleRemoved notifications are sent here.
            int modulesCount = _modules.Count;
            for(int i = 0; i < modulesCount; i++)
            {
                _modules[i]?.Delete();
            }

            // The lists stay allocated, so OnBeforeModulesCreated can reuse them.
            _modules?.Clear();
            _updatableModules?.Clear();
            _lateUpdatableModules?.Clear();
            _fixedUpdatableModules?.Clear();
        }
    }
}
