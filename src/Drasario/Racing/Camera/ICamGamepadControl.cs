/*
 * Gamepad camera input: move, stop and zoom handlers, a sensitivity vector, and the current
 * movement read back.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public interface ICamGamepadControl
    {
        Vector2 GamepadSensitivity { get; }

        void HandleMove(Vector2 moveVector);
        void HandleMoveStop();
        void HandleZoom(float delta);

        Vector2 GetCurrentGamepadMovement();
    }
}
