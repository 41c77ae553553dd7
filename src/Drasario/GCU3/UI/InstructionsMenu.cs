/*
 * Shows one instruction page: title key, body text, a background image and an optional extra panel
 * loaded from an addressable prefab. Initialize fills the page and can start a short protection
 * timer; Update counts it down, and while it runs, Next, Skip and Previous requests are ignored
 * and the help bar is empty. Requests that pass raise InstructionFinished or PreviousRequested for
 * the owner to react to. The first page offers no previous action and shows its own help bar set.
 */
#nullable enable

using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Catalogs;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Assertions;
using Drasario.Core.AddressablesHelpers;
using Drasario.CoreUI;
using Drasario.Core.UI;
using Drasario.Common;

namespace Drasario.GCU3.UI
{
    public sealed class InstructionsMenu : IRefreshableEdgeBarsMenu<InstructionsMenuContext>, IToggleableUI
    {
        [SerializeField]
        private TextMeshProUGUI _bodyText = null!;

        /// <summary>
        /// Image that will dynamically load the sprite from the runtime infos
        /// </summary>
        [SerializeField]
        private DynamicAddressableImage _dynamicBackgroundImage = null!;
        /// <summary>
        /// Default background reference
        /// </summary>
        [SerializeField]
        private AddressableReference _defaultBackgroundImageReference = AddressableReference.Default;

        [SerializeField]
        private RectTransform _additionalPrefabParent = null!;
        [SerializeField]
        private UnityEvent _onForceShowAnimation = new();

        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _nextHelpBarElements = new();
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _nextPreviousHelpBarElements = new();

        [SerializeField]
        private float _noInteractionDuration = 1.5f;

        private AddressableLoader<GameObject>? _additionalPanelLoader = null;
        private GameObject? _additionalPanelInstance = null;

        private string _titleLocalizedKey = string.Empty;
        public override string TitleLocalizedTextKey => _titleLocalizedKey;

        /// <summary>
        /// Decides which of RequestSkip or RequestNext raises InstructionFinished; the other
        /// request does nothing.
        /// </summary>
        private bool _useSkipInsteadOfNext = false;
        private float _noInteractionTimer = 0f;
        private bool _isFirst = false;

        private Action? _instructionFinishedEvent;
        private Action? _previousRequestedEvent;

        public event Action? InstructionFinished
        {
            // Removing before adding keeps a handler from being registered twice;
            // PreviousRequested does the same.
            add
            {
                _instructionFinishedEvent -= value;
                _instructionFinishedEvent += value;
            }
            remove => _instructionFinishedEvent -= value;
        }
        public event Action? PreviousRequested
        {
            add
            {
                _previousRequestedEvent -= value;
                _previousRequestedEvent += value;
            }
            remove => _previousRequestedEvent -= value;
        }

        private void OnAdditionalPrefabLoadCompleted(GameObject prefabAsset)
        {
            // Unsubscribing first makes this handler run once per load.
            if (_additionalPanelLoader != null)
                _additionalPanelLoader.AssetLoaded -= OnAdditionalPrefabLoadCompleted;

            if (prefabAsset == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Incorrect additional prefab");
                return;
            }

            // The instantiated prefab must carry a RectTransform; otherwise it is destroyed at
            // once and an error is logged.
            _additionalPanelInstance = Instantiate(prefabAsset);
            RectTransform? rectTransform = _additionalPanelInstance.GetComponent<RectTransform>();
            if (rectTransform == null)
            {
                DestroyImmediate(_additionalPanelInstance);
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Additional Prefab {prefabAsset.name} is not a RectTransform.");
                return;
            }

            // Passing false keeps the prefab's local layout values instead of its world position.
            rectTransform.SetParent(_additionalPrefabParent, false);
        }

