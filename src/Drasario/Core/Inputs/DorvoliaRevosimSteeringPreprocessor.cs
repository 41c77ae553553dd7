/*
 * An Input System processor, registered on load, that shifts a nonzero steering value one unit
 * toward the opposite end. For example, 0.25 becomes -0.75 and -0.25 becomes 0.75.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Core.Inputs
{
    public class DorvoliaRevosimSteeringPreprocessor : InputProcessor<float>
    {
        [RuntimeInitializeOnLoadMethod]
        static void Initialize() { InputSystem.RegisterProcessor<DorvoliaRevosimSteeringPreprocessor>(); }

        bool _wasOnRight;

        public override float Process(float value, UnityEngine.InputSystem.InputControl control)
        {
            if (value != 0)
            {
                _wasOnRight = value < 0;
            
                if (value > 0)
                    return value - 1;
                return value + 1;
            }
            
            // Exactly zero gives +1 if the last nonzero input was negative, otherwise -1. Before
            // any nonzero input the result is -1.
            if (_wasOnRight)
                return 1;
            return -1;
        }
    }
}
