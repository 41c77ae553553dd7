/*
 * A custom Input System interaction that keeps an action performed while its control is held, so
 * performed callbacks repeat during a drag. The static constructor registers it with InputSystem,
 * and the empty RuntimeInitializeOnLoadMethod makes that constructor run at startup. Process moves
 * from Waiting to Started when the control is actuated. It then moves to Performed and stays
 * there. It cancels once the control is neither actuated nor pressed.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    public class MouseDragInteraction : IInputInteraction
    {
        //-------------------------------------------------------------------------------------
        static MouseDragInteraction()
        {
            // Registration must happen before any action that references this interaction by name
            // is resolved.
            InputSystem.RegisterInteraction<MouseDragInteraction>();
        }

        //-------------------------------------------------------------------------------------
        [RuntimeInitializeOnLoadMethod]
        private static void Init()
        {
            //nothing to do
        }

        //-------------------------------------------------------------------------------------
        public void Process(ref InputInteractionContext context)
        {
            // An expired timer performs the action. With the infinite timeout set below, an expiry
            // is not expected during a drag.
            if (context.timerHasExpired)
            {
                context.Performed();
                return;
            }

            switch (context.phase)
            {
                case InputActionPhase.Waiting:
                    if (context.ControlIsActuated())
                    {
                        context.Started();
                        // An infinite timeout keeps the started phase from ending on a timer.
                        context.SetTimeout(Mathf.Infinity);
                    }
                    break;
                case InputActionPhase.Started:
                    // Moving straight from started to performed means the first Process call after
                    // actuation already reports a drag.
                    context.PerformedAndStayPerformed();
                    break;
                case InputActionPhase.Performed:
                    if (context.ControlIsActuated())
                    {
                        context.PerformedAndStayPerformed();
                    }
                    else if (!((ButtonControl)context.action.controls[0]).isPressed)
                    {
                        // Reached only when the control is not actuated. Cancelling also needs the
                        // action's first control, cast to ButtonControl, to be released.
                        context.Canceled();
                    }
                    break;
                case InputActionPhase.Disabled:
                case InputActionPhase.Canceled:
                    //nothing to do
                    break;
                default:
                    // Any phase outside the handled enum values throws.
                    throw new ArgumentOutOfRangeException(nameof(context.phase), context.phase, null);
            }
        }

        //-------------------------------------------------------------------------------------
        public void Reset()
        {
            //nothing to do
        }
    }
}
