using System;
using System.ComponentModel;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using FMODUnity;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Represent an <see cref="PlayableAsset"/> in the Timeline. This is a variant of the <see cref="GCU3MusicCommandsAsset"/>, for which specific commands are overriden, to play a single music event to the top or a layer.
    /// </summary>
    [Serializable]
    [DisplayName("Music Player")]
    [UseVisualElements]
    [HelpURL("https://docs.example/wiki/spaces/GCU3/pages/4050518030/GCU3MusicManager")]
    public class GCU3MusicPlayableAsset : PlayableAsset, ITimelineClipAsset, IGCU3MusicPlayableAsset
    {
        #region Private fields

        [SerializeField]
        [MusicManagerEvent]
        private EventReference _event;

        [SerializeField] 
        [Drasario.Core.Audio.FMOD.FMODParameters(nameof(_event))] 
        private Drasario.Core.Audio.FMOD.FMODParametersApplier _parametersApplier = new Drasario.Core.Audio.FMOD.FMODParametersApplier();

        [SerializeField]
        [Range(byte.MinValue, byte.MaxValue)] 
        private byte _layer = default;

        #endregion

        #region Properties

        public ClipCaps clipCaps => ClipCaps.None;

        #endregion

        #region Behaviour

        /// <summary>
        /// ClipCaps.None keeps clips from blending or looping, so each clip triggers one play and
        /// one stop.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            var playable = new GCU3MusicPlayableBehaviour(_event, _layer, _parametersApplier);
            return ScriptPlayable<GCU3MusicPlayableBehaviour>.Create(graph, playable);
        }

        #endregion
    }
}
