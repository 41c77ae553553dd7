/*
 * Collapses a prioritized list of input actions into one reading. The value methods return the
 * first non-zero reading in list order. The boolean methods return true as soon as any action
 * matches an Input System state query. The camera and engine handlers in this namespace build
 * their action lists once in their constructors and pass them here on each update.
 */
namespace Drasario.Racing.Controller
{

    using System.Collections.Generic;

    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Prioritized values for control handlers.
    /// </summary>
    public static class ControlHandlerHelper
    {

        /// <summary>
        /// Retrieve the float value, in priority order.
        /// </summary>
        /// <param name="actions">The actions to retrieve values from</param>
        /// <returns>Prioritized result</returns>
        public static float RetrieveFloatValue(List<InputAction> actions)
        {
            // List order is the priority. With readings 0, 0.7 and 0.3 the result is 0.7. A first
            // reading of -0.2 also wins over later positive ones, because only exactly zero is
            // skipped.
            foreach (InputAction action in actions)
            {
                float value = action.ReadValue<float>();
                if (value != 0.0f)
                {
                    return value;
                }
            }

            // An empty list, or one where every action reads zero, yields zero, the same as no
            // input.
            return 0.0f;
        }


        /// <summary>
        /// Retrieve the Vector2 value, in priority order.
        /// </summary>
        /// <param name="actions">The actions to retrieve values from</param>
        /// <returns>Prioritized result</returns>
        public static Vector2 RetrieveVector2Value(List<InputAction> actions)
        {
            foreach (InputAction action in actions)
            {
                Vector2 value = action.ReadValue<Vector2>();
                // Unity's Vector2 inequality is used here, so a vector that is practically zero
                // counts as zero and falls through to the next action.
                if (value != Vector2.zero)
                {
                    return value;
                }
            }

            return Vector2.zero;
        }

        /// <summary>
        /// This is any-of rather than first-wins: it returns true if at least one action is in
        /// progress, and false for an empty list.
        /// </summary>
        public static bool RetrieveInProgress(List<InputAction> actions)
        {
            foreach (InputAction action in actions)
            {
                if (action.inProgress)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool RetrieveTriggered(List<InputAction> actions)
        {
            foreach (InputAction action in actions)
            {
                if (action.triggered)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool RetrieveWasPerformedThisFrame(List<InputAction> actions)
        {
            foreach (InputAction action in actions)
            {
                if (action.WasPerformedThisFrame())
                {
                    return true;
                }
            }

            return false;
        }
    }
}
