/*
 * Base for controller modules that IControllerModuleSettings creates and a GameController owns.
 * The owner initializes, resets, configures, updates, enables and disables the module. Subclasses
 * supply the input connection, handler registration and device changes.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace Drasario.Game.Actor.Controller
{
    public abstract class IControllerModule : IDeletable
    {
        GameController _parentGameController = null;
        bool _isEnabled = false;

        public GameController ParentGameController => _parentGameController;
        public bool IsEnabled => _isEnabled;

        public IControllerModule(GameController parentGameController)
        {
            _parentGameController = parentGameController;
        }

        public virtual void Delete()
        {
            _parentGameController = null;
        }

        /// <summary>
        /// Connects only on a change from disabled to enabled, and disconnects then resets only on
        /// the reverse change; handlers are registered or unregistered on every call. Returns false
        /// when the state does not change. Example: TryEnableModule(true) on an enabled module
        /// returns false but still calls RegisterHandlers(true). The flag is set even if connecting
        /// failed.
        /// </summary>
        public virtual bool TryEnableModule(bool enable)
        {
            bool bCouldConnectToInputs = false;

            if (enable && !_isEnabled)
            {
                bCouldConnectToInputs = TryConnectToInputs();
            }
            if (!enable && _isEnabled)
            {
                bCouldConnectToInputs = TryDisconnectFromInputs();

                Reset();
            }

            RegisterHandlers(enable);

            _isEnabled = enable;
            return bCouldConnectToInputs;
        }

        public abstract void Initialize(GameController.ModulesInitializationParameters initializationParameters, ref HashSet<IActionController> actionControllers);
        public abstract void RegisterHandlers(bool register);
        public abstract void ApplyConfig(GameControllerConfig config);
        public abstract void Reset();
        public abstract void ChangeDevice(InputDevice inputDevice, bool changeDeviceId = false);
        protected abstract bool TryConnectToInputs();
        protected abstract bool TryDisconnectFromInputs();

        public virtual void Update() { }
    }
}
