/*
 * Stores a save as JSON text through SavegameWriter, with the same load, reachability and save
 * guards as the binary variant. The encoder writes into a StringBuilder owned by this instance and
 * attached in the constructor. TryEncode clears that builder before every encode and again after a
 * write attempt. Delete drops the builder before the base class closes and drops the encoder and
 * decoder.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Core.Savegame;
using Drasario.Common;
using Drasario.Core.Platforms;
using Drasario.Serialization;
using Drasario.Game.Save;
using Drasario.Game;

namespace Drasario.GCU3.Save
{
    public sealed class SaveDataSerializerJSON : SaveDataSerializer<JsonEncoder, FastJsonDecoder>
    {
        private StringBuilder _encoderBuilder;
        public SaveDataSerializerJSON(string localFilePath) : base(localFilePath)
        {
            // The encoder's output accumulates in this builder, so the builder must be empty
            // before each encode or text from an earlier save would be mixed in.
            _encoderBuilder = new StringBuilder();
            _encoder.Builder = _encoderBuilder;
        }
        public override void Delete()
        {
            // Once the builder is null, the null-conditional Clear in TryEncode skips it.
            _encoderBuilder = null;
            base.Delete();
        }

        public override async Task<bool> TryDecode(ISaveData saveData, string key = "", CancellationToken cancellationToken = default)
        {
            string content = string.Empty;
            LoadResult loadResult = LoadResult.Error;

            try
            {
                if (SavegameWriter.Instance.HandleAsync)
                {
                    // Async path: the string load returns both the result and the loaded text.
                    var loadResultAsync = await SavegameWriter.Instance.LoadStringAsync(_localFilePath);
                    loadResult = loadResultAsync.LoadResult;
                    content = loadResultAsync.LoadOutput;
                }
                else
                {
                    // Sync path: the string overload of Load fills content by ref.
                    loadResult = SavegameWriter.Instance.Load(ref content, _localFilePath);
                }

                switch (loadResult)
                {
                    case LoadResult.Success:
                        // A decode failure logs the full JSON content and turns the result into
                        // Error. That failure does not block saving.
                        if (FastJsonDecoder.SerializeAll(_decoder, content, ref saveData, key) == false)
                        {
                            IDrasarioLogger.LogError<GameTags.Save>(
                                "Issue while trying to decode JSON " + _localFilePath + ". Check formatting. Full JSON = " + content + "."
                            );
                            loadResult = LoadResult.Error;
                        }
                        // Clears the decoder's Data after every Success load, whether decoding
                        // worked or not.
                        _decoder.Data = null;
                        break;

                    //Exception while loading save.
                    case LoadResult.Error:
                    // Non-Success results are logged and kept unchanged. NotMounted or
                    // NotAvailable then make UpdateSaveReachability block saving until a later
                    // load clears the flag.
                    default:
                        IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to load player save from file {_localFilePath}. Result was {loadResult}.");
                        break;
                }
            }
            catch (Exception ex)
            {
                IDrasarioLogger.LogError<GameTags.Save>(GetType().Name, $"Exception while decoding save. Full ex : {ex}");
                loadResult = LoadResult.Error;
            }
            // Called on every path, including after an exception, which records Error and
            // re-enables saving.
            UpdateSaveReachability(loadResult);
            return loadResult == LoadResult.Success;
        }

        public override async Task<bool> TryEncode(ISaveData saveData, string key = "")
        {
            // The storage check runs before CanEncode, so without local storage the method returns
            // false without touching the reachability state.
            if(DeviceHelper.HasLocalStorage() == false)
            {
                IDrasarioLogger.LogWarning<GameTags.Save>("No local Storage. Abort local encoding");
                return false;
            }

            if(CanEncode() == false)
            {
                return false;
            }

            SaveResult saveResult = SaveResult.Error;
            try
            {
                // Empties the builder before encoding so this save starts from clean output.
                _encoderBuilder?.Clear();
                // On an encode failure nothing is written and saveResult stays Error, so the
                // method returns false.
                if (JsonEncoder.SerializeAll(_encoder, ref saveData, key, out var serializedSaveData) == false)
                {
                    IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to encode JSON {_localFilePath}. Check formatting.");
                }
                else
                {
                    if (SavegameWriter.Instance.HandleAsync)
                    {
                        saveResult = await SavegameWriter.Instance.SaveAsync(serializedSaveData, _localFilePath);
                    }
                    else
                    {
                        saveResult = SavegameWriter.Instance.Save(serializedSaveData, _localFilePath);
                    }

                    // Clears the builder after a successful encode. Output left by a failed or
                    // throwing encode is cleared before the next encode starts.
                    _encoderBuilder.Clear();
                    // A failed write is only logged as a warning and is reported through the false
                    // return.
                    if (saveResult != SaveResult.Success)
                    {
                        IDrasarioLogger.LogWarning<GameTags.Save>($"Issue while trying to save player save to file {_localFilePath}. Result was {saveResult}.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed. If it is thrown before the write,
                // saveResult is still Error and the method returns false.
                IDrasarioLogger.LogError<GameTags.Save>(GetType().Name, $"Exception while attempting to serialize Json. Full Ex {ex}");
            }
            return saveResult == SaveResult.Success;
        }
    }
}
