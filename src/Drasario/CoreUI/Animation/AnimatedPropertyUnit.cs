namespace Drasario.CoreUI.Animation
{
    /// <summary>
    /// Unit of a property's x/y delta: raw pixels, or a fraction of this object's size, of its
    /// parent's size, or of the reference object.
    /// </summary>
    public enum AnimatedPropertyUnit
    {
        Pixel,
        ObjectSize,
        ParentObjectSize,
        ReferenceObject,
    }
}
