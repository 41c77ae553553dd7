/*
 * Lets a cinematic be skipped through a bound input action: Start enables the action and
 * subscribes, OnDestroy unsubscribes and disables it, and each performed press plays the
 * ActionValid UI sound and raises Skipped.
 */
using System;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.CoreUI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI
{
    public sealed class SkippableCinematicMenu : IEdgeBarsMenu<SkippableCinematicMenuContext>, IToggleableUI
    {
        [Header("Skip")]
        [SerializeField]
        private InputActionReference _skipInputActionRef;
        
        private Action _skippedEvent;

        public event Action Skipped
        {
            // Removing before adding makes subscription idempotent: a handler added twice is still
            // called once per skip.
            add
            {
                _skippedEvent -= value;
                _skippedEvent += value;
            }

            remove => _skippedEvent -= value;
        }
        
        protected override void OnDestroy()
        {
            _skipInputActionRef.action.Disable();
            _skipInputActionRef.action.performed -= OnSkipActionPerformed;
            // Dropping all subscribers keeps none of them referenced by a destroyed menu.
            _skippedEvent                        = null;

            base.OnDestroy();
        }

        protected override void Start()
        {
            base.Start();
            
            _skipInputActionRef.action.Enable();
            _skipInputActionRef.action.performed += OnSkipActionPerformed;
        }
        
        private void OnSkipActionPerformed(InputAction.CallbackContext context)
        {
            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
            _skippedEvent?.Invoke();
        }
    }
    
    public sealed class SkippableCinematicMenuContext : Core.UI.MenuContext, IOutlinePreventerMenuContext, ICursorDisableContext
    {
        public SkippableCinematicMenuContext(SkippableCinematicMenu handler, Core.UI.MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseSubmit | ActionFlags.UseBack)
        {
            // IsUsingBack is turned off once the base constructor has run with UseSubmit and
            // UseBack.
            IsUsingBack = false;
        }
    }
}
