/*
 * Keeps track of the building car dock linked to an actor and tells subscribers when that dock
 * changes. Assigning a different dock to CurrentDock stores it and then invokes the subscribed
 * handlers with the new dock. Delete clears both the dock and every subscriber, and the other
 * lifecycle hooks do nothing.
 */
using System;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.GCU3.Game.Actor
{
    public sealed class BuildingCarDockActorModule : IActorModule, IDeletable
    {
        BuildingCarDock _currentDock = null;

        public BuildingCarDock CurrentDock
        {
            get => _currentDock;
            set
            {
                // Assigning the dock that is already stored raises no event, so repeated
                // assignments do not re-notify subscribers.
                if (_currentDock != value)
                {
                    _currentDock = value;
                    _newDockEventHandler?.Invoke(_currentDock);
                }
            }
        }

        #region Events

        Action<BuildingCarDock> _newDockEventHandler;

        public event Action<BuildingCarDock> NewDockEventHandler
        {
            add
            {
                // Removing before adding stops a handler from being registered twice, so a
                // subscriber that subscribes repeatedly still runs once per dock change.
                _newDockEventHandler -= value;
                _newDockEventHandler += value;
            }
            remove => _newDockEventHandler -= value;
        }

        #endregion

        #region IActorModule Implementation

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void Delete()
        {
            // The dock is cleared directly rather than through CurrentDock, so deleting raises no
            // change event.
            _currentDock = null;
            _newDockEventHandler = null;
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }

        #endregion
    }
}
