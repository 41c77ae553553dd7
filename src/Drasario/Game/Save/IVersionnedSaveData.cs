/*
 * Base for save data that writes a version byte under "v" before its fields. When writing, the
 * byte is set to the current version, which is the last value of the version enum. When reading,
 * the byte comes from the stream. Either way, SerializeVersionned receives it as an enum value so
 * subclasses can read older layouts.
 */
using Drasario.Serialization;
using System;
namespace Drasario.Game.Save
{
    public abstract class IVersionnedSaveData<t_versions> : ISaveData, ISerializable, IVersionable where t_versions : Enum, IConvertible
    {
        private static readonly Type ENUM_TYPE = typeof(t_versions);

        private VersionInfo<t_versions> _versions = new VersionInfo<t_versions>();
        private byte _serializedVersion = 0;

        public abstract void Reset();

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            // HandleVersion must run first so _serializedVersion holds the written or just-read
            // byte. A byte read that matches no named value still converts.
            SerializeVersionned(serializer, (t_versions)Enum.ToObject(ENUM_TYPE, this._serializedVersion));
        }

        protected abstract void SerializeVersionned(ISerializer serializer, t_versions serializedVersion);

        public byte GetCurrentVersion() => _versions.GetCurrentVersion();

        public t_versions GetCurrentTypedVersion() => _versions.GetCurrentTypedVersion();

        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = GetCurrentVersion();
            }

            serializer.Serialize(ref _serializedVersion, "v");
        }
    }
}
