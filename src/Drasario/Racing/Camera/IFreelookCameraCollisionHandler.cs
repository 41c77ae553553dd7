/*
 * Base for components told when the camera line to the target enters and leaves them.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public abstract class IFreelookCameraCollisionHandler : MonoBehaviour
    {
        public abstract void OnCameraEntered();
        public abstract void OnCameraExited();
    }
}
