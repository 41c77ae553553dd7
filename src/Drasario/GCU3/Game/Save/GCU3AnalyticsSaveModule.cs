/*
 * Holds a save slot's analytics data and ties it to the shared save-module lifecycle. Each
 * override runs the base step first, then works on its own data. Once the data is ready after a
 * load or a new save, the module is handed to the analytics event manager. Saving and loading
 * encode and decode the data under the same key.
 */
using Drasario.GCU3.Analytics;
using System.Threading.Tasks;
using Drasario.Game.Save;
using Drasario.Serialization;
using UnityEngine;
using IDrasarioLogger = Drasario.Common.IDrasarioLogger;

namespace Drasario.GCU3.Game.Save
{
    public sealed partial class GCU3AnalyticsSaveModule : ISaveModule<GCU3AnalyticsSaveModuleSettings>
    {
        public GCU3AnalyticsSaveData AnalyticsSaveData => _analyticsSaveData;

        public override void Delete()
        {
            _analyticsSaveData = null;
            base.Delete();
        }

        /// <summary>
        /// The data object is created even when the base init fails, and only the base result
        /// decides success.
        /// </summary>
        public override async Task<bool> TryInit()
        {
            var success = await base.TryInit();

            _analyticsSaveData = new GCU3AnalyticsSaveData();

            return success;
        }

        public override async Task<bool> TryNew()
        {
            var success = await base.TryNew();
            // Settings fill the data whether or not the base step succeeded. The save and the
            // analytics start below run only on success.
            Settings.CreateNew(ref _analyticsSaveData);
            if (success)
            {
                success &= await ((IRuntimeSaveModule)this).TrySave();
            }
            if (success)
            {
                AnalyticsEventManager.Instance.InitializeAnalyticsFromSave(this);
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
            
            // Decodes into the instance made in TryInit, so TryInit must run first. The key must
            // match the one TrySave encodes under.
            var success = await _serializer.TryDecode(_analyticsSaveData, "AnalyticsSaveData");
            if (success)
            {
                AnalyticsEventManager.Instance.InitializeAnalyticsFromSave(this);
            }
            else
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Save>(
                    $"Failed to decode AnalyticsSaveData with Strategy :{Strategy}; Settings are {Settings}");
            }

            return success;
        }

        public override void Unload()
        {
            // The null check skips the reset once Delete has cleared the data. The reset happens
            // before the base unload.
            _analyticsSaveData?.Reset();
            base.Unload();
        }

        public override async Task<bool> TrySave()
        {
            if (!await base.TrySave())
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>(
                    $"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            return await _serializer.TryEncode(_analyticsSaveData, "AnalyticsSaveData");
        }
    }
}
