/*
 * Input System binding composite that yields a 2D drag vector from two axis parts while a button
 * part is held, and a zero vector otherwise. The static constructor registers the composite. Unity
 * calls the empty Init hook at load, and calling it runs that constructor at startup without the
 * type being touched elsewhere.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using JetBrains.Annotations;

namespace Drasario.Core.Inputs
{
    public class MouseDragComposite : InputBindingComposite<Vector2>
    {
        [InputControl(layout = "Button")]
        [UsedImplicitly]
        public int Button;

        [InputControl(layout = "Axis")]
        [UsedImplicitly]
        public int Axis1;

        [InputControl(layout = "Axis")]
        [UsedImplicitly]
        public int Axis2;

        static MouseDragComposite()
        {
            InputSystem.RegisterBindingComposite<MouseDragComposite>();
        }

        [RuntimeInitializeOnLoadMethod]
        private static void Init() { }

        public override Vector2 ReadValue(ref InputBindingCompositeContext context)
        {
            var button = context.ReadValueAsButton(Button);
            var axis1 = context.ReadValue<float>(Axis1);
            var axis2 = context.ReadValue<float>(Axis2);
            // Axis1 drives x and Axis2 drives y. For example, a held button with 3 and -4 yields
            // (3, -4), whose magnitude of 5 is what EvaluateMagnitude reports.
            var drag = Vector2.right * axis1 + Vector2.up * axis2;
            return (button && drag.magnitude > 0f) ? drag : Vector2.zero;
        }

        public override float EvaluateMagnitude(ref InputBindingCompositeContext context)
        {
            return ReadValue(ref context).magnitude;
        }
    }
}
