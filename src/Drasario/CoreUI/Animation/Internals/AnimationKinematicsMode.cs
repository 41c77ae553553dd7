namespace Drasario.CoreUI.Animation.Internals
{
    /// <summary>
    /// Direction of a generated animation: from the object's current value to the target (To), or
    /// from the target back to the current value (From).
    /// </summary>
    public enum AnimationKinematicsMode
    {
        To,
        From,
    }
}
