/*
 * Stores the game's option settings (audio volumes, language, unit system, key remappings and
 * racing wheel settings) through a save strategy and pushes the stored values into the running
 * systems. TryInit creates the data object and subscribes to binding, volume and unit-system
 * change events. TryNew fills defaults and saves, while TryLoad decodes into the existing object;
 * both then apply every value. Input binding changes write override JSON into the control data and
 * save at once. Unload detaches the data-object handlers and resets the object, and Delete drops
 * it and unsubscribes from the input manager.
 */
namespace Drasario.GCU3.Game.Save
{
    using System.Threading.Tasks;

    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Inputs;
    using Drasario.Core.Localization;
    using Drasario.GCU3.Audio;

    using UnityEngine.InputSystem;

    using static Drasario.Game.GameTags;

    public sealed class GCU3OptionsSaveModule : ISaveModule<GCU3OptionsSaveModuleSettings>
    {
        /// <summary>
        /// Created by TryInit, and later calls dereference it, so TryInit has to run first. TryLoad
        /// decodes into this instance rather than assigning a new one. Delete sets it to null.
        /// </summary>
        private GCU3OptionsSaveData _optionsSaveData;

        /// <summary>
        /// The "Options" name passed to the base is the same literal used as the key for encoding
        /// and decoding below.
        /// </summary>
        public GCU3OptionsSaveModule(in Drasario.Game.Save.ISaveStrategy strategy, in GCU3OptionsSaveModuleSettings settings) : base(in strategy, in settings, "Options") { }

        public GCU3OptionsSaveData OptionsSaveData => _optionsSaveData;

        private void OnVolumesModified() => ApplyVolumes();

        private void OnUnitSystemModified(GCU3UnitSystem newUnitSystem) => ApplyUnitySystem();

        /// <summary>
        /// A null action saves every default asset; otherwise only the asset that owns the action's
        /// map is serialized. Both paths end in TrySave, once per asset saved.
        /// </summary>
        private async void OnBindingChanged(InputAction action)
        {
            if (action == null)
            {
                await UpdateAllAssets();
            }
            else
            {
                await SaveBindingsForAsset(action.actionMap.asset);
            }
        }

        public override void Delete()
        {
            _optionsSaveData = null;
            // Guarded so Delete does not reach for Instance when no input manager exists.
            if (IInputManager.HasInstance)
            {
                IInputManager.Instance.BindingChanged -= OnBindingChanged;
            }

            base.Delete();
        }

        public override async Task<bool> TryInit()
        {
            bool processResult = await base.TryInit();
            // The subscriptions and the new data object are set up even when the base init fails,
            // so the returned flag is the only sign of failure.
            IInputManager.Instance.BindingChanged += OnBindingChanged;
            _optionsSaveData = new GCU3OptionsSaveData();
            _optionsSaveData.AudioSaveData.VolumesModified += OnVolumesModified;
            _optionsSaveData.AccessibilitySaveData.UnitSystemModified += OnUnitSystemModified;

            return processResult;
        }

        public override async Task<bool> TryNew()
        {
            bool processResult = await base.TryNew();

            // CreateNew receives the field by ref, so the settings can assign the default data
            // directly into it.
            Settings.CreateNew(ref _optionsSaveData);

            // Saves only if the base step succeeded, and the result is true only when both
            // succeeded. Values are applied below even if saving failed.
            processResult = processResult
                ? processResult & await TrySave()
                : processResult;

            ApplyAllvalues();
            return processResult;
        }

