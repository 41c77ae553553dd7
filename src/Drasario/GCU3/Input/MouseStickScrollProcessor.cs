/*
 * Input System processor that scales a stick or scroll vector by _scaleFactor and, optionally, by
 * the frame's delta time. It passes the value through unchanged unless _useInPC is set.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Input
{
    public sealed class MouseStickScrollProcessor : InputProcessor<Vector2>
    {
        // --- Public configs
        [Header("Platform specifications")]
        public bool _useInPC;
        public bool _useInXBOX;
        public bool _useInPLAYSTATION;
        public bool _useInSWITCH = true;
        public bool _useInSWITCH2 = true;
        public float _scaleFactor = 0.08f;
        public bool _scaleWithDeltaTime = true;

        public override Vector2 Process(Vector2 value, InputControl control)
        {
            if (!_useInPC)
                return value;
            if (!_scaleWithDeltaTime)
                return value * _scaleFactor;
            // Example: (1, 0) with a factor of 0.08 in a 60 fps frame of about 0.0167 s gives
            // roughly (0.0013, 0).
            return value * _scaleFactor * Time.deltaTime;
        }
    }
}
