/*
 * Base for IK handlers that own a list of modules, created lazily by AddModule, and forward each
 * Update to them in insertion order while enabled. Disable only stops that forwarding; the modules
 * stay in the list. Dispose disposes every module and drops the list, after which Update and
 * GetIKHandlerModule see no modules until AddModule is called again.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    public abstract class IIKHandler : IDisposable
    {
        public bool Enabled => _enabled;

        public virtual void Dispose()
        {
            if (_ikHandlerModules != null)
            {
                foreach (IIKHandlerModule ikHandlerModule in _ikHandlerModules)
                {
                    ikHandlerModule.Dispose();
                }

                _ikHandlerModules.Clear();
                _ikHandlerModules = null;
            }

            return;
        }

        protected void AddModule(IIKHandlerModule ikHandlerModule)
        {
            if (_ikHandlerModules == null)
            {
                _ikHandlerModules = new List<IIKHandlerModule>();
            }

            _ikHandlerModules.Add(ikHandlerModule);
        }

        public virtual void Update(float deltaTime)
        {
            // Disabled handlers and handlers that never added a module skip the loop; the list
            // stays null until the first AddModule.
            if (!_enabled
             || _ikHandlerModules == null)
            {
                return;
            }

            foreach (IIKHandlerModule brother in _ikHandlerModules)
            {
                brother.Update(deltaTime);
            }
        }

        /// <summary>
        /// Get all module declared in IK handler.
        /// </summary>
        public void GetIKHandlerModule<t_Module>(out List<t_Module> modules) where t_Module : IIKHandlerModule
        {
            // A new list is returned on every call, empty when no module matches or none was
            // added, so callers never get null.
            modules = new List<t_Module>();

            if (_ikHandlerModules == null)
            {
                return;
            }

            foreach (IIKHandlerModule brother in _ikHandlerModules)
            {
                if (brother is t_Module)
                {
                    t_Module module = (t_Module)brother;
                    modules.Add(module);
                }
            }
        }

        public virtual void Disable()
        {
            _enabled = false;
        }

        public virtual void Enable()
        {
            _enabled = true;
        }

        private List<IIKHandlerModule> _ikHandlerModules = null;
        private bool _enabled = true;
    }
}
