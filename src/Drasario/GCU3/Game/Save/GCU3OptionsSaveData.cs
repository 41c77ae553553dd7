/*
 * Groups the accessibility, audio, game and control option blocks into one versioned save object
 * that sets defaults, resets and serializes them together. Defaults for accessibility and audio
 * come from the module settings. The game and control blocks use their own fixed defaults.
 */
using Drasario.Game.Save;
using Drasario.Serialization;
using JetBrains.Annotations;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3OptionsSaveData : IVersionnedSaveData<GCU3OptionsSaveVersions>
    {
        private GCU3AccessibilitySaveData _accessibilitySaveData = new GCU3AccessibilitySaveData();
        public GCU3AccessibilitySaveData AccessibilitySaveData => _accessibilitySaveData;

        private GCU3AudioSaveData _audioSaveData = new GCU3AudioSaveData();
        public GCU3AudioSaveData AudioSaveData => _audioSaveData;

        private GCU3GameSaveData _gameSaveData = new GCU3GameSaveData();
        public GCU3GameSaveData GameSaveData => _gameSaveData;

        private GCU3ControlSaveData _controlSaveData = new GCU3ControlSaveData();
        public GCU3ControlSaveData ControlSaveData => _controlSaveData;

        public void SetDefaultValues(in GCU3OptionsSaveModuleSettings settings)
        {
            _accessibilitySaveData.SetDefaultValues(in settings);
            _audioSaveData.SetDefaultValues(in settings);
            _gameSaveData.SetDefaultValues();
            _controlSaveData.SetDefaultValues();
        }

        /// <summary>
        /// Resets each block in turn; the null-conditional calls skip any block that is absent.
        /// </summary>
        public override void Reset()
        {
            _accessibilitySaveData?.Reset();
            _audioSaveData?.Reset();
            _gameSaveData?.Reset();
            _controlSaveData?.Reset();
        }
        /// <summary>
        /// Each block is handled as a nested object under its own key, in the order accessibility,
        /// audio, game, control, and each block applies its own serialization.
        /// </summary>
        protected override void SerializeVersionned(ISerializer serializer, GCU3OptionsSaveVersions serializedVersion)
        {
            // From GCU3OptionsSaveVersions.v1_Initial
            serializer.SerializeObject(ref _accessibilitySaveData, "accessibilitySaveData");
            serializer.SerializeObject(ref _audioSaveData, "audioSaveData");
            serializer.SerializeObject(ref _gameSaveData, "gameSaveData");
            serializer.SerializeObject(ref _controlSaveData, "controlSaveData");

        }
    }
}