        public void Initialize(in InstructionsRuntimeInfos instructionsRuntimeInfos, in bool isFirst, in bool useNoInteractionProtection)
        {
            _isFirst = isFirst;
            // With protection the timer starts at the full duration, for example 1.5 seconds;
            // without it the timer is zero and input is accepted at once.
            if (useNoInteractionProtection)
            {
                _noInteractionTimer = _noInteractionDuration;
            }
            else
            {
                _noInteractionTimer = 0f;
            }

            _titleLocalizedKey = instructionsRuntimeInfos.TitleTextIdentifier;
            _bodyText.text = instructionsRuntimeInfos.BodyText;

            // The panel from a previous page is destroyed before the new page is set up.
            if (_additionalPanelInstance != null)
            {
                DestroyImmediate(_additionalPanelInstance);
                _additionalPanelInstance = null;
            }

            AddressableReference backgroundImageReference = instructionsRuntimeInfos.GetBackgroundImageReference();
            // A page without its own background falls back to the menu's default one.
            if (backgroundImageReference.IsDefault())
            {
                backgroundImageReference = _defaultBackgroundImageReference;
            }

            // A reference with no asset GUID hides the image instead of loading a sprite.
            if (string.IsNullOrEmpty(backgroundImageReference.AssetGUID))
            {
                _dynamicBackgroundImage.gameObject.SetActive(false);
            }
            else
            {
                _dynamicBackgroundImage.gameObject.SetActive(true);
                _dynamicBackgroundImage?.LoadSprite(backgroundImageReference.AssetGUID);
            }

            AddressableReference additionalPanelReference = instructionsRuntimeInfos.AdditionalPanelReference;
            // The panel appears later, once the loader reports the prefab through
            // OnAdditionalPrefabLoadCompleted.
            if (!additionalPanelReference.IsDefault())
            {
                _additionalPanelLoader = new(additionalPanelReference.AssetGUID);
                _additionalPanelLoader.AssetLoaded += OnAdditionalPrefabLoadCompleted;
                _additionalPanelLoader.TryLoadAsset();
            }

            // Both bars are refreshed so the new title and help bar state show.
            RequestHelpBarRefresh();
            RequestTopBarRefresh();
        }

        public void RequestSkip()
        {
            if (!IsInteractionAllowed())
                return;

            if (_useSkipInsteadOfNext)
            {
                _instructionFinishedEvent?.Invoke();
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
            }
        }

        public void RequestNext()
        {
            if (!IsInteractionAllowed())
                return;

            if (!_useSkipInsteadOfNext)
            {
                _instructionFinishedEvent?.Invoke();
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
            }
        }

        public void RequestPrevious()
        {
            // The first page has nowhere to go back to, so the request is ignored.
            if (_isFirst || !IsInteractionAllowed())
                return;

            _previousRequestedEvent?.Invoke();
            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Back);
        }

        public void ForceShowAnimation()
        {
            _onForceShowAnimation?.Invoke();
        }

        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            // While protection runs, no actions are shown; Update refreshes the bar once the timer
            // ends.
            if (!IsInteractionAllowed())
            {
                return new List<UniqueId>();
            }

            if (_isFirst)
            {
                return _nextHelpBarElements;
            }
            else
            {
                return _nextPreviousHelpBarElements;
            }
        }

        protected override void Update()
        {
            base.Update();

            // Update no interaction protection timer
            if (_noInteractionTimer > 0f)
            {
                // Unscaled time keeps the countdown running even when the game's time scale is
                // zero.
                _noInteractionTimer -= Time.unscaledDeltaTime;
                if (_noInteractionTimer <= 0f)
                {
                    // Runs once, on the frame the timer crosses zero, so the help bar reappears.
                    RequestHelpBarRefresh();
                }
            }
        }

        protected override void OnDestroy()
        {
            // Handlers are dropped and the loader is unsubscribed and disposed so no load
            // completes onto a destroyed menu.
            _instructionFinishedEvent = null;
            _previousRequestedEvent = null;

            if (_additionalPanelLoader != null)
            {
                _additionalPanelLoader.AssetLoaded -= OnAdditionalPrefabLoadCompleted;
                _additionalPanelLoader.Dispose();
                _additionalPanelLoader = null;
            }

            base.OnDestroy();
        }

        private bool IsInteractionAllowed()
        {
            // A timer at or below zero means protection is over or was never started.
            return _noInteractionTimer <= 0f;
        }
    }
}
