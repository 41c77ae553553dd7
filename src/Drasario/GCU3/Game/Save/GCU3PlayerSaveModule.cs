/*
 * Keeps one player save payload through the save module lifecycle. Init creates an empty payload,
 * New fills it through the settings and saves it at once, and Load and Save run the base step
 * first and then decode or encode the payload under one fixed key. Unload resets the payload and
 * Delete drops it.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Game;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    public sealed partial class GCU3PlayerSaveModule : 
        ISaveModule<GCU3PlayerSaveModuleSettings>
    {
        public GCU3PlayerSaveData PlayerSaveData => _playerSaveData;

        public override void Delete()
        {
            // After Delete, PlayerSaveData is null until TryInit runs again.
            _playerSaveData = null;
            base.Delete();
        }

        public override async Task<bool> TryInit()
        {
            var r = await base.TryInit();
            
            // The payload is created even when base init fails; only the base result is returned.
            _playerSaveData = new GCU3PlayerSaveData();
            
            return r;
        }

        public override async Task<bool> TryNew()
        {
            var rBase = await base.TryNew();

            // Runs whatever the base result, and by ref so the settings may replace the instance.
            Settings.CreateNew(
                ref _playerSaveData);

            // Saves only after a successful base step, so the result is true only if both succeed.
            if (rBase)
            {
                var thisR = rBase;
                var newR = await TrySave();
                rBase = thisR && newR;
            }

            return rBase;
        }

        public override async Task<bool> TryLoad()
        {
            if (!await base.TryLoad())
            {
                IDrasarioLogger.Log<GameTags.Save>(
                    $"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            return await _serializer.TryDecode(
                _playerSaveData, GCU3PLAYER_SAVE_KEY);
        }

        public override void Unload()
        {
            base.Unload();
            
            // The payload may already be null after Delete.
            _playerSaveData?.Reset();
        }

        public override async Task<bool> TrySave()
        {
            if (!await base.TrySave())
            {
                IDrasarioLogger.Log<GameTags.Save>(
                    $"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            return await _serializer.TryEncode(
                _playerSaveData, GCU3PLAYER_SAVE_KEY);
        }
    }
}
