/*
 * Persists onboarding save data as a JSON file in local storage, through SavegameWriter's async or
 * sync API depending on HandleAsync. The file path is built lazily from the strategy and cached
 * until Unload. TryLoad decodes into the shared save data object, and TrySave encodes that object
 * through a reused StringBuilder. A missing file is not logged as an error but still makes TryLoad
 * return false.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Platforms;
using Drasario.Core.Savegame;
using Drasario.Game.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Game.OnBoarding
{
    public abstract class IOnBoardingSaveModule : IRuntimeSaveModule
    {
        /// <summary>
        /// Base file name; ".json" is appended and the strategy formats it into the local path.
        /// </summary>
        private static readonly string ONBOARDING_SAVE_FILE = "OnBoarding";
        public OnBoardingSaveData SaveData => _saveData;
        private OnBoardingSaveData _saveData = new OnBoardingSaveData();

        private string _localFilePath;
        private FastJsonDecoder _decoder;
        private JsonEncoder _encoder;
        /// <summary>
        /// Owned by the encoder for its output and cleared after each write attempt.
        /// </summary>
        private StringBuilder _encoderBuilder = new StringBuilder();

        public IOnBoardingSaveModule(in ISaveStrategy strategy) : base(strategy)
        {
            _encoder = new JsonEncoder(_encoderBuilder, false);
            _decoder = new FastJsonDecoder();
        }

        public override void Delete()
        {
            // Unload resets the data and path first, then the data, decoder and encoder are
            // released.
            Unload();

            _saveData?.Delete();
            _saveData = null;
            _decoder = null;
            _encoder?.Close();
            _encoder = null;
            _encoderBuilder = null;
            base.Delete();
        }

        public override async Task<bool> TryNew()
        {
            // Always succeeds and leaves the in-memory data as it is.
            return await Task.FromResult(true);
        }

        public override async Task<bool> TryLoad()
        {
            // Returns false without touching the data when the device has no local storage.
            if (!DeviceHelper.HasLocalStorage())
                return false;
            
            bool _success = false;

            _localFilePath ??= Strategy.FormatLocalPath($"{ONBOARDING_SAVE_FILE}.json");

            string _data = string.Empty;

            LoadResult _result;
            if(SavegameWriter.Instance.HandleAsync)
            {
                IAsyncLoadResult<string> _loadResult = await SavegameWriter.Instance.LoadStringAsync(_localFilePath);
                _result = _loadResult.LoadResult;
                _data = _loadResult.LoadOutput;
            }
            else
            {
                _result         = SavegameWriter.Instance.Load(ref _data, _localFilePath);
            }

            switch (_result)
            {
                case LoadResult.Success:
                    // decode if possible
                    if (!_decoder.SerializeAll(_data, ref _saveData))
                    {
                        IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to decode JSON {_localFilePath}. Check formatting. Full JSON = {_data}.");
                        // A decode failure is turned into Error, so TryLoad returns false even
                        // though the file was read.
                        _result = LoadResult.Error;
                    }
                    // Drops the decoder's reference to the decoded input.
                    _decoder.Data = null;
                    break;
                case LoadResult.NoFile:
                    // A missing file is normal on first run, so nothing is logged, yet TryLoad
                    // still returns false.
                    break;
                default:
                    IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to load OnBoarding data from file {_localFilePath}. Result was {_result}.");
                    break;
            }

            _success = _result == LoadResult.Success;

            return _success;
        }

        public override void Unload()
        {
            // Resets the data and forgets the path, so the next load or save formats the path
            // again.
            SaveData?.Reset();
            _localFilePath = null;
        }

        public override async Task<bool> TrySave()
        {
            if (!DeviceHelper.HasLocalStorage())
                return false;

            string _encodedData           = default;
            bool _success                   = false;
            // Starts as Error, so if encoding fails TrySave returns false without writing.
            SaveResult _result = SaveResult.Error;
            if (_encoder.SerializeAll(ref _saveData, ref _encodedData))
            {
                _localFilePath ??= Strategy.FormatLocalPath($"{ONBOARDING_SAVE_FILE}.json");

                if(SavegameWriter.Instance.HandleAsync)
                    _result = await SavegameWriter.Instance.SaveAsync(_encodedData, _localFilePath);
                else
                    _result = SavegameWriter.Instance.Save(_encodedData, _localFilePath);

                // Clears the builder after the write so the next encode starts empty.
                _encoderBuilder.Clear();
                if (_result != SaveResult.Success)
                {
                    IDrasarioLogger.LogWarning<GameTags.Save>($"Issue while trying to save OnBoarding to file {_localFilePath}. Result was {_result}.");
                }
            }
            else
            {
                IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to encode JSON {_localFilePath}. Check formatting.");
            }

            _success = _result == SaveResult.Success;

            return _success;
        }
    }
}
