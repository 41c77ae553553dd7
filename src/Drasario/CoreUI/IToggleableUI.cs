namespace Drasario.CoreUI
{
    /// <summary>
    /// A piece of UI that can be shown and hidden, and tells whether it is shown.
    /// </summary>
    public interface IToggleableUI
    {
        bool IsShown { get; }

        void Show();

        void Hide();
    }
}
