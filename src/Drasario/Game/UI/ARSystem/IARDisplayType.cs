/*
 * AR display enums for fade state, and for overlay or world display mode.
 */
namespace Drasario.Game.UI.ARSystem
{
    public enum ARFadeState
    {
        Displayed,
        FadingIn,
        FadingOut,
        Hidden
    }

    public enum ARDisplayMode
    {
        Overlay,
        World
    }
}
