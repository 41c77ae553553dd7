/*
 * Computes the pointer position each frame and pushes it, together with a hide-cursor flag, into
 * the virtual mouse input. The mouse counts as in use only when a mouse device is attached and the
 * input manager's main device is a keyboard or a mouse; otherwise the position falls back to the
 * screen centre. A preventer decides whether the cursor is hidden by collecting blockers. The boot
 * sequence blocks until boot finishes, this handler blocks between a game-mode change request and
 * the start of that mode, and the menu context manager blocks while a cursor-disabling or null
 * context is active. Initialize needs those scene singletons to exist, and Delete unhooks their
 * events.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Core.UI;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Boot;
using Drasario.CoreUI;
using System.Collections.Generic;

namespace Drasario.GCU3.Input
{
    public class DefaultMouseInputPositionHandler : IBaseMouseInputPositionHandler
    {
        public override Vector2 MousePosition => _mousePosition;
        public override bool IsUsingMouse => _isUsingMouse;
        Vector2 _mousePosition = Vector3.zero;
        bool _isUsingMouse = false;
        /// <summary>
        /// Set of current cursor blockers, where a count above zero means the cursor should be
        /// hidden. Each source adds and removes itself, or its singleton, as the key, so the
        /// sources toggle on their own.
        /// </summary>
        Preventer<object /*Not Used*/> _mouseUsePreventer = new Preventer<object>();

        public override void Delete()
        {
            base.Delete();
            // Each singleton is checked with HasInstance because it may already be gone at
            // teardown, whereas Initialize dereferences all of them directly.
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeChangeRequested -= OnGameModeChangeRequested;
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStart;
            }
            if (BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.HasInstance)
                BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.ContextChange -= OnContextChanged;
            if (BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.HasInstance)
                BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance.BootFinishedEvent -= OnBootFinished;
            // The preventer is released and set to null, so a second Delete skips this step.
            if (_mouseUsePreventer != null)
            {
                ((IPreventer<object>)_mouseUsePreventer).Delete();
                _mouseUsePreventer = null;
            }
        }
        public override void Initialize()
        {
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeChangeRequested += OnGameModeChangeRequested;
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += OnGameModeStart;
            BaseSceneSingleton<MenuContextManager, SingletonNotAutoCreatable>.Instance.ContextChange += OnContextChanged;
            // The boot sequence is added as a blocker before subscribing to its event, so the
            // cursor stays hidden from the first Update until OnBootFinished removes it.
            _mouseUsePreventer.Add(BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance);
            BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance.BootFinishedEvent += OnBootFinished;
        }
        public override void Update(GCU3VirtualMouseInput virtualMouseInput)
        {
            // Get if we're using Mouse at this frame
            _isUsingMouse = Mouse.current != null && Mouse.current.added;
            // Example: with a gamepad as the main device, this turns false even though a mouse is
            // plugged in, so the position snaps to the screen centre, which is (960, 540) on a
            // 1920x1080 screen.
            _isUsingMouse &= BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.HasInstance && (InputManager.Instance.MainDevice is Keyboard || InputManager.Instance.MainDevice is Mouse);
            _mousePosition = _isUsingMouse ? Mouse.current.position.value : new Vector2(Screen.width / 2f, Screen.height / 2f);

            MouseInputData data = new MouseInputData()
            {
                MousePosition = _mousePosition,
                IsUsingMouse = _isUsingMouse,
                HideMouse = ((IPreventer<object>)_mouseUsePreventer).Count() > 0
            };
            // Order matters here: a pause forces the cursor visible over any blocker, and the
            // waiter-context check below then forces it hidden even while paused.
            if (PauseManager.Instance.IsPaused)
                data.HideMouse = false;

            if (MenuContextManager.Instance.GetLastContext() is WaiterMenuContext)
                data.HideMouse = true;

            virtualMouseInput.UpdateData(data);
        }

        void OnGameModeStart(IGameMode mode) => _mouseUsePreventer.Remove(this);
        void OnGameModeChangeRequested(GameModeInfo info) => _mouseUsePreventer.Add(this);
        void OnContextChanged(MenuContext newMenuContext)
        {
            // A null context is handled like a cursor-disabling one, so leaving every menu hides
            // the cursor.
            if (newMenuContext is ICursorDisableContext || newMenuContext == null)
                _mouseUsePreventer.Add(MenuContextManager.Instance);
            else
                _mouseUsePreventer.Remove(MenuContextManager.Instance);
        }
        void OnBootFinished() => _mouseUsePreventer.Remove(BaseSceneSingleton<IBootSequence, SingletonNotAutoCreatable>.Instance);
    }
}
