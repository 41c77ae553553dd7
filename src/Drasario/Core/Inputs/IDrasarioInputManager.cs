using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Drasario.Common;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    /// <summary>
    /// Used to trigger the input and update the inputs (without having to override its Update function).
    /// Convenient especially with the PlayerLoop function, because we want our input system to be set up as soon as possible, i.e. right on BootStrap(););
    /// Note that it still too late for Awake(), because Awake() is called after the first UpdateSubsystem()
    /// </summary>
    public abstract class IDrasarioInputManager : IGenericManager<IDrasarioInputManager>
    {
        //-------------------------------------------------------------------------------------
        [SerializeField] private bool _logDebugInfo = true;
        /// <summary>
        /// When true, inputs are updated only from the EarlyUpdate player-loop hook and Update does
        /// nothing; when false, the reverse. Each frame exactly one of the two paths runs.
        /// </summary>
        [SerializeField] private bool _branchToPlayerLoop = false;

        /// <summary>
        /// Set only after a successful Setup call, so setup is retried on every update until it
        /// succeeds.
        /// </summary>
        private bool _wasInputManagerSetup;

        //-------------------------------------------------------------------------------------
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The leaf system is matched by type and delegate, so it must be built the same way as
            // the one added in Awake to be removed.
            PlayerLoopHelpers.RemoveLeafSystemFromPlayerLoop(new PlayerLoopSystem
            {
                type = typeof(IDrasarioInputManager),
                updateDelegate = UpdateFromPlayerLoop
            });
        }

        //-------------------------------------------------------------------------------------
        protected override void OnDisable()
        {
            base.OnDisable();

            if (InputManager.HasInstance)
            {
                IInputManager.Instance.Reset();
            }
        }

        //-------------------------------------------------------------------------------------
        protected override void Awake()
        {
            base.Awake();

            // Setup is attempted here as well as lazily in the update paths because the
            // player-loop hook may run before or after this point.
            TrySetupInputManager();

            //PlayerLoop is called very early potentially before even our Awake (let's say at PreInit)
            PlayerLoopHelpers.AddLeafSystemToPlayerLoopUpdateList(new PlayerLoopSystem
            {
                type = typeof(IDrasarioInputManager),
                updateDelegate = UpdateFromPlayerLoop
            }, typeof(UnityEngine.PlayerLoop.EarlyUpdate));
        }

        //-------------------------------------------------------------------------------------
        protected virtual void Update()
        {
            if (_branchToPlayerLoop)
            {
                return;
            }

            if (!_wasInputManagerSetup && !TrySetupInputManager())
            {
                return;
            }

            // UpdateInputs is reached only once the input manager has been set up.
            IInputManager.Instance.UpdateInputs();
        }

        //-------------------------------------------------------------------------------------
        protected virtual void UpdateFromPlayerLoop()
        {
            if (!_branchToPlayerLoop)
            {
                return;
            }

            if (!_wasInputManagerSetup && !TrySetupInputManager())
            {
                return;
            }

            IInputManager.Instance.UpdateInputs();
        }

        //-------------------------------------------------------------------------------------
        private bool TrySetupInputManager()
        {
            // If no instance exists yet, it subscribes to ManagerLoaded and retries when a manager
            // is loaded; it then returns false.
            if (IInputManager.Instance == null)
            {
                //wait because maybe the instance doesn't exist yet
                IGenericManager<IInputManager>.ManagerLoaded += OnManagerAvailable;
            }
            else if (!IInputManager.Instance.IsSetup)
            {
                // If the instance is already set up by someone else, the last branch sets the
                // flag and true is returned.
                if (IInputManager.Instance.Setup())
                {
                    if (_logDebugInfo)
                    {
                        IDrasarioLogger.Log<CoreTags.Inputs>($"DrasarioInput (version {IInputManager.Version})");
                    }

                    _wasInputManagerSetup = true;
                    return true;
                }
                else
                {
                    IDrasarioLogger.LogError<CoreTags.Inputs>($"Could not setup the {nameof(IInputManager)}");
                }
            }
            else
            {
                _wasInputManagerSetup = true;
                return true;
            }

            return false;
        }

        //-------------------------------------------------------------------------------------
        private void OnManagerAvailable(IInputManager manager)
        {
            // It unsubscribes before retrying, so the handler runs at most once for each
            // subscription.
            IGenericManager<IInputManager>.ManagerLoaded -= OnManagerAvailable;
            TrySetupInputManager();
        }
    }
}
