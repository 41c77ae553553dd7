// Stand-in for Unity's Input System package (UnityEngine.InputSystem.TouchPhase): not the package; the phases of a touch.
namespace UnityEngine.InputSystem
{
    public enum TouchPhase
    {
        None,
        Began,
        Moved,
        Ended,
        Canceled,
        Stationary,
    }
}
