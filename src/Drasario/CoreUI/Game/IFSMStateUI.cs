using Drasario.Common;
using Drasario.Core.UI;
using UnityEngine;

namespace Drasario.CoreUI.Game
{
    /// <summary>
    /// <para>A very basic implementation of a UI for the FSM State <see cref="IStateUI"/></para>
    /// <para>* It's not initialized yet in the BaseSceneEntryPoint</para>
    /// </summary>
    public abstract class IFsmStateUI : BaseUIHandler, IToggleableUI
    {
        [SerializeField] private GameObject _uiRoot;

        /// <summary>
        /// Shown state mirrors the root's own active flag, not whether it is visible in the
        /// hierarchy.
        /// </summary>
        public bool IsShown => _uiRoot.activeSelf;
        public GameObject UIRoot => _uiRoot;

        public virtual void Hide()
        {
            _uiRoot.SetActive(false);
        }

        public virtual void Show()
        {
            // InternalInit runs on every Show, before activation, so overrides must tolerate
            // repeated calls.
            InternalInit();
            _uiRoot.SetActive(true);
        }

        protected virtual void InternalInit()
        {
        }
    }
}
