/*
 * Serializable playlist settings: a clip list with loop and shuffle flags, which
 * MusicManager.PushPlaylist passes on when pushing, plus a flag for avoiding repeats.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.Core.Audio
{
    [Serializable]
    public class MusicPlaylist
    {
        [SerializeField] private List<AudioClip> _clips = new List<AudioClip>();
        [SerializeField] private bool _loop = true;
        [SerializeField] private bool _shuffle = false;
        [SerializeField] private bool _avoidSameClipTwice = false;
        
        public List<AudioClip> Clips => _clips;
        public bool Loop => _loop;
        public bool Shuffle => _shuffle;
        public bool AvoidSameClipTwice => _avoidSameClipTwice;

        public bool IsEmpty
        {
            get
            {
                // Also empty when every entry is null, for example [null, null], so PushPlaylist
                // refuses it.
                return _clips.Count == 0 || !_clips.Exists(clip => clip != null);
            }
        }
    }
}
