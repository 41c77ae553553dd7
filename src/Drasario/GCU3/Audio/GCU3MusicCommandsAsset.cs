using System;
using System.Collections.Generic;
using System.ComponentModel;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Playables;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Represent an <see cref="PlayableAsset"/> in the Timeline. This is a generic object allowing to call Music events via the <see cref="GCU3MusicCommandsBehaviour"/>, with various overridable commands.
    /// </summary>
    [Serializable]
    [DisplayName("Music Commands")]
    [UseVisualElements]
    [HelpURL("https://docs.example/wiki/spaces/GCU3/pages/4050518030/GCU3MusicManager")]
    public class GCU3MusicCommandsAsset : PlayableAsset, IGCU3MusicPlayableAsset
    {
        #region Public types

        /// <summary>
        /// Generic interface leveraged by the <see cref="GCU3MusicCommandsAsset"/>
        /// </summary>
        public interface IMusicCommand
        {
            /// <summary>
            /// Returns whether the command succeeded; the timeline behaviour ignores the result.
            /// </summary>
            bool Do(in GCU3MusicManager manager);
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Optional commands: one runs when the clip starts playing, the other when it pauses or
        /// ends. Either may be null.
        /// </summary>
        [SerializeReference][SerializeReferenceDropdown] private IMusicCommand _actionAtPlay;
        [SerializeReference][SerializeReferenceDropdown] private IMusicCommand _actionAtPause;

        #endregion

        #region Behaviours

        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            var playable = new GCU3MusicCommandsBehaviour(_actionAtPlay, _actionAtPause);
            return ScriptPlayable<GCU3MusicCommandsBehaviour>.Create(graph, playable);
        }

        #endregion
    }

    /// <summary>
    /// Concrete <see cref="GCU3MusicCommandsAsset.IMusicCommand"/> object, leveraging the <see cref="GCU3MusicManager.TryStopMusic"/> method
    /// </summary>
    [Serializable]
    public sealed class StopMusicOnLayer : GCU3MusicCommandsAsset.IMusicCommand
    {
        #region Private fields

        [SerializeField] [Range(byte.MinValue, byte.MaxValue)] private byte _layer;

        #endregion

        #region <see cref="GCU3MusicCommandsAsset.IMusicCommand"/> implementation

        bool GCU3MusicCommandsAsset.IMusicCommand.Do(in GCU3MusicManager manager)
        {
            // Uses a fade-out stop.
            return manager.TryStopMusic(_layer);
        }

        #endregion
    }


    /// <summary>
    /// Concrete <see cref="GCU3MusicCommandsAsset.IMusicCommand"/> object, leveraging an array of <see cref="GCU3MusicCommandsAsset.IMusicCommand"/> to execute at once.
    /// </summary>
    [Serializable]
    public sealed class MultiCommands : GCU3MusicCommandsAsset.IMusicCommand
    {
        #region Private fields

        [SerializeReference][SerializeReferenceDropdown] private List<GCU3MusicCommandsAsset.IMusicCommand> _commands = new List<GCU3MusicCommandsAsset.IMusicCommand>();

        #endregion

        #region <see cref="GCU3MusicCommandsAsset.IMusicCommand"/> implementation

        /// <summary>
        /// Runs every non-null command even after one fails, and returns true only if all succeed.
        /// An empty list returns true.
        /// </summary>
        bool GCU3MusicCommandsAsset.IMusicCommand.Do(in GCU3MusicManager manager)
        {
            bool result = true;
            foreach (var command in _commands)
            {
                if (command is not null)
                {
                    result &= command.Do(manager);
                }
            }
            return result;
        }

        #endregion
    }
}
