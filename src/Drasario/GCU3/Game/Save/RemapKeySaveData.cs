/*
 * Pairs an input action asset name with that asset's key remapping, kept as a JSON string, and
 * serializes both after a one-byte version.
 */
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public sealed class RemapKeySaveData : ISaveData
    {
        private static readonly byte CURRENT_VERSION = 1;
        private byte _serializedVersion = CURRENT_VERSION;

        private string _inputActionAssetName = string.Empty;
        public string InputActionAssetName
        {
            get => _inputActionAssetName;
            set => _inputActionAssetName = value;
        }

        private string _keyRemapping = string.Empty;
        public string KeyRemapping
        {
            get => _keyRemapping;
            set => _keyRemapping = value;
        }

        /// <summary>
        /// Sets both values at once; the control data uses this when it adds a new remapping entry.
        /// </summary>
        public void Init(string inputActionAssetName, string keyRemapping)
        {
            _inputActionAssetName = inputActionAssetName;
            _keyRemapping = keyRemapping;
        }

        public byte GetCurrentVersion() => CURRENT_VERSION;

        /// <summary>
        /// Empties both strings rather than setting them to null.
        /// </summary>
        public void Reset()
        {
            _inputActionAssetName = string.Empty;
            _keyRemapping = string.Empty;
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);

            serializer.Serialize(ref _inputActionAssetName, nameof(_inputActionAssetName));
            serializer.Serialize(ref _keyRemapping, nameof(_keyRemapping));
        }

        /// <summary>
        /// Writing stamps CURRENT_VERSION before the byte is stored under "v"; reading replaces the
        /// field with the stored byte, which no field read here depends on.
        /// </summary>
        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
                _serializedVersion = CURRENT_VERSION;

            serializer.Serialize(ref _serializedVersion, "v");
        }
    }
}
