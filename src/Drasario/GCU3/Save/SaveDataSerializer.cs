/*
 * Base for serializers that load and store one save file at a fixed path, creating an encoder and
 * a decoder of the given serializer types. Subclasses implement TryDecode and TryEncode. They call
 * UpdateSaveReachability after every load and check CanEncode before writing, so a save is refused
 * while the last load could not reach the storage. Delete closes and drops both serializers.
 */
using System.Threading;
using System.Threading.Tasks;
using Drasario.Core.Savegame;
using Drasario.Common;
using Drasario.Core.Platforms;
using Drasario.Serialization;
using Drasario.Game.Save;

namespace Drasario.GCU3.Save
{
    public abstract class SaveDataSerializer<T_Encoder, T_Decoder> : IDeletable
        where T_Encoder : class, ISerializer
        where T_Decoder : class, ISerializer
    {
        protected string _localFilePath = string.Empty;
        protected T_Encoder _encoder;
        protected T_Decoder _decoder;

        private bool _saveUnreachable = false;

        public SaveDataSerializer(string localFilePath)
        {
            _localFilePath = localFilePath;
            // CreateInstance<T> needs a public parameterless constructor on each serializer type
            // and throws if there is none.
            _encoder = System.Activator.CreateInstance<T_Encoder>();
            _decoder = System.Activator.CreateInstance<T_Decoder>();
        }
        public virtual void Delete()
        {
            _encoder?.Close();
            _encoder = null;
            _decoder?.Close();
            _decoder = null;
        }
        public abstract Task<bool> TryDecode(ISaveData saveData, string key = "", CancellationToken cancellationToken = default);
        public abstract Task<bool> TryEncode(ISaveData saveData, string key = "");

        protected void UpdateSaveReachability(LoadResult loadResult)
        {
            // Only NotMounted and NotAvailable block saving. Any other result, Error included,
            // clears the flag again.
            _saveUnreachable = loadResult == LoadResult.NotMounted || loadResult == LoadResult.NotAvailable;
        }

        protected bool CanEncode()
        {
            // Before any load the flag is false, so encoding is allowed.
            if (_saveUnreachable == false)
            {
                return true;
            }

            IDrasarioLogger.LogWarning<Drasario.Game.GameTags.Save>($"Aborting the save of {_localFilePath} : the last load couldn't reach the storage, writing now would overwrite the existing save.");
            return false;
        }
    }
}
