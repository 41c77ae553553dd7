namespace Drasario.CoreUI.Animation
{
    /// <summary>
    /// What an <see cref="AnimatedProperty"/> animates on the generator's object.
    /// </summary>
    public enum AnimatedPropertyType
    {
        Position2D,
        PositionZ,
        Size,
        Rotation,
        Scale,
        Color,
        CanvasGroupFade,
    }
}
