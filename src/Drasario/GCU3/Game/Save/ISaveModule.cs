/*
 * Base for these save modules that turns a file name into a local binary path and owns the
 * serializer bound to it. Subclasses use that serializer to encode and decode their data, and
 * Delete disposes of it before the base delete.
 */
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    public abstract partial class ISaveModule<t_settings> : IRuntimeSaveModule<t_settings>
        where t_settings : ISaveModuleSettings
    {
        // Constructors.
        public ISaveModule(in ISaveStrategy strategy, in t_settings settings, in string saveFileName) :
            base(in strategy, in settings)
        {
            // The extension is appended here, so callers pass the bare name.
            _saveFileName = $"{saveFileName}{BINARY_EXTENSION}";
            var path = Strategy.FormatLocalPath(_saveFileName);
            _serializer = new(path);
        }

        /// <inheritdoc/>
        public override void Delete()
        {
            // The null check makes a repeated Delete skip the serializer step.
            if (_serializer != null)
            {
                _serializer.Delete();
                _serializer = null;
            }

            base.Delete();
        }
    }
}
