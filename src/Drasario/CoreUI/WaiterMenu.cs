/*
 * Declares the abstract waiter menu, which reports and accepts a display mode, and a simple
 * display mode that places the waiter at the center or a corner, or keeps it invisible. Shared
 * preset instances cover each placement.
 */
using Drasario.Core.UI;

namespace Drasario.CoreUI
{
    public abstract class IWaiterMenu : IContextualizedMenu<WaiterMenuContext>
    {
        /// <summary>
        /// Implementations expose the mode currently applied and take new mode requests from
        /// outside.
        /// </summary>
        public abstract IWaiterDisplayMode CurrentDisplayMode { get; }
        public abstract void RequestDisplayMode(IWaiterDisplayMode displayMode);
    }

    public class SimpleWaiterDisplayMode : IWaiterDisplayMode
    {
        public enum DisplayMode
        {
            Invisible,
            Center,
            BottomLeft,
            BottomRight,
            TopLeft,
            TopRight
        }

        /// <summary>
        /// Ready-made instances, one per enum value, so callers can pass a mode without allocating.
        /// </summary>
        public static readonly SimpleWaiterDisplayMode Invisible = new SimpleWaiterDisplayMode(DisplayMode.Invisible);
        public static readonly SimpleWaiterDisplayMode Center = new SimpleWaiterDisplayMode(DisplayMode.Center);
        public static readonly SimpleWaiterDisplayMode BottomLeft = new SimpleWaiterDisplayMode(DisplayMode.BottomLeft);
        public static readonly SimpleWaiterDisplayMode BottomRight = new SimpleWaiterDisplayMode(DisplayMode.BottomRight);
        public static readonly SimpleWaiterDisplayMode TopLeft = new SimpleWaiterDisplayMode(DisplayMode.TopLeft);
        public static readonly SimpleWaiterDisplayMode TopRight = new SimpleWaiterDisplayMode(DisplayMode.TopRight);

        private DisplayMode _currentDisplayMode;
        public DisplayMode CurrentDisplayMode => _currentDisplayMode;

        /// <summary>
        /// A default-constructed mode is invisible.
        /// </summary>
        public SimpleWaiterDisplayMode()
        {
            _currentDisplayMode = DisplayMode.Invisible;
        }

        public SimpleWaiterDisplayMode(DisplayMode displayMode)
        {
            _currentDisplayMode = displayMode;
        }
    }
}
