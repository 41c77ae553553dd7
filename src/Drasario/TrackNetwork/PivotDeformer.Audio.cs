/*
 * Pivot deformer for audio-flagged models. It claims them, and once the pivot placement has been
 * computed, hands position, rotation and scale to a TrackAudioManager together with the block and
 * the model.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class AudioDeformer : PivotDeformer
    {
        private TrackAudioManager _audioManager;

        public TrackAudioManager AudioManager
        {
            get { return _audioManager; }
            set { _audioManager = value; }
        }

        public override void Create(Track track)
        {
            base.Create(track);

            // Outside editor mode the manager is fetched from the track or added to it. In the
            // editor it stays null unless set through AudioManager, and Deform then does nothing.
            if (!TrackTools.EditorMode)
            {
                _audioManager = track.GetOrAddComponent<TrackAudioManager>();
            }
        }

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.Audio)
            {
                addModel = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns null for extra parts, for models without a bank name, and for bank names with no
        /// audio locator; otherwise it returns the locator's model object.
        /// </summary>
        public static GameObject GetAudioModel(BlockModel model, Track track)
        {
            if (model.DeformPart == DeformPart.Extra)
            {
                return null;
            }

            var bankName = model.BankName;
            if (string.IsNullOrEmpty(bankName))
            {
                return null;
            }

            var locator = track.Environment.Audio.GetLocator(bankName);
            if (locator == null)
            {
                return null;
            }

            return locator.Model;
        }

        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (_audioManager != null)
            {
                _audioManager.TryAddAudioSources(Block, model, position, rotation, scale);
            }
        }
    }
}
