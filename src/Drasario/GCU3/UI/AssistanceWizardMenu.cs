/*
 * Presents a list of assistance presets, shows the braking and drift step labels of whichever
 * preset is previewed, and after a confirmation dialog writes the matching braking and drift
 * values into the options save and hides. The first Show wires the panel container events and
 * builds its data. Every Show then starts a lockout timer, which Update counts down in unscaled
 * time; until it expires, presses are ignored and the help bar lists no elements. The previewed
 * preset is kept in _currentInfo so that the confirmation callback knows which preset to apply.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Save;
using Drasario.GCU3.RaceSettings;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.UI
{
    public sealed class AssistanceWizardMenu : IRefreshableEdgeBarsMenu<AssistanceWizardMenuContext>, IToggleableUI
    {
        /// <summary>
        /// Localization entries indexed by step number. A preset's BrakingIndex and DriftIndex pick
        /// the label that is shown, and an index outside the list yields an empty identifier.
        /// </summary>
        [SerializeField] private List<Core.Localization.LocalizedString> _stepLocalizedStringsList = new List<Core.Localization.LocalizedString>();
        [SerializeField] private AssistanceWizardSettings _assistanceWizardSettings;
        [SerializeField] private ScrollableItemsPanelsContainer _assistancePanelsContainer;
        [SerializeField] private LocalizedTextMeshPro _brakingOptionLocalizedText;
        [SerializeField] private LocalizedTextMeshPro _driftOptionLocalizedText;
        /// <summary>
        /// Seconds of unscaled time after each Show during which presses are ignored and the help
        /// bar is empty.
        /// </summary>
        [SerializeField] private float _noInteractionDuration = 1.5f;

        /// <summary>
        /// Preset last previewed. It stays null until a button is previewed, and while it is null a
        /// confirmation only hides the menu without saving.
        /// </summary>
        private AssistanceWizardInfos _currentInfo;
        private bool _initialized;
        private float _noInteractionTimer;
        private ModalConfirmMenu _modalConfirmMenu;

        private void OnButtonPreviewed(ItemButton itemButton)
        {
            // The cast expects each button to carry an AssistanceWizardDataElement, as CreateData
            // builds them; any other data type makes the cast yield null.
            _currentInfo = (itemButton.ItemButtonData as AssistanceWizardDataElement).AssistanceWizardInfos;
            UpdateInfoPanel(_currentInfo);
        }

        private void OnButtonPressed(ItemButton itemButton)
        {
            if (!IsInteractionAllowed())
                return;
            
            // The modal is looked up once from the current game mode's ModalConfirmMenuModule and
            // then reused for later presses.
            if (_modalConfirmMenu == null && Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out ModalConfirmMenuModule modalConfirmMenuModule))
            {
                _modalConfirmMenu = modalConfirmMenuModule.PrefabInstance;
            }
            _modalConfirmMenu.Initialize(null, "", "", "");
            _modalConfirmMenu.ConfirmationChoosed += OnConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        private void OnConfirmationChoosed(bool confirmed, object data)
        {
            // A refusal leaves the menu open on the current preset and saves nothing.
            if (!confirmed)
                return;

            _modalConfirmMenu.ConfirmationChoosed -= OnConfirmationChoosed;
            ApplySettingsAndHide();
        }

        public override void Show()
        {
            base.Show();
            // Event wiring and data creation happen only on the first Show; later Shows reuse the
            // panels already built.
            if (!_initialized)
            {
                Initialize();
                _initialized = true;
            }
            // Restarting the timer re-arms the lockout on every Show; Update requests a help bar
            // refresh once it runs out.
            _noInteractionTimer = _noInteractionDuration;
            // The labels start on the first configured preset, but _currentInfo is only set once a
            // button is previewed.
            AssistanceWizardInfos infos = _assistanceWizardSettings.GetFirstAssistanceWizardInfos();
            UpdateInfoPanel(infos);
            // Refreshing now makes the help bar show no elements for the length of the lockout.
            RequestHelpBarRefresh();
        }

        public override IReadOnlyList<Core.UniqueId> GetHelpBarElementUniqueIds()
        {
            if (!IsInteractionAllowed())
                return new List<Core.UniqueId>();
            
            return base.GetHelpBarElementUniqueIds();
        }

        public override GameObject GetFirstSelectable()
        {
            // Prefers the first selectable button in the panel container, and falls back to the
            // base choice when the container is unassigned or has no selectable.
            if (_assistancePanelsContainer != null)
            {
                Selectable selectable = _assistancePanelsContainer.GetFirstSelectable();
                if (selectable != null)
                    return selectable.gameObject;
            }
            
            return base.GetFirstSelectable();
        }

        private void ApplySettingsAndHide()
        {
            if (_currentInfo != null)
            {
                ApplyPresetsInSave(_currentInfo);
            }
            Hide();
        }
        
        private void Initialize()
        {
            _assistancePanelsContainer.ButtonPreviewed += OnButtonPreviewed;
            _assistancePanelsContainer.ButtonPressed += OnButtonPressed;
            _assistancePanelsContainer.InitializeFromData(CreateData());
        }

        private ScrollableItemsData CreateData()
        {
            // All presets go into a single page, in the order of the settings list; an empty list
            // yields one empty page.
            IReadOnlyList<AssistanceWizardInfos> list = _assistanceWizardSettings.Settings;
            int itemsListCount = list.Count;

            ScrollableItemsData scrollableItemsData = new ScrollableItemsData();
            ScrollableItemsDataPage scrollableItemsDataPage = new ScrollableItemsDataPage();
            scrollableItemsData.AddPage(scrollableItemsDataPage);
            for (int i = 0; i < itemsListCount; i++)
            {
                scrollableItemsDataPage.AddElement(new AssistanceWizardDataElement(list[i]));
            }

            return scrollableItemsData;
        }

        private void UpdateInfoPanel(AssistanceWizardInfos infos)
        {
            // A null preset is logged, and the labels keep whatever they showed before.
            if (infos == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Can't Update InfoPanel with empty AssistanceWizardInfos", null);
                return;
            }
            _brakingOptionLocalizedText.SetUniqueId(GetStepIndentifier(infos.BrakingIndex));
            _driftOptionLocalizedText.SetUniqueId(GetStepIndentifier(infos.DriftIndex));
        }

        private string GetStepIndentifier(int stepIndex)
        {
            int count = _stepLocalizedStringsList.Count;
            // Example: with three labels, index 2 maps to the third entry, while index 3 or -1
            // gives an empty identifier.
            if (stepIndex < 0 || stepIndex >= count)
                return string.Empty;
            
            return _stepLocalizedStringsList[stepIndex].Identifier;
        }

        private void ApplyPresetsInSave(AssistanceWizardInfos infos)
        {
            // The step indices are turned into actual values by the shared
            // AssistanceAdjustmentSettings, stored in the options save data, and then written out
            // through TrySave.
            AssistanceAdjustmentSettings assistanceAdjustmentSettings = DatabaseManager.Instance.GetScriptableObject<AssistanceAdjustmentSettings>();
            GCU3OptionsSaveModule optionsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3OptionsSaveModule>();
            GCU3GameSaveData saveData = optionsSaveModule.OptionsSaveData.GameSaveData;

            float brakingValue = assistanceAdjustmentSettings.GetBrakingValue(infos.BrakingIndex);
            float driftValue = assistanceAdjustmentSettings.GetDriftValue(infos.DriftIndex);
            saveData.SetAssistances(brakingValue, driftValue); 
            optionsSaveModule.TrySave();
        }

        private bool IsInteractionAllowed()
        {
            return _noInteractionTimer <= 0f;
        }

        protected override void Update()
        {
            base.Update();

            // With the default of 1.5 s and frames of 0.5 s, the timer goes 1.0, 0.5, 0.0, so the
            // refresh fires on the third frame and the help bar elements come back.
            if (_noInteractionTimer > 0f)
            {
                _noInteractionTimer -= Time.unscaledDeltaTime;
                if (_noInteractionTimer <= 0f)
                {
                    RequestHelpBarRefresh();
                }
            }
        }

        protected override void OnDestroy()
        {
            // Unhooks every handler this menu attached, so that neither the container nor the
            // cached modal keeps calling into a destroyed menu.
            _currentInfo = null;

            if (_assistancePanelsContainer != null)
            {
                _assistancePanelsContainer.ButtonPreviewed -= OnButtonPreviewed;
                _assistancePanelsContainer.ButtonPressed -= OnButtonPressed;
            }

            if (_modalConfirmMenu != null)
            {
                _modalConfirmMenu.ConfirmationChoosed -= OnConfirmationChoosed;
                _modalConfirmMenu = null;
            }
            base.OnDestroy();
        }
    }
}
