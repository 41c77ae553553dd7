namespace Drasario.GCU3.Camera
{
    /// <summary>
    /// Marks a menu that pauses the game: while one is focused the camera disabler shows the last
    /// rendered images instead of rendering the cameras live.
    /// </summary>
    public interface IPausableMenu
    {
    }
}
