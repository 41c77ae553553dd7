/*
 * Holds the free-play engine distance data for a save module and moves it to and from the
 * serializer under the key "FreePlayEngineDistances". TryInit creates an empty data object, TryNew
 * fills it from the settings and writes it, TryLoad decodes into it, and TrySave encodes it.
 * TryNew, TryLoad and TrySave each depend on the base step succeeding. Unload resets the data in
 * place, while Delete clears the field, so the property returns null until the field is set again.
 */
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.GCU3.Game.Save
{
    public sealed partial class GCU3FreePlayEngineDistanceSaveModule : ISaveModule<GCU3FreePlayEngineDistanceSaveModuleSettings>
    {
        // Properties.
        public GCU3FreePlayEngineDistanceSaveData FreePlayEngineDistanceSaveData => _saveData;

        /// <inheritdoc/>
        public override void Delete()
        {
            _saveData = null;
            base.Delete();
        }

        /// <inheritdoc/>
        public override async Task<bool> TryInit()
        {
            var didInit = await base.TryInit();
            // The data object is created even when the base init fails; only the base result is
            // returned.
            _saveData = new GCU3FreePlayEngineDistanceSaveData();
            return didInit;
        }

        /// <inheritdoc/>
        public override async Task<bool> TryNew()
        {
            var didNew = await base.TryNew();
            // CreateNew runs whether or not the base step succeeded and gets the field by ref, so
            // it can replace the object.
            Settings.CreateNew(ref _saveData);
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
                IDrasarioLogger.Log<GCU3Tags.Save>(
                    string.Format("Base failed to load, Strategy is {0}; Settings are {1}", Strategy, Settings));
                return false;
            }

            // Decodes into the existing object, filling the instance from TryInit or TryNew.
            return await _serializer.TryDecode(_saveData, "FreePlayEngineDistances");
        }

        /// <inheritdoc/>
        public override void Unload()
        {
            // The ?. skips the reset once Delete has cleared the field.
            _saveData?.Reset();
            base.Unload();
        }

        /// <inheritdoc/>
        public override async Task<bool> TrySave()
        {
            if (!await base.TrySave())
            {
                IDrasarioLogger.Log<GCU3Tags.Save>(
                    string.Format("Base failed to save, Strategy is {0}; Settings are {1}", Strategy, Settings));
                return false;
            }

            return await _serializer.TryEncode(_saveData, "FreePlayEngineDistances");
        }
    }
}
