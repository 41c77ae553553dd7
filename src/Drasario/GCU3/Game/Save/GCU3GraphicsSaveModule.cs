/*
 * Holds the graphics save data and moves it to and from the serializer under the key "Graphics".
 * TryInit creates an empty data object, TryNew fills it from the settings and saves it, TryLoad
 * decodes into it, and TrySave encodes it. Load and save failures in the base step are logged
 * under the shared game save tag and return false without touching the serializer. Unload keeps
 * the object but resets it, and Delete clears the field.
 */
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.GCU3.Game.Save
{
    public sealed partial class GCU3GraphicsSaveModule : ISaveModule<GCU3GraphicsSaveModuleSettings>
    {
        // Properties.
        public GCU3GraphicsSaveData GraphicsSaveData => _graphicsSaveData;

        /// <inheritdoc/>
        public override void Delete()
        {
            _graphicsSaveData = null;
            base.Delete();
        }

        /// <inheritdoc/>
        public override async Task<bool> TryInit()
        {
            var didInit = await base.TryInit();
            // Created even if the base init fails, so the property is non-null after any TryInit.
            _graphicsSaveData = new GCU3GraphicsSaveData();
            return didInit;
        }

        /// <inheritdoc/>
        public override async Task<bool> TryNew()
        {
            var didNew = await base.TryNew();
            // CreateNew takes the field by ref and runs before the save; the save happens only
            // when the base step succeeded.
            Settings.CreateNew(ref _graphicsSaveData);
            if (didNew)
            {
                // A true base result combined with a failed save gives false.
                didNew &= await TrySave();
            }

            return didNew;
        }

        /// <inheritdoc/>
        public override async Task<bool> TryLoad()
        {
            if (!await base.TryLoad())
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>(
                    string.Format("Base failed to load, Strategy is {0}; Settings are {1}", Strategy, Settings));
                return false;
            }

            return await _serializer.TryDecode(_graphicsSaveData, "Graphics");
        }

        /// <inheritdoc/>
        public override void Unload()
        {
            base.Unload();
            // The base unload runs before the data reset here, the reverse of the engine distance
            // module's order.
            _graphicsSaveData?.Reset();
        }

        /// <inheritdoc/>
        public override async Task<bool> TrySave()
        {
            if (!await base.TrySave())
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>(
                    string.Format("Base failed to save, Strategy is {0}; Settings are {1}", Strategy, Settings));
                return false;
            }

            return await _serializer.TryEncode(_graphicsSaveData, "Graphics");
        }
    }
}
