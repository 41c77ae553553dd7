/*
 * Named, serialized wrapper around one GCU3AiSettingsPreset; the configuration description's
 * default preset id points at entries of this type.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class GCU3AiSettingsDescription : IDescription
    {
        [DtdSerializeField]
        private string _name = "GCU3 Ai settings description";
        [DtdSerializeField]
        private GCU3AiSettingsPreset _aiSettingsPreset = new GCU3AiSettingsPreset();

        public GCU3AiSettingsPreset AiSettingsPreset => _aiSettingsPreset;
    }
}
