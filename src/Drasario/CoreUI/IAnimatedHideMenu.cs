namespace Drasario.CoreUI
{
    /// <summary>
    /// A menu that hides itself at the end of its own hide animation, started by StartHide.
    /// </summary>
    public interface IAnimatedHideMenu
    {
        void StartHide();
    }
}
