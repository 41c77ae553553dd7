/*
 * Input System processor that zeroes a 2D input when it points inside a cone around one chosen
 * direction, and passes every other value through unchanged. Its public fields are the processor's
 * parameters. It is registered under a fixed name before the first scene loads so that bindings
 * can refer to it by that name.
 */
using UnityEngine.InputSystem;
using UnityEngine;

namespace Drasario.Core.Inputs
{
    public sealed class AngleDeadZoneProcessor : InputProcessor<Vector2>
    {
        public enum Direction
        {
            Up,
            Down,
            Left,
            Right
        }

        public Direction _direction;

        [Tooltip("The angle in degree [0-360°] which determine the deadzone. The input will not be read if the angle is below this.")]
        public float _deadZoneAngleInDegree;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            InputSystem.RegisterProcessor<AngleDeadZoneProcessor>("Drasario/AngleDeadZone");
        }

        public override Vector2 Process(Vector2 inputValue, InputControl control)
        {
            Vector2 directionAngle;

            switch (_direction)
            {
                case Direction.Up:
                    directionAngle = Vector2.up;
                    break;
                case Direction.Down:
                    directionAngle = Vector2.down;
                    break;
                case Direction.Left:
                    directionAngle = Vector2.left;
                    break;
                case Direction.Right:
                    directionAngle = Vector2.right;
                    break;
                default:
                    // Only reachable when the field holds a value other than the four named
                    // members.
                    throw new System.ArgumentOutOfRangeException(nameof(_direction));
            }
            // Vector2.Angle returns 0 to 180 degrees and the cone is split evenly around the
            // direction, so the setting is the full cone width. Example: with Up and 60, an input
            // of (0.3, 1), about 17 degrees off, returns zero, while (1, 1) at 45 degrees passes
            // through.
            if (Vector2.Angle(directionAngle, inputValue) < _deadZoneAngleInDegree * 0.5f)
            {
                return Vector2.zero;
            }
            else
                return inputValue;
        }
    }
}
