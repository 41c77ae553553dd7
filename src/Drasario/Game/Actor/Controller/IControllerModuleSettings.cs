/*
 * Asset that lists the controller modes a module type supports and acts as the factory for that
 * module.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Game.Actor.Controller
{
    public abstract class IControllerModuleSettings : ScriptableObject
    {
        // The controller modes supported by this module.
        [Header("Supported Controller Mode")]
        [SerializeField] List<IControllerMode> _supportedControllerMode = new List<IControllerMode>();

        public List<IControllerMode> SupportedControllerMode => _supportedControllerMode;

        /// <summary>
        /// Compares against each listed mode asset with ==; returns false for an empty list.
        /// </summary>
        public bool SupportsControllerMode(IControllerMode controllerMode)
        {
            foreach (IControllerMode currentControllerMode in _supportedControllerMode)
            {
                if (currentControllerMode == controllerMode)
                {
                    return true;
                }
            }

            return false;
        }

        public abstract IControllerModule CreateModule(GameController parentGameController);
    }
}
