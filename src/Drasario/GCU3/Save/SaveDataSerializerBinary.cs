/*
 * Stores a save as bytes through SavegameWriter, using its async or sync calls depending on
 * HandleAsync. TryDecode loads the bytes and decodes them into saveData. It then records storage
 * reachability and returns true only when both steps succeed. TryEncode stops early when there is
 * no local storage or when the last load could not reach the storage. Otherwise it encodes
 * saveData and writes it to the same path.
 */
using System;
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
    public class SaveDataSerializerBinary : SaveDataSerializer<BinaryEncoder, BinaryDecoder>
    {
        public SaveDataSerializerBinary(string localFilePath) : base(localFilePath) { }

        public override async Task<bool> TryDecode(ISaveData saveData, string key = "", CancellationToken cancellationToken = default)
        {
            // Empty default. The sync Load replaces it through ref, and the async branch assigns
            // its output.
            byte[] content = new byte[] { };
            // Stays Error only if neither load call assigns a result. Any exception
            // replaces it with Error, which does not block later saves.
            LoadResult loadResult = LoadResult.Error;
            try
            {
                if (SavegameWriter.Instance.HandleAsync)
                {
                    var loadResultAsync = await SavegameWriter.Instance.LoadByteAsync(_localFilePath, cancellationToken);
                    loadResult = loadResultAsync.LoadResult;
                    content = loadResultAsync.LoadOutput;
                }
                else
                {
                    // Sync path: the byte overload of Load fills content and returns the result.
                    loadResult = SavegameWriter.Instance.Load(ref content, _localFilePath);
                }

                switch (loadResult)
                {
                    case LoadResult.Success:
                        // Data read successfully but undecodable becomes Error, so
                        // TryDecode returns false while saving stays allowed.
                        if (BinaryDecoder.SerializeAll(_decoder, content, ref saveData, key) == false)
                        {
                            IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to decode Binary {_localFilePath}. Check formatting. Full Binary = {content}.");
                            loadResult = LoadResult.Error;
                        }
                        // The decoder's Data is cleared after every Success load, whether decoding
                        // worked or not.
                        _decoder.Data = null;
                        break;

                    //Exception while loading save.
                    case LoadResult.Error:
                    // Any non-Success result is only logged and kept as is. A NotMounted result
                    // therefore reaches UpdateSaveReachability unchanged and blocks the next
                    // TryEncode.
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
            // Runs after the catch, so the flag is updated on every path, including exceptions.
            UpdateSaveReachability(loadResult);
            return loadResult == LoadResult.Success;
        }

        public override async Task<bool> TryEncode(ISaveData saveData, string key = "")
        {
            // The storage check comes before CanEncode, so on a device without local storage the
            // reachability warning is never logged.
            if(DeviceHelper.HasLocalStorage() == false)
            {
                IDrasarioLogger.LogWarning<GameTags.Save>("No local Storage. Abort local encoding");
                return false;
            }

            if(CanEncode() == false)
            {
                return false;
            }

            // Stays Error when encoding fails or throws, so any of those cases returns false.
            SaveResult saveResult = SaveResult.Error;
            try
            {
                // If encoding fails, nothing is written and saveResult stays Error, so the method
                // returns false.
                if (BinaryEncoder.SerializeAll(_encoder, ref saveData, key, out var serializedSaveData) == false)
                {
                    IDrasarioLogger.LogError<GameTags.Save>($"Issue while trying to encode Binary {_localFilePath}. Check formatting.");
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

                    // A write that does not succeed is only logged as a warning. The false return
                    // is the caller's signal.
                    if (saveResult != SaveResult.Success)
                    {
                        IDrasarioLogger.LogWarning<GameTags.Save>($"Issue while trying to save player save to file {_localFilePath}. Result was {saveResult}.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from encoding or writing are logged and swallowed. saveResult keeps
                // the value it had, so a throw before the write returns false.
                IDrasarioLogger.LogError<GameTags.Save>(GetType().Name, $"Exception while attempting to serialize Binary. Full Ex {ex}");
            }
            return saveResult == SaveResult.Success;
        }
    }
}
