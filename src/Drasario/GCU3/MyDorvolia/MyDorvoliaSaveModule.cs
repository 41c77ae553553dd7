/*
 * Tracks whether the MyDorvolia window has been shown and persists that flag. Load and save first
 * run the base module's step. If that step fails, the failure is logged with the strategy and
 * settings and this module's own data is skipped. Otherwise the data is decoded into, or encoded
 * from, the existing object under the key MyDorvoliaSaveData. TryInit and TryNew create that
 * object, so one of them must run before loading.
 */
namespace Drasario.GCU3.MyDorvolia
{
    using System.Threading.Tasks;
    using Drasario.Common;
    using Drasario.GCU3.Game.Save;
    using Drasario.GCU3.Save;

    public sealed partial class MyDorvoliaSaveModule : ISaveModule<GCU3MyDorvoliaSaveModuleSettings>
    {
        /// <summary>
        /// Sets the flag and saves at once; callers are not told whether the save succeeded.
        /// </summary>
        public async Task MarkMyDorvoliaWindowViewed()
        {
            _myDorvoliaSaveData.MarkMyDorvoliaWindowViewed();
            await TrySave();
        }

        public bool HasDisplayedMyDorvoliaWindow()
        {
            return _myDorvoliaSaveData.HasDisplayedMyDorvoliaWindow;
        }

        public override void Delete()
        {
            _myDorvoliaSaveData = null;
            base.Delete();
        }

        public override async Task<bool> TryInit()
        {
            var result = await base.TryInit();
            _myDorvoliaSaveData = new();

            return result;
        }

        /// <summary>
        /// Fresh data is saved right away, but the returned value reflects only the base step.
        /// </summary>
        public override async Task<bool> TryNew()
        {
            var result = await base.TryNew();
            _myDorvoliaSaveData = new();
            await TrySave();

            return result;
        }

        public override async Task<bool> TryLoad()
        {
            var loadBaseResult = await base.TryLoad();
            if (!loadBaseResult)
            {
                IDrasarioLogger.Log<GCU3Tags.MyDorvolia>($"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");

                return false;
            }
            return await _serializer.TryDecode(_myDorvoliaSaveData, "MyDorvoliaSaveData");
        }

        public override void Unload()
        {
            _myDorvoliaSaveData?.Reset();
            base.Unload();
        }

        public override async Task<bool> TrySave()
        {
            var saveBaseResult = await base.TrySave();
            if (!saveBaseResult)
            {
                IDrasarioLogger.Log<GCU3Tags.MyDorvolia>($"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");

                return false;
            }
            return await _serializer.TryEncode(_myDorvoliaSaveData, "MyDorvoliaSaveData");
        }
    }
}
