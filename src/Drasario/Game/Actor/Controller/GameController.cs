/*
 * Drives one actor's input: it owns a controller module for each non-null module settings entry
 * and enables the module that matches the player's current device. Initialize must run first; it
 * subscribes to the PlayerInput action callback, finds the actor's IControllableActorModule,
 * builds and resets the modules, and pushes the config to them and to the actor module. Once
 * enabled, each action from a device paired to the same PlayerInput is mapped to a preferred mode
 * by ActorControllerSettings. TrySetGameControllerMode then disables all modules and enables the
 * one whose settings support that mode. Update ticks modules and action controllers only while
 * enabled.
 */
using Drasario.Common;
using Drasario.Common.Inputs;
using Drasario.Core;
using Drasario.Core.Inputs;
using Drasario.Core.Inputs.DIRacingWheel;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Game.Actor.Controller
{
    public sealed class GameController : IDisposable
    {
        // Game Controller Config
        GameControllerConfig _config = null;
        /// <summary>
        /// The same set is passed by ref to each module's Initialize. Its comparer allows at most
        /// one action controller per concrete type.
        /// </summary>
        public HashSet<IActionController> ActionControllers => _actionControllers;

        // Game controller state
        bool _isEnabled = false;
        /// <summary>
        /// Set when Enable is called before a controllable actor module is known, so Initialize can
        /// run Enable once setup has finished.
        /// </summary>
        bool _enableWhenInitialised = false;
        public GameControllerConfig Config => _config;
        public IActor Actor => _actor;
        public bool IsEnabled => _isEnabled;
        /// <summary>
        /// Null while disabled. It is also the key TrySetGameControllerMode compares against to
        /// return early.
        /// </summary>
        public IControllerMode ActiveControllerMode => _activeControllerMode;
        /// <summary>
        /// Filled by CreateGameControllerModules in the order of the settings array; Dispose sets
        /// it to null.
        /// </summary>
        public List<IControllerModule> GameControllerModules => _gameControllerModules;

        // Actor Settings
        IActor _actor = null;
        PlayerInput _playerInput = null;
        IControllableActorModule _controllableActorModule = null;
        ActorControllerSettings _actorControllerSettings = null;

        IControllerMode _activeControllerMode = null;
        List<IControllerModule> _gameControllerModules = new List<IControllerModule>();
        HashSet<IActionController> _actionControllers = new HashSet<IActionController>(new IActionControllerComparer());

        /// <summary>
        /// Bundles what every module receives in Initialize, which here is the PlayerInput given to
        /// GameController.Initialize.
        /// </summary>
        public struct ModulesInitializationParameters
        {
            public PlayerInput playerInput;

            public ModulesInitializationParameters(PlayerInput playerInput)
            {
                this.playerInput = playerInput;
            }
        }

        /// <summary>
        /// Compares by runtime type only. Two distinct instances of the same action controller
        /// class are equal, so HashSet.Add rejects the second one and returns false.
        /// </summary>
        private class IActionControllerComparer : EqualityComparer<IActionController>
        {
            public override bool Equals(IActionController s1, IActionController s2)
            {
                return s1.GetType().Equals(s2.GetType());
            }

            public override int GetHashCode(IActionController s)
            {
                return s.GetType().GetHashCode();
            }
        }

        /// <summary>
        /// Unsubscribing first stops PlayerInput from calling OnActionTriggered on a disposed
        /// controller. Modules and action controllers are then deleted, and the current config is
        /// disposed, which clears its event subscribers; the module list is left null.
        /// </summary>
        public void Dispose()
        {
            if (_playerInput != null)
            {
                _playerInput.onActionTriggered -= OnActionTriggered;
                _playerInput = null;
            }

            _activeControllerMode = null;

            IDeletableHelper.DeleteList(_gameControllerModules);
            _gameControllerModules = null;
            _actor = null;

            foreach (IActionController actionController in _actionControllers)
            {
                actionController.Delete();
            }
            _actionControllers.Clear();


            _controllableActorModule = null;

            if (_config != null)
            {
                _config.Dispose();
                _config = null;
            }
        }

        /// <summary>
        /// Subscribes to actions before looking up the actor module. If the lookup fails it returns
        /// early with no modules built, and _controllableActorModule stays null, so any later
        /// Enable only records a deferred request.
        /// </summary>
        public void Initialize(IActor actor, PlayerInput playerInput, ActorControllerSettings actorControllerSettings, GameControllerConfig config)
        {
            _actor = actor;
            _actorControllerSettings = actorControllerSettings;

            _playerInput = playerInput;
            _playerInput.onActionTriggered += OnActionTriggered;

            // Copying the config into a class attribute.
            _config = config;
            // A missing config is logged and replaced with an empty one, so later flag calls and
            // ApplyConfig have a target.
            if(_config == null)
            {
                IDrasarioLogger.LogError<GameTags>($"{nameof(_config)} should be created beforehand.");
                _config = new GameControllerConfig();
            }

            if (!_actor.TryGetFirstModule(out _controllableActorModule))
            {
                IDrasarioLogger.LogError<GameTags>("The actor must have a IControllableActorModule to use a GameController");
                return;
            }

            // Reset, build modules, apply config, then run any deferred Enable, so the mode switch
            // in Enable finds modules that are already configured. On a first call the module list
            // is still empty, so ResetController only resets the actor's input controller.
            ResetController();
            CreateGameControllerModules(_playerInput);
            ApplyConfig();


            if (_enableWhenInitialised)
            {
                Enable();
            }
        }

        /// <summary>
        /// Choosing the first mode: when a PlayerInput is set, only its first paired device is
        /// tried. Otherwise the input manager's main device is used, and without one, the first
        /// device of the actor module's own PlayerInput. If the chosen source yields no device, the
        /// controller is enabled with no active mode until an action arrives.
        /// </summary>
        public void Enable()
        {
            if (_controllableActorModule != null)
            {
                _isEnabled = true;
                _enableWhenInitialised = false;

                if (_playerInput != null)
                {
                    // Determining wich game will be played based on the last input device used to play the game.
                    if (_playerInput.GetDevice<InputDevice>() is InputDevice lastUsedDevice)
                    {
                        SetGameControllerMode(lastUsedDevice);
                    }
                }
                else if(IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
                {
                    if (IInputManager.Instance.MainDevice is InputDevice mainDevice)
                    {
                        SetGameControllerMode(mainDevice);
                    }
                }
                else
                {
                    if (_controllableActorModule.PlayerInput.devices[0] is InputDevice mainDevice)
                    {
                        SetGameControllerMode(mainDevice);
                    }
                }
            }
            else
            {
                _enableWhenInitialised = true;
            }
        }

        /// <summary>
        /// Clearing the active mode means the next TrySetGameControllerMode with the same mode
        /// performs the full switch instead of returning early.
        /// </summary>
        public void Disable()
        {
            _isEnabled = false;
            _activeControllerMode = null;

            TryDisableAllModules();
        }

        /// <summary>
        /// Returns the first module in creation order that is a T, subclasses included. Returns
        /// false when none matches or after Dispose has nulled the list.
        /// </summary>
        public bool TryGetGameControllerModule<T>(out T controllerModule) where T : IControllerModule
        {
            controllerModule = default;
            if (_gameControllerModules == null)
            {
                return false;
            }

            for (var index = 0; index < _gameControllerModules.Count; index++)
            {
                controllerModule = _gameControllerModules[index] as T;
                if (controllerModule != null)
                {
                    return true;
                }
            }

            controllerModule = default;
            return false;
        }

        /// <summary>
        /// Works like TryGetGameControllerModule, but the set's iteration order is unspecified, so
        /// if several controllers match T, any one of them may be returned.
        /// </summary>
        public bool TryGetActionController<T>(out T actionControllerToSearch) where T : class, IActionController
        {
            foreach (IActionController actionController in _actionControllers)
            {
                actionControllerToSearch = actionController as T;
                if (actionControllerToSearch != null)
                {
                    return true;
                }
            }

            actionControllerToSearch = default;
            return false;
        }

        /// <summary>
        /// Replaces the reference only: the previous config is not disposed here, and Dispose later
        /// disposes whichever config is current.
        /// </summary>
        public void ChangeConfig(GameControllerConfig config)
        {
            _config = config;
            ApplyConfig();
        }

        /// <summary>
        /// Needs the _config set by Initialize. The config is reapplied to every module and to the
        /// actor module even when the flag already had the requested value.
        /// </summary>
        public void SetConfigFlag<T>(bool value) where T : IGameControllerConfigFlag, new()
        {
            _config.SetConfigFlag<T>(value);
            ApplyConfig();
        }

        /// <summary>
        /// Returns true with no work when the mode is already active. Returns false for a mode with
        /// no matching module, leaving the current module enabled. Otherwise it disables every
        /// module before enabling the new one, so only the new module is enabled afterwards, and
        /// only then applies the mode to that module.
        /// </summary>
        public bool TrySetGameControllerMode(IControllerMode controllerMode)
        {
            if (_activeControllerMode == controllerMode)
            {
                return true;
            }

            if (!TryGetControllerModuleFromMode(controllerMode, out IControllerModule newControllerModule))
            {
                return false;
            }

            TryDisableAllModules();

            newControllerModule.TryEnableModule(true);

            _activeControllerMode = controllerMode;
            _activeControllerMode.TryApplyControllerMode(newControllerModule);
            return true;
        }

        /// <summary>
        /// Checks if the provide type of config flag is present in the config.
        /// To use from the outside of a Game Ctonroller Module when we only care about the presence of the config flag.
        /// Else, use the accessors specific to the module using this flag.
        /// </summary>
        public bool IsUsingConfigFlag<T>() where T : IGameControllerConfigFlag
        {
            return _config.HasConfigFlag<T>();
        }

        /// <summary>
        /// Forwards the device to every module, whether enabled or not.
        /// </summary>
        public void SetInputDevice(InputDevice inputDevice, bool changeDeviceId = false)
        {
            foreach (IControllerModule gameControllerModule in _gameControllerModules)
            {
                gameControllerModule.ChangeDevice(inputDevice, changeDeviceId);
            }
        }


        /// <summary>
        /// Needs the _actor set by Initialize. Resets the actor's input controller, when present,
        /// before the modules.
        /// </summary>
        public void ResetController()
        {
            if (_actor.TryGetFirstModule(out IControllableActorModule controllableModule)
                && controllableModule.InputController != null)
            {
                controllableModule.InputController.Reset();
            }

            for (int i = 0; i < _gameControllerModules.Count; i++)
            {
                _gameControllerModules[i].Reset();
            }
        }

        /// <summary>
        /// Modules update before the action controllers, so the action controllers read the actor
        /// module's input controller after the modules have run this frame.
        /// </summary>
        public void Update()
        {
            if (_isEnabled)
            {
                foreach (IControllerModule gameControllerModule in _gameControllerModules)
                {
                    gameControllerModule.Update();
                }

                foreach (IActionController actionController in _actionControllers)
                {
                    actionController.Update(_controllableActorModule.InputController);
                }
            }
        }

        void OnActionTriggered(InputAction.CallbackContext context)
        {
            InputDevice usedDevice = context.control.device;
            if (usedDevice is Mouse)  // The mouse can be considered as a device, and as it doesn't turn the axis on, we shouldn't take it into account.
            {
                return;
            }

            // Returns null for a device paired to no PlayerInput. The Equals check limits
            // switching to this player's devices, so input from another player's device never
            // changes this controller's mode.
            PlayerInput newPlayerInput = PlayerInput.FindFirstPairedToDevice(usedDevice);
            if (newPlayerInput !=null && newPlayerInput.Equals(_playerInput))
            {
                SetGameControllerMode(usedDevice);
            }
        }

        /// <summary>
        /// Does nothing while disabled, which also covers actions that arrive before Enable or
        /// after Disable.
        /// </summary>
        void SetGameControllerMode(InputDevice inputDeviceUsed)
        {
            if (_isEnabled)
            {
                IControllerMode prefferedControllerMode = _actorControllerSettings.GetPrefferedControlModeForDevice(inputDeviceUsed);

                TrySetGameControllerMode(prefferedControllerMode);
            }
        }

        /// <summary>
        /// Called by Initialize, ChangeConfig and SetConfigFlag. Modules are configured first, then
        /// the actor's controllable module, which is looked up again here instead of using the
        /// cached field.
        /// </summary>
        void ApplyConfig()
        {
            for (int i = 0; i < _gameControllerModules.Count; i++) // Use a for in order to add elements while iterating.
            {
                _gameControllerModules[i].ApplyConfig(_config);
            }

            // Applying Config to Actor Module
            if(_actor.TryGetFirstModule(out IControllableActorModule controllableModule))
            {
                controllableModule.ApplyConfig(_config);
            }
        }

        /// <summary>
        /// Each non-null settings entry creates a module parented to this controller. The module is
        /// initialized with the shared action controller set, reset and appended, so list order
        /// follows the settings array. Null settings and null modules are skipped.
        /// </summary>
        void CreateGameControllerModules(PlayerInput playerInput)
        {
            ModulesInitializationParameters initializationParameters = new ModulesInitializationParameters(playerInput);

            int controllerModulesCount = _actorControllerSettings.GetGameControllerModulesCount();
            for (int i = 0; i < controllerModulesCount; ++i)
            {
                IControllerModuleSettings controllerModuleSettings = _actorControllerSettings.GetGameControllerModuleSettings(i);
                if (controllerModuleSettings != null)
                {
                    IControllerModule gameControllerModule = controllerModuleSettings.CreateModule(this);
                    if (gameControllerModule != null)
                    {
                        gameControllerModule.Initialize(initializationParameters, ref _actionControllers);
                        gameControllerModule.Reset();
                        _gameControllerModules.Add(gameControllerModule);
                    }
                }
            }
        }

        /// <summary>
        /// The &amp;= still calls every module, so all are disabled even after one fails. With the
        /// base TryEnableModule, a module that was already disabled returns false. Example: with
        /// three modules of which only one is enabled, the result is false.
        /// </summary>
        bool TryDisableAllModules()
        {
            bool bCouldDisconnectFromAllInputs = true;
            for (int index = 0; index < _gameControllerModules.Count; index++)
            {
                bCouldDisconnectFromAllInputs &= _gameControllerModules[index].TryEnableModule(false);
            }
            return bCouldDisconnectFromAllInputs;
        }

        /// <summary>
        /// Returns the first module, in list order, whose type is the given type or a base of it
        /// (IsAssignableFrom), or a subclass of it (IsSubclassOf); returns null when the list is
        /// null.
        /// </summary>
        IControllerModule GetGameControllerModule(Type controllerModuleType)
        {
            if (_gameControllerModules == null)
            {
                return null;
            }

            for (int index = 0; index < _gameControllerModules.Count; index++)
            {
                Type gameControllerModuleType = _gameControllerModules[index].GetType();
                if (gameControllerModuleType.IsAssignableFrom(controllerModuleType) || gameControllerModuleType.IsSubclassOf(controllerModuleType))
                {
                    return _gameControllerModules[index];
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a mode to a module in two steps: first the settings that support the mode, then the
        /// existing module whose runtime type equals that of a module newly created from those
        /// settings. CreateModule runs once per compared module. Logs an error and returns false
        /// when no settings match; returns false without a log when no built module has that type.
        /// </summary>
        bool TryGetControllerModuleFromMode(IControllerMode controllerMode, out IControllerModule controllerModule)
        {
            if (!_actorControllerSettings.TryGetControllerModuleSettingsForMode(controllerMode, out IControllerModuleSettings controllerModuleSettings))
            {
                IDrasarioLogger.LogError<GameTags.GameController>($"{GetType()}", "Unable to find matching controller module settings for given ControlerMode.");
                controllerModule = null;
                return false;
            }

            // Now we can search for the GameControllerModule associated with the Settings 
            foreach (IControllerModule gameControllerModule in _gameControllerModules)
            {
                if(gameControllerModule.GetType() == controllerModuleSettings.CreateModule(this).GetType())
                {
                    controllerModule = gameControllerModule;
                    return true;
                }
            }

            controllerModule = null;
            return false;
        }

    }
}
