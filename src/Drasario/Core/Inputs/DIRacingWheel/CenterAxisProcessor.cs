namespace Drasario.Core.Inputs.DIRacingWheel
{
    using UnityEngine;
    using UnityEngine.InputSystem;

#if UNITY_EDITOR
    using UnityEditor;
#endif

    public class CenterAxisProcessor : InputProcessor<float>
    {
        [RuntimeInitializeOnLoadMethod]
        static void Initialize()
        {
            InputSystem.RegisterProcessor<CenterAxisProcessor>();
        }

        public override float Process(float value, InputControl control)
        {
            return value * 2.0f - 1.0f;
        }
    }
}
