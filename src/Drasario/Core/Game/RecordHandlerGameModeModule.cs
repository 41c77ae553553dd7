/*
 * Lets a game mode module read and write binary step records through a RecordHandlerSystem.
 * Records come either from gzip-compressed files under Unity's streaming assets or from byte
 * arrays. At pre-start the module finds the mode's time handler and rewind modules and subscribes
 * its overridable callbacks; it drops the time subscription on stop and the rewind subscriptions
 * on Delete. Reading picks a step record handler by id, switches it out of writing and lets it
 * consume a BinaryDecoder, while writing has the handler serialize into a BinaryEncoder. Pause and
 * resume are passed on to the record handlers.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using System;
using System.IO;
using System.IO.Compression;

namespace Drasario.Core.Game
{
    /// <summary>
    /// Non-generic base, so callers can feed a record to a module without knowing its handler type;
    /// HandlerId picks the handler.
    /// </summary>
    public abstract class IRecordHandlerGameModeModule : IGameModeModule
    {
        public class HandlerIdAndScaling
        {
            public int HandlerId;
            public float HandlerScaling;
        };

        public IRecordHandlerGameModeModule(IGameMode gameMode)
            : base(gameMode)
        {
        }

        /// <summary>
        /// Returns whether the record was read. This declaration has no default version, so calls
        /// made through this type must pass one.
        /// </summary>
        public abstract bool TryReadRecord(Byte[] recordData, IRecordHandlerGameModeModule.HandlerIdAndScaling handlerIdAndScaling, byte recordVersion);
    };
    
    public class RecordHandlerGameModeModule<t_stepRecordHandler> : IRecordHandlerGameModeModule where t_stepRecordHandler : IStepRecordHandler
    {
        /// <summary>
        /// Default record version for the read and write methods of this class.
        /// </summary>
        private const byte RECORD_VERSION = (byte)1;

        private RecordHandlerSystem<t_stepRecordHandler> _recordHandlerSystem;
        public RecordHandlerSystem<t_stepRecordHandler> RecordHandlerSystem => _recordHandlerSystem;
        protected TimeHandlerGameModeModule _timeHandlerGameModeModule;
        private RewindGameModeModule _rewindModule;

        public RecordHandlerGameModeModule(IGameMode gameMode) :
            base(gameMode)
        {
            _recordHandlerSystem = new RecordHandlerSystem<t_stepRecordHandler>();
        }

        public override void Delete()
        {
            if (_rewindModule != null)
            {
                _rewindModule.RewindStarted -= OnRewindStarted;
                _rewindModule.RewindStopped -= OnRewindStopped;
                _rewindModule = null;
            }

            if (_recordHandlerSystem != null)
            {
                _recordHandlerSystem.StopAll();
                _recordHandlerSystem.Delete();
                _recordHandlerSystem = null;
            }

            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // The time handler is required: without it an error is logged and time updates never
            // arrive. The rewind module is optional.
            if (!GameMode.TryGetFirstModuleOfType(out _timeHandlerGameModeModule))
            {
                IDrasarioLogger.LogError<CoreTags.RecordHandler>("There is no TimeHandlerGameModeModule in this game mode");
            }

            GameMode.TryGetFirstModuleOfType(out _rewindModule);
            if (_rewindModule != null)
            {
                _rewindModule.RewindStarted += this.OnRewindStarted;
                _rewindModule.RewindStopped += this.OnRewindStopped;
            }

            if (_timeHandlerGameModeModule != null)
            {
                _timeHandlerGameModeModule.OnUpdateTimeHandler += this.OnUpdateTimeHandler;
            }
        }

        /// <summary>
        /// Only the time update subscription is removed here; the rewind subscriptions last until
        /// Delete.
        /// </summary>
        public override void OnGameModeStop()
        {
            if (_timeHandlerGameModeModule != null)
            {
                _timeHandlerGameModeModule.OnUpdateTimeHandler -= this.OnUpdateTimeHandler;
            }
        }

        protected virtual void OnUpdateTimeHandler(float deltaTime)
        {
        }

        protected virtual void OnRewindStarted()
        {
        }

        protected virtual void OnRewindStopped()
        {
        }

        /// <summary>
        /// Loads the file asynchronously, gunzips it and decodes it into the handler. It returns
        /// false and logs when the loaded data is null, or when the load, decompression or decoding
        /// throws.
        /// </summary>
        public async Task<bool> TryReadRecordAsync(string recordRelativePath, IRecordHandlerGameModeModule.HandlerIdAndScaling handlerIdAndScaling, byte recordVersion = RECORD_VERSION)
        {
            int handlerId = handlerIdAndScaling.HandlerId;

            var handler =
                GetStepRecordHandler(handlerId);

            // The handler is switched out of writing before the same Serialize method consumes the
            // decoder.
            handler.Write = false;

            var filePath =
                RecordHandlerGameModeModuleHelper.GetPlatformDependantRecordAbsolutePath(recordRelativePath);

            Task<byte[]> data = LocalFileManager.LoadStreamedRawDataAtPathAsync(filePath);

            try
            {
                var compressedData = await data;
                if (compressedData != null)
                {
                    BinaryDecoder decoder =
                        new BinaryDecoder(RecordHandlerGameModeModuleHelper.Decompress(compressedData));

                    decoder.Open();
                    handler.Serialize(decoder, recordVersion);
                    decoder.Close();

                    return true;
                }

                IDrasarioLogger.LogError<CoreTags.RecordHandler>(GetType().Name, " compressedData from file " + filePath + " is null!");

                return false;
            }
            catch (Exception exception)
            {
                IDrasarioLogger.LogError<CoreTags.RecordHandler>(GetType().Name, " loading streamed raw data at path " + filePath + " failed with exception: " + exception);
                return false;
            }
        }


        /// <summary>
        /// Synchronous variant for data already in memory and not compressed. Nothing is caught
        /// here, so decoding errors reach the caller.
        /// </summary>
        public override bool TryReadRecord(Byte[] recordData, IRecordHandlerGameModeModule.HandlerIdAndScaling handlerIdAndScaling, byte recordVersion = RECORD_VERSION)
        {
            int handlerId = handlerIdAndScaling.HandlerId;

            var handler =
                GetStepRecordHandler(handlerId);

            handler.Write = false;

            BinaryDecoder decoder =
                new BinaryDecoder(recordData);

            decoder.Open();
            handler.Serialize(decoder, recordVersion);
            decoder.Close();

            return true;
        }

        /// <summary>
        /// Encodes the selected handler's content with the given version and returns the
        /// uncompressed bytes, taken before the encoder is closed.
        /// </summary>
        public byte[] GetRecordData(IRecordHandlerGameModeModule.HandlerIdAndScaling handlerIdAndScaling, byte recordVersion = RECORD_VERSION)
        {
            int handlerId = handlerIdAndScaling.HandlerId;

            var handler =
                GetStepRecordHandler(handlerId);

            BinaryEncoder encoder =
                new BinaryEncoder();

            encoder.Open();
            handler.Serialize(encoder, recordVersion);
            Byte[] recordData = encoder.ToArray();
            encoder.Close();

            return recordData;
        }

        /// <summary>
        /// Record handlers pause before the base module does and resume after it, in mirror order.
        /// </summary>
        public override void OnGameModePaused()
        {
            _recordHandlerSystem.PauseAll();
            base.OnGameModePaused();
        }

        public override void OnGameModeResumed()
        {
            base.OnGameModeResumed();
            _recordHandlerSystem.ResumeAll();
        }

        /// <summary>
        /// Looks the handler up by id in the system and casts it to IStepRecordHandler.
        /// </summary>
        protected IStepRecordHandler GetStepRecordHandler(int handlerId)
        {
            return (IStepRecordHandler)_recordHandlerSystem.Get(handlerId);
        }
    }

    public static class RecordHandlerGameModeModuleHelper
    {
        /// <summary>
        /// Joins Unity's streaming assets folder, the platform's separator and the relative path,
        /// then normalizes the result. For example, Records/run.rec becomes the streaming assets
        /// path, a separator, and Records/run.rec.
        /// </summary>
        public static string GetPlatformDependantRecordAbsolutePath(string recordRelativePath)
        {
            System.Text.StringBuilder finalFilePath = new System.Text.StringBuilder();
            finalFilePath.Clear();
            finalFilePath.Append(UnityEngine.Application.streamingAssetsPath);
            finalFilePath.Append(System.IO.Path.DirectorySeparatorChar);
            finalFilePath.Append(recordRelativePath);

            return Paths.NormalizePath(finalFilePath.ToString());
        }

        /// <summary>
        /// Gunzips the whole input in memory and returns the decompressed bytes; data that is not
        /// valid gzip makes GZipStream throw.
        /// </summary>
        public static Byte[] Decompress(Byte[] compressedData)
        {
            using (var compressedStream = new MemoryStream(compressedData))
            using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
            using (var resultStream = new MemoryStream())
            {
                zipStream.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }
    }
}
