/*
 * Takes the current version as the last value returned by Enum.GetValues, which sorts by
 * underlying value, so the highest value wins. It is stored both typed and as a byte.
 */
using System;
using Drasario.Serialization;

namespace Drasario.Game.Save
{
    public sealed class VersionInfo<t_versions> : IVersionable where t_versions : Enum, IConvertible
    {
        private readonly byte _currentVersion;
        private readonly t_versions _currentTypedVersion;

        public VersionInfo()
        {
            Array currentSerializableVersions = Enum.GetValues(typeof(t_versions));
            // The enum must have at least one value; with none, the index is -1.
            object lastVersionValue = currentSerializableVersions.GetValue(currentSerializableVersions.Length - 1);
            _currentTypedVersion = (t_versions)lastVersionValue;
            // Unboxing to byte only works when the enum's underlying type is byte; any other
            // underlying type throws InvalidCastException.
            _currentVersion = (byte)lastVersionValue;
        }

        public byte GetCurrentVersion() => _currentVersion;
        public t_versions GetCurrentTypedVersion() => _currentTypedVersion;
    }
}
