/*
 * Holds a save slot's displayed-elements data alongside the shared save-module lifecycle. Each
 * override runs the base step first and stops on its failure or passes its result on. TryInit
 * creates the data object, TryNew fills it from settings and saves it straight away, and load and
 * save decode and encode it under one shared key.
 */
using System.Threading.Tasks;
using Drasario.Game.Save;
using Drasario.Serialization;
using UnityEngine;
using IDrasarioLogger = Drasario.Common.IDrasarioLogger;

namespace Drasario.GCU3.Game.Save
{
    public sealed partial class GCU3DisplayedElementsSaveModule : ISaveModule<GCU3DisplayedElementsSaveModuleSettings>
    {
        public GCU3DisplayedElementsSaveData DisplayedElementsSaveData => _displayedElementsSaveData;

        public override void Delete()
        {
            _displayedElementsSaveData = null;
            base.Delete();
        }

        public override async Task<bool> TryInit()
        {
            var success = await base.TryInit();

            // Created regardless of the base result, so later decode calls have an instance to
            // fill.
            _displayedElementsSaveData = new GCU3DisplayedElementsSaveData();

            return success;
        }

        public override async Task<bool> TryNew()
        {
            var success = await base.TryNew();
            Settings.CreateNew(ref _displayedElementsSaveData);
            if (success)
            {
                success &= await ((IRuntimeSaveModule)this).TrySave();
            }
            
            return success;
        }

        public override async Task<bool> TryLoad()
        {
            if (!await base.TryLoad())
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>(
                    $"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }
            
            // Fills the instance created in TryInit. The key must match the one TrySave writes.
            return await _serializer.TryDecode(_displayedElementsSaveData, "DisplayedElements");
        }

        public override void Unload()
        {
            base.Unload();
            // Here the data is reset after the base unload, not before it.
            _displayedElementsSaveData.Reset();
        }

        public override async Task<bool> TrySave()
        {
            if (!await base.TrySave())
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>(
                    $"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            return await _serializer.TryEncode(_displayedElementsSaveData, "DisplayedElements");
        }
    }
}