        public override async Task<bool> TryLoad()
        {
            if (!await base.TryLoad())
            {
                IDrasarioLogger.Log<Save>($"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            // A failed decode returns before anything is applied, so running systems keep their
            // current values.
            bool processResult = await _serializer.TryDecode(_optionsSaveData, "Options");
            if (!processResult)
            {
                return false;
            }

            ApplyAllvalues();
            return processResult;
        }

        public override void Unload()
        {
            // Handlers are removed before Reset so that clearing the data does not trigger
            // re-applying volumes or units.
            if (_optionsSaveData != null)
            {
                if (_optionsSaveData.AudioSaveData != null)
                {
                    _optionsSaveData.AudioSaveData.VolumesModified -= OnVolumesModified;
                }

                if (_optionsSaveData.AccessibilitySaveData != null)
                {
                    _optionsSaveData.AccessibilitySaveData.UnitSystemModified -= OnUnitSystemModified;
                }

                _optionsSaveData.Reset();
            }

            base.Unload();
        }

        public override async Task<bool> TrySave()
        {
            // The base save must succeed before the options are encoded; a failure is logged with
            // the strategy and settings.
            bool processResult = await base.TrySave();
            if (!processResult)
            {
                IDrasarioLogger.Log<Save>($"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            return await _serializer.TryEncode(_optionsSaveData, "Options");
        }

        private void ApplyAllvalues()
        {
            // Applies volumes, then language, then unit system, then controls. Each step reads
            // _optionsSaveData, which must not be null.
            ApplyVolumes();
            ApplyLanguage();
            ApplyUnitySystem();
            ApplyControls();
        }

        private void ApplyVolumes()
        {
            GCU3AudioSaveData audioSaveData = _optionsSaveData.AudioSaveData;
            // Six channels are pushed one by one; the two locals are reused because TryApplyVolume
            // takes them as in parameters. Its return value is ignored.
            GCU3AudioDefines.VolumeType volumeType = GCU3AudioDefines.VolumeType.Sound3D;
            float volumeValue = audioSaveData.SoundVolume3D;

            GCU3AudioDefines.TryApplyVolume(in volumeType, in volumeValue);

            volumeType = GCU3AudioDefines.VolumeType.SoundUI;
            volumeValue = audioSaveData.SoundVolumeUI;
            GCU3AudioDefines.TryApplyVolume(in volumeType, in volumeValue);

            volumeType = GCU3AudioDefines.VolumeType.Music;
            volumeValue = audioSaveData.MusicVolume;
            GCU3AudioDefines.TryApplyVolume(in volumeType, in volumeValue);

            volumeType = GCU3AudioDefines.VolumeType.RaceSound3D;
            volumeValue = audioSaveData.RaceSoundVolume3D;
            GCU3AudioDefines.TryApplyVolume(in volumeType, in volumeValue);

            volumeType = GCU3AudioDefines.VolumeType.RaceSoundUI;
            volumeValue = audioSaveData.RaceSoundVolumeUI;
            GCU3AudioDefines.TryApplyVolume(in volumeType, in volumeValue);

            volumeType = GCU3AudioDefines.VolumeType.RaceMusic;
            volumeValue = audioSaveData.RaceMusicVolume;
            GCU3AudioDefines.TryApplyVolume(in volumeType, in volumeValue);
        }

        private void ApplyLanguage() => LanguageManager.Instance.ChangeLanguage(_optionsSaveData.AccessibilitySaveData.SelectedLanguage, true);

        private void ApplyUnitySystem()
        {
            // Any value other than Imperial, including an undefined enum value, falls back to SI.
            switch (_optionsSaveData.AccessibilitySaveData.CurrentUnitSystem)
            {
                case GCU3UnitSystem.Metric:
                    SystemOfUnits.CurrentSystem = SystemOfUnits.SI;
                    break;
                case GCU3UnitSystem.Imperial:
                    SystemOfUnits.CurrentSystem = SystemOfUnits.Imperial;
                    break;
                default:
                    SystemOfUnits.CurrentSystem = SystemOfUnits.SI;
                    break;
            }
        }

        private void ApplyControls()
        {
            // Skipped entirely when no remapping list exists, which leaves current overrides
            // untouched.
            if (_optionsSaveData.ControlSaveData.KeyRemappings is { } bindingList)
            {
                // Every saved entry is loaded into the asset of every active player's current
                // action map. That asset's existing overrides are cleared once, then each entry is
                // added, applying only to the actions the asset contains.
                foreach (PlayerInput playerInput in PlayerInput.all)
                {
                    playerInput.currentActionMap.asset.RemoveAllBindingOverrides();
                    foreach (RemapKeySaveData bindingData in bindingList)
                    {
                        // Passing false stops each entry from wiping the ones loaded before it.
                        playerInput.currentActionMap.asset.LoadBindingOverridesFromJson(
                            bindingData.KeyRemapping,
                            false);
                    }
                }
            }

            // apply racing wheel controls
            RacingWheelSettingsSaveData RacingWheelSettingsSaveData = _optionsSaveData.ControlSaveData.RacingWheelSettings;
            // Skipped when there is no wheel data or no wheel manager. The ten values are passed
            // by position, so their order must match Initialize.
            if (RacingWheelSettingsSaveData != null && RacingWheelManager.HasInstance)
            {
                RacingWheelManager.Instance.InternalRacingWheelSettings.Initialize(RacingWheelSettingsSaveData.SteeringDeadZone,
                   RacingWheelSettingsSaveData.MaxWheelAngleInDeg,
                   RacingWheelSettingsSaveData.SteeringCentering,
                   RacingWheelSettingsSaveData.BrakingDeadZone,
                   RacingWheelSettingsSaveData.BrakingMaxValue,
                   RacingWheelSettingsSaveData.BrakingSmartInvert,
                   RacingWheelSettingsSaveData.ThrottleDeadZone,
                   RacingWheelSettingsSaveData.ThrottleMaxValue,
                   RacingWheelSettingsSaveData.ThrottleSmartInvert,
                   RacingWheelSettingsSaveData.MinLEDRPMRatio);
            }
        }

        /// <summary>
        /// Assets are saved one after another, each with its own TrySave, so three default assets
        /// mean three full saves.
        /// </summary>
        private async Task UpdateAllAssets()
        {
            foreach (var asset in IInputManager.Instance.DefaultInputActions)
            {
                await SaveBindingsForAsset(asset);
            }
        }

        private async Task<bool> SaveBindingsForAsset(InputActionAsset asset)
        {
            // Serializes all current overrides of the asset and records them under the asset's
            // name, then writes the whole options data.
            string newBindings = asset.SaveBindingOverridesAsJson();
            _optionsSaveData.ControlSaveData.UpdateRemapping(asset.name, newBindings);
            return await TrySave();
        }
    }
}
