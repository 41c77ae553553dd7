/*
 * Shows two option selectors, one for docked and one for handheld graphics modes, filled with
 * localized quality names. Moving either selector switches a tab group to the matching preview
 * image. ValidateGraphicsOption runs only once the frames after Show have passed. It casts both
 * selector indices to GraphicsModeOption values, writes them and a displayed flag to the save
 * modules, starts saving, and hides the menu. When the balanced option is off, the docked list
 * loses its second entry, and docked indices are shifted up to keep matching the option values.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Graphics;
using Drasario.GCU3.Save;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.GCU3.UI
{
    public sealed class GraphicsModeSelectionMenu : IEdgeBarsMenu<GraphicsModeSelectionMenuContext>, IToggleableUI
    {
        [Header("Quality name settings")]
        [FormerlySerializedAs("_graphicsModeLocalizedStrings")]
        [SerializeField] private List<LocalizedString> _graphicsModeLocalizedStringsList = new List<LocalizedString>();
        /// <summary>
        /// No entry is ever removed from this list, so handheld selector indices map straight to
        /// option values.
        /// </summary>
        [SerializeField] private List<LocalizedString> _handheldGraphicsModeLocalizedStringsList = new List<LocalizedString>();

        [Header("Display image quality settings")]
        [SerializeField] private TabGroup _qualityImagetabGroup;

        [Header("Graphics Settings")]
        [SerializeField] private bool _graphicsModeHasBalancedOption;
        [SerializeField] private GCU3GraphicsPreset.GraphicsModeOption _defaultDockedModeOption;
        [SerializeField] private GCU3GraphicsPreset.GraphicsModeOption _defaultHandheldModeOption = GCU3GraphicsPreset.GraphicsModeOption.Balanced;
        [SerializeField] private OptionSelector _dockedGraphicsOptionSelector;
        [SerializeField] private OptionSelector _handheldGraphicsOptionSelector;

        /// <summary>
        /// Show sets the counter to this value and Update lowers it once per frame, so input during
        /// the first five frames after Show is ignored.
        /// </summary>
        private const int NO_INTERACTION_FRAMES = 5;
        private float _noInteractionFrameRemaining = 0;

        protected override void Update()
        {
            base.Update();

            // The guard stops the counter at zero, which is the value CanInteract requires.
            if (_noInteractionFrameRemaining > 0)
                _noInteractionFrameRemaining--;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Removes all four handlers that InitQualities adds.
            _dockedGraphicsOptionSelector.SelectionChanged -= OnDockedGraphicsOptionSelectorChanged;
            _handheldGraphicsOptionSelector.SelectionChanged -= OnHandheldGraphicsOptionSelectorChanged;
            _dockedGraphicsOptionSelector.OnSelected -= OnDockedGraphicsOptionSelectorChanged;
            _handheldGraphicsOptionSelector.OnSelected -= OnHandheldGraphicsOptionSelectorChanged;
        }

        [UnityEngine.Scripting.Preserve]
        public void ValidateGraphicsOption()
        {
            // During the no-interaction frames this returns without saving or hiding.
            if (!CanInteract())
                return;

            // Set Docked save
            SaveSelection(((GCU3GraphicsPreset.GraphicsModeOption)GetDockedGraphicsModeOptionSelectionIndex()), (GCU3GraphicsPreset.GraphicsModeOption)GetHandheldGraphicsModeOptionSelectionIndex());

            // Hide runs as soon as SaveSelection hits its first await, so the saves finish after
            // the menu is hidden.
            Hide();
        }


        public override void Show()
        {
            // The counter is reset before InitQualities and base.Show.
            _noInteractionFrameRemaining = NO_INTERACTION_FRAMES;
            InitQualities();
            base.Show();
        }

        /// <summary>
        /// Because this is async void, the caller cannot await the saves or catch their exceptions.
        /// </summary>
        private async void SaveSelection(GCU3GraphicsPreset.GraphicsModeOption dockedGraphicsOption, GCU3GraphicsPreset.GraphicsModeOption handheldGraphicsOption)
        {
            GCU3GraphicsSaveModule graphicsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>();
            graphicsSaveModule.GraphicsSaveData.GraphicsMode = dockedGraphicsOption;
            graphicsSaveModule.GraphicsSaveData.HandheldGraphicsMode = handheldGraphicsOption;

            GCU3DisplayedElementsSaveModule displayedElementsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3DisplayedElementsSaveModule>();
            displayedElementsSaveModule.DisplayedElementsSaveData.GraphicsModeSelectionDisplayedisplayed = true;

            // The saves run in order: the displayed-elements save starts only after the graphics
            // TrySave completes.
            await graphicsSaveModule.TrySave();
            await displayedElementsSaveModule.TrySave();
        }

        private bool CanInteract()
        {
            return _noInteractionFrameRemaining <= 0;
        }

        /// <summary>
        /// Initializes quality options in a selector with texts.
        /// </summary>
        private void InitQualities()
        {
            List<string> localizedTexts = GCU3UIHelper.ComputeLocalizedTextsList(_graphicsModeLocalizedStringsList);
            List<string> handheldLocalizedTexts = GCU3UIHelper.ComputeLocalizedTextsList(_handheldGraphicsModeLocalizedStringsList);
            // With three names, removing index 1 leaves the former entries 0 and 2 at selector
            // indices 0 and 1.
            if (!_graphicsModeHasBalancedOption) //Remove the balanced mode if the project settings say it's not active
                localizedTexts.RemoveAt(1);

            _dockedGraphicsOptionSelector.Initialize(localizedTexts, (int)_defaultDockedModeOption, false);
            _handheldGraphicsOptionSelector.Initialize(handheldLocalizedTexts, (int)_defaultHandheldModeOption, false);

            // SelectionChanged and OnSelected both go to the same handlers, so the preview tab
            // updates in either case.
            _dockedGraphicsOptionSelector.SelectionChanged += OnDockedGraphicsOptionSelectorChanged;
            _handheldGraphicsOptionSelector.SelectionChanged += OnHandheldGraphicsOptionSelectorChanged;

            _dockedGraphicsOptionSelector.OnSelected += OnDockedGraphicsOptionSelectorChanged;
            _handheldGraphicsOptionSelector.OnSelected += OnHandheldGraphicsOptionSelectorChanged;
        }

        private void OnHandheldGraphicsOptionSelectorChanged(int currentIndex, string text)
        {
            // The handler ignores currentIndex and reads the selector again, so the tab index
            // follows option numbering.
            _qualityImagetabGroup.SetCurrentTab(GetHandheldGraphicsModeOptionSelectionIndex());
        }

        private void OnDockedGraphicsOptionSelectorChanged(int currentIndex, string text)
        {
            _qualityImagetabGroup.SetCurrentTab(GetDockedGraphicsModeOptionSelectionIndex());
        }

        private int GetDockedGraphicsModeOptionSelectionIndex()
        {
            int currentIndex = _dockedGraphicsOptionSelector.CurrentIndex;
            // With the balanced option off, index 0 stays 0, while 1 becomes 2 and 2 becomes 3.
            if (!_graphicsModeHasBalancedOption && currentIndex >= 1) // Adding +1 to make value match quality settings asset when balanced quality does not exist
                currentIndex++;

            return currentIndex;
        }

        private int GetHandheldGraphicsModeOptionSelectionIndex()
        {
            int currentIndex = _handheldGraphicsOptionSelector.CurrentIndex;
            // There's no ballanced mode in graphic mode section, so no need to do "+1"

            return currentIndex;
        }
    }
}
