// Stand-in for the Unity engine (UnityEngine.Audio.AudioMixer, AudioMixerGroup, AudioMixerSnapshot): not the engine;
// no sound is mixed, but exposed parameters are held (SetFloat/GetFloat/ClearFloat) and the last snapshot is kept.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public enum AudioMixerUpdateMode { Normal = 0, UnscaledTime = 1 }

    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Params = new Dictionary<string, float>();
        readonly List<AudioMixerGroup> m_Groups = new List<AudioMixerGroup>();
        readonly List<AudioMixerSnapshot> m_Snapshots = new List<AudioMixerSnapshot>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioMixerUpdateMode updateMode { get; set; }
        public AudioMixerSnapshot currentSnapshot { get; internal set; }

        public bool SetFloat(string name, float value) { m_Params[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Params.TryGetValue(name, out value);
        public bool ClearFloat(string name) => m_Params.Remove(name);

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            var list = new List<AudioMixerGroup>();
            foreach (var g in m_Groups) if (subPath == null || g.name.Contains(subPath)) list.Add(g);
            return list.ToArray();
        }

        public AudioMixerSnapshot FindSnapshot(string name)
        {
            foreach (var s in m_Snapshots) if (s.name == name) return s;
            return null;
        }

        /// <summary>Stand-in helpers: adds a group or snapshot, as the mixer asset would hold it.</summary>
        public AudioMixerGroup AddGroup(string name) { var g = new AudioMixerGroup { name = name, m_Mixer = this }; m_Groups.Add(g); return g; }
        public AudioMixerSnapshot AddSnapshot(string name) { var s = new AudioMixerSnapshot { name = name, m_Mixer = this }; m_Snapshots.Add(s); return s; }

        public void TransitionToSnapshots(AudioMixerSnapshot[] snapshots, float[] weights, float timeToReach)
        {
            if (snapshots == null || snapshots.Length == 0) return;
            int best = 0;
            for (int i = 1; i < snapshots.Length && weights != null && i < weights.Length; i++) if (weights[i] > weights[best]) best = i;
            currentSnapshot = snapshots[best];
        }
    }

    public class AudioMixerGroup : Object
    {
        internal AudioMixer m_Mixer;
        public AudioMixer audioMixer => m_Mixer;
    }

    public class AudioMixerSnapshot : Object
    {
        internal AudioMixer m_Mixer;
        public AudioMixer audioMixer => m_Mixer;
        public void TransitionTo(float timeToReach) { if (m_Mixer != null) m_Mixer.currentSnapshot = this; }
    }
}
