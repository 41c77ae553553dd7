using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Inherits from <see cref="IGenericManager{T}"/>.
    /// Class <see cref="WaiterManager"/> manages the waiter menu.
    /// THis Manager ensures only one Menu is instantiate at a certain time.
    /// It also
    /// * Shows Waiter menu when <see cref="RequestWaiter"/> is called
    /// * Listen <see cref="GameModeManager.GameModeLoadingStarted"/> to reset waiter preventers in between two GameModes.
    /// </summary>
    public class WaiterManager : IGenericManager<WaiterManager>
    {
        [SerializeField]
        private bool _cleanPreventersAtEachLoadingStart = true;
        /// <summary>
        /// Holds one entry per requester; the menu is hidden only when the last entry is removed.
        /// </summary>
        private Preventer<object> _waiterPreventer = new Preventer<object>();

        [SerializeField]
        private IWaiterMenu _waiterMenu;

        /// <summary>
        /// Callback used to listen Scene loading.
        /// </summary>
        /// <param name="gameModeInfo"></param>
        private void OnNextGameModeLoadingStarted(GameModeInfo gameModeInfo)
        {
            if (_waiterPreventer != null)
            {
                // Drops every requester at once, so waits left over from the previous game mode
                // cannot keep the waiter shown.
                _waiterPreventer.Delete();

                // Unlike FreeWaiter, this does not check the menu for null.
                if (_waiterMenu.Enabled)
                {
                    _waiterMenu.Hide();
                }
            }
        }

        /// <summary>
        /// Request to show THE waiter, and assigns a waiter preventer to parameter obj.
        /// </summary>
        /// <param name="obj">Object the waiter is requested for.</param>
        public void RequestWaiter(object obj, IWaiterDisplayMode displayMode)
        {
            // The requester is recorded before the menu is shown, so a FreeWaiter from inside Show
            // still finds it.
            _waiterPreventer.Add(obj);
            // The mode is applied before Show so the right panel is already active when the menu
            // appears.
            RequestDisplayMode(displayMode);
            if (!_waiterMenu.Enabled)
            {
                _waiterMenu.Show();
            }
        }

        /// <summary>
        /// Free the waier for given obj.</param>
        /// </summary>
        /// <param name="obj">Object the waiter should be freed for.</param>
        public void FreeWaiter(object obj)
        {
            if (_waiterPreventer == null ||
                _waiterMenu == null)
            {
                return;
            }

            // Hide runs only when this call removes the last requester; freeing an object when the
            // set is already empty does nothing.
            bool wasEmpty = _waiterPreventer.IsEmpty();
            _waiterPreventer.Remove(obj);

            if (!wasEmpty && _waiterPreventer.IsEmpty())
            {
                _waiterMenu.Hide();
            }
        }

        /// <summary>
        /// Returns true is obj preventer is present.
        /// </summary>
        /// <param name="obj">Object the waiter to check.</param>
        /// <returns></returns>
        public bool HasWaiter(object obj)
        {
            return _waiterPreventer != null && _waiterPreventer.Contains(obj);
        }


        /// <inheritdoc cref="Unity.DrasarioMonoBehaviour.Start" />
        protected override void Start()
        {
            base.Start();

            // The subscription is made only if the flag is set and a GameModeManager exists at
            // Start; a manager created later is never listened to.
            if (_cleanPreventersAtEachLoadingStart &&
                GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeLoadingStarted += OnNextGameModeLoadingStarted;
            }
        }

        /// <inheritdoc cref="Unity.DrasarioMonoBehaviour.OnDestroy" />
        protected override void OnDestroy()
        {
            // HasInstance is used here so that teardown does not create or look up a manager that
            // is already gone.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeLoadingStarted -= OnNextGameModeLoadingStarted;
            }

            if (_waiterPreventer != null)
            {
                _waiterPreventer.Delete();
                // After destruction the null preventer makes FreeWaiter and HasWaiter return
                // early, but RequestWaiter would still use it.
                _waiterPreventer = null;
            }

            base.OnDestroy();
        }

        // Request Manager to display by passing Game infos
        private void RequestDisplayMode(IWaiterDisplayMode newDisplayMode)
        {
            _waiterMenu.RequestDisplayMode(newDisplayMode);
        }
    }
}
