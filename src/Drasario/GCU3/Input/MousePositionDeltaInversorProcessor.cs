/*
 * Input System processor that mirrors a screen position across the screen width and/or height. It
 * returns the value unchanged unless _useInPC is set.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Input
{
    public sealed class MousePositionDeltaInversorProcessor : InputProcessor<Vector2>
    {
        // --- Public configs
        public bool _useInPC;
        public bool _useInXBOX;
        public bool _useInPLAYSTATION;
        public bool _useInSWITCH = true;
        public bool _useInSWITCH2 = true;
        public bool _invertXAxis = false;
        public bool _invertYAxis = true;
        public override Vector2 Process(Vector2 value, InputControl control)
        {
            if (!_useInPC)
                return value;
            
            Vector2 invertedPosition = value;
            if (_invertXAxis)
                invertedPosition.x = Screen.width - invertedPosition.x;
            if (_invertYAxis)
                invertedPosition.y = Screen.height - invertedPosition.y;

            return invertedPosition;
        }
    }
}
