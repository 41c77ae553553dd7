/*
 * Shows and saves the game-assist options. Initialize reads the game section of the options save
 * module, fills the braking and drift selectors and builds a gearbox-type handler. OnDisable
 * converts the current selections back into save values and saves them. OnDisable uses the
 * references Initialize fetched, then clears them.
 */
using System.Collections.Generic;

using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.RaceSettings;
using Drasario.GCU3.UI;
using Drasario.Game.Save;
using Drasario.Vehicle;

using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Common.UseVisualElementsAttribute]
    public sealed partial class OptionPanelGame : IOptionPanel
    {
        /// <summary>
        /// Labels for the assistance steps; their order sets the index range both assistance
        /// selectors offer.
        /// </summary>
        [Header("Settings")]
        [SerializeField]
        private List<LocalizedString> _stepLocalizedStringsList = new List<LocalizedString>();
        [Header("UI")]
        [SerializeField]
        private OptionSelector _breakingSelector = default;
        [SerializeField]
        private OptionSelector _steeringSelector = default;
        [SerializeField]
        private OptionSelector _driftSelector = default;

        // Gearbox
        [SerializeField]
        private List<GearBoxTypeOptionSettings> _gearBoxTypeOptionSettingsList = new List<GearBoxTypeOptionSettings>();
        [SerializeField]
        private OptionSelector _gearboxTypeSelector = default;
        /// <summary>
        /// Replaced by a new handler each time Initialize runs.
        /// </summary>
        private OptionSelectorHandler<GearBoxType> _gearboxTypeSelectorHandler = new OptionSelectorHandler<GearBoxType>();

        private GCU3GameSaveData _gameSaveData = default;
        private AssistanceAdjustmentSettings _assistanceAdjustmentSettings = default;
        
        #region IOptionPanel

        /// <summary>
        /// The braking and drift selectors share the same step labels; the save values are mapped
        /// to step indices through AssistanceAdjustmentSettings.
        /// </summary>
        protected override void Initialize()
        {
            _optionsSaveModule = TrueSingleton<GCU3.Save.GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();

            _gameSaveData = _optionsSaveModule.OptionsSaveData.GameSaveData;

            // One list of texts, given to both the braking and drift selectors.
            var locStrList = GCU3UIHelper.ComputeLocalizedTextsList(_stepLocalizedStringsList);

            _assistanceAdjustmentSettings = BaseSceneSingleton<DatabaseManager>.Instance.GetScriptableObject<AssistanceAdjustmentSettings>();
            _breakingSelector.Initialize(locStrList, _assistanceAdjustmentSettings.GetBrakingIndex(_gameSaveData.AssistanceBraking), false);
            _driftSelector.Initialize(locStrList, _assistanceAdjustmentSettings.GetDriftIndex(_gameSaveData.AssistanceDrift), false);

            // The handler gets the gearbox option list, the saved type as its first selection, and
            // a formatter that finds each type's label in the serialized settings list.
            _gearboxTypeSelectorHandler = new OptionSelectorHandler<GearBoxType>(_gearboxTypeSelector, LocalizedOptionSettingsHelper.ComputeOptionsList(_gearBoxTypeOptionSettingsList), _gameSaveData.GearBoxType, GearBoxTypeTextFormater);
        }

        /// <summary>
        /// Assistance values are converted back from selector indices through the same settings
        /// asset used in Initialize.
        /// </summary>
        private void OnDisable()
        {
            #region save settings

            Drasario.GCU3.RaceSettings.AssistanceAdjustmentSettings sets = _assistanceAdjustmentSettings;
            // Indices are read when the panel closes, so the steps shown at that moment are the
            // ones saved.
            float sb = sets.GetBrakingValue(_breakingSelector.CurrentIndex);
            float sd = sets.GetDriftValue(_driftSelector.CurrentIndex);
            _gameSaveData.SetAssistances(sb, sd);

            // The gearbox type is only written when the handler has a current value; otherwise the
            // saved type is kept.
            if (_gearboxTypeSelectorHandler.TryGetCurrentValue(out GearBoxType gearBoxTypeValue))
            {
                _gameSaveData.SetGearBoxType(gearBoxTypeValue);
            }

            // One save call writes the assistance values and, if set, the gearbox type.
            _optionsSaveModule.TrySave();

            #endregion

            // Cleared here; Initialize fetches all three again on the next enable.
            _optionsSaveModule = null;
            _gameSaveData = null;
            _assistanceAdjustmentSettings = null;
        }

        #endregion

        private string GearBoxTypeTextFormater(GearBoxType gearBoxType)
        {
            // The shared helper looks the type up in the serialized gearbox settings list to get
            // its label.
            return LocalizedOptionSettingsHelper.OptionTextFormater(_gearBoxTypeOptionSettingsList, gearBoxType);
        }
    }
}
