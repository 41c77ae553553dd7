/*
 * Holds eight addressable prefab references set in the inspector and, in Start, wraps each one in
 * a menu player or a MenuLoader that other code reaches through read-only properties. The helpers
 * exist only between Start and OnDestroy, so every property returns null before Start has run and
 * after OnDestroy. OnDestroy calls Delete on each helper that is still set and clears its field,
 * then calls base.OnDestroy last. The three MenuLoader helpers are all built with
 * SimpleWaiterDisplayMode.Invisible, while the players receive only their prefab reference.
 */
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.GCU3.Game.Credits;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI
{
    public sealed class CommonMenusManager : IGenericManager<CommonMenusManager>
    {
        /// <summary>
        /// Assigned in the inspector; each reference is passed unchanged to one helper constructor
        /// in Start and is not read anywhere else here.
        /// </summary>
        [SerializeField] private AssetReferenceGameObject _notificationDialogueMenuPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _fullscreenDialogMenuPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _blackFadeMenuPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _assistanceWizardMenuPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _instructionsMenuPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _creditsMenuPlayerPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _cguMenuPrefabAsset;
        [SerializeField] private AssetReferenceGameObject _graphicsModeSelectionMenuPrefabAsset;

        /// <summary>
        /// Built in Start from the matching prefab reference, so these stay null if Start never
        /// ran.
        /// </summary>
        private NotificationDialogueMenuPlayer _notificationDialogueMenuPlayer;
        private FullscreenDialogueMenuPlayer _fullscreenDialogueMenuPlayer;
        private BlackFadeMenuPlayer _blackFadeMenuPlayer;
        private MenuLoader<AssistanceWizardMenu> _assistanceWizardMenuLoader;
        private InstructionsMenuPlayer _instructionsMenuPlayer;
        private CreditsMenuPlayer _creditsMenuPlayer;
        private MenuLoader<CGUMenu> _cguMenuLoader;
        private MenuLoader<GraphicsModeSelectionMenu> _graphicsModeSelectionMenuLoader;

        /// <summary>
        /// Plain getters over the helper fields, with no lazy creation: callers must wait until
        /// Start has run and must not keep the returned helper past OnDestroy.
        /// </summary>
        public NotificationDialogueMenuPlayer NotificationDialogueMenuPlayer => _notificationDialogueMenuPlayer;
        public FullscreenDialogueMenuPlayer FullscreenDialogueMenuPlayer => _fullscreenDialogueMenuPlayer;
        public BlackFadeMenuPlayer BlackFadeMenuPlayer => _blackFadeMenuPlayer;
        public MenuLoader<AssistanceWizardMenu> AssistanceWizardMenuLoader => _assistanceWizardMenuLoader;
        public InstructionsMenuPlayer InstructionsMenuPlayer => _instructionsMenuPlayer;
        public CreditsMenuPlayer CreditsMenuPlayer => _creditsMenuPlayer;
        public MenuLoader<CGUMenu> CguMenuLoader => _cguMenuLoader;
        public MenuLoader<GraphicsModeSelectionMenu> GraphicsModeSelectionMenuLoader => _graphicsModeSelectionMenuLoader;

        #region MonoBehaviour Methods

        /// <summary>
        /// Calls base.Start before building the helpers, so the base start-up work runs before any
        /// helper exists.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            _notificationDialogueMenuPlayer = new NotificationDialogueMenuPlayer(_notificationDialogueMenuPrefabAsset);
            _fullscreenDialogueMenuPlayer = new FullscreenDialogueMenuPlayer(_fullscreenDialogMenuPrefabAsset);
            _blackFadeMenuPlayer = new BlackFadeMenuPlayer(_blackFadeMenuPrefabAsset);
            // The loaders get SimpleWaiterDisplayMode.Invisible, which the players do not receive.
            _assistanceWizardMenuLoader = new MenuLoader<AssistanceWizardMenu>(_assistanceWizardMenuPrefabAsset, SimpleWaiterDisplayMode.Invisible);
            _instructionsMenuPlayer = new InstructionsMenuPlayer(_instructionsMenuPrefabAsset);
            _creditsMenuPlayer = new CreditsMenuPlayer(_creditsMenuPlayerPrefabAsset);
            _cguMenuLoader = new MenuLoader<CGUMenu>(_cguMenuPrefabAsset, SimpleWaiterDisplayMode.Invisible);
            _graphicsModeSelectionMenuLoader = new MenuLoader<GraphicsModeSelectionMenu>(_graphicsModeSelectionMenuPrefabAsset, SimpleWaiterDisplayMode.Invisible);
        }

        #endregion

        #region BaseSceneSingleton Methods

        /// <summary>
        /// The null checks cover the case where OnDestroy runs without Start having built the
        /// helpers, and a second call finds every field already cleared.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_notificationDialogueMenuPlayer != null)
            {
                _notificationDialogueMenuPlayer.Delete();
                _notificationDialogueMenuPlayer = null;
            }

            if (_fullscreenDialogueMenuPlayer != null)
            {
                _fullscreenDialogueMenuPlayer.Delete();
                _fullscreenDialogueMenuPlayer = null;
            }

            if (_blackFadeMenuPlayer != null)
            {
                _blackFadeMenuPlayer.Delete();
                _blackFadeMenuPlayer = null;
            }

            if (_assistanceWizardMenuLoader != null)
            {
                _assistanceWizardMenuLoader.Delete();
                _assistanceWizardMenuLoader = null;
            }

            if (_instructionsMenuPlayer != null)
            {
                _instructionsMenuPlayer.Delete();
                _instructionsMenuPlayer = null;
            }

            if (_creditsMenuPlayer != null)
            {
                _creditsMenuPlayer.Delete();
                _creditsMenuPlayer = null;
            }

            if (_cguMenuLoader != null)
            {
                _cguMenuLoader.Delete();
                _cguMenuLoader = null;
            }

            if (_graphicsModeSelectionMenuLoader != null)
            {
                _graphicsModeSelectionMenuLoader.Delete();
                _graphicsModeSelectionMenuLoader = null;
            }

            // The base teardown runs only after every helper has been deleted and released.
            base.OnDestroy();
        }

        #endregion
    }
}
