namespace Drasario.CoreUI
{
    /// <summary>
    /// Marks the project's own versions of the UI controls (button, toggle, slider, ...).
    /// </summary>
    public interface IDrasarioControl
    {
    }
}
