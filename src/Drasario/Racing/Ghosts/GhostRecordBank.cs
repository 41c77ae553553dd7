/*
 * ScriptableObject asset holding a race name and a list of ghost entries. Each entry pairs a long
 * time value with a path string and an inspector-only description. Initialize sets the name,
 * AddGhost appends entries without checking for duplicates, and GetGhosts exposes the same list
 * read-only.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Ghosts
{
    [UseVisualElements]
    public class GhostRecordBank : ScriptableObject
    {
        [Serializable]
        public class GhostRecordData
        {
            [SerializeField]
            private long _time = default;

            [SerializeField]
            private string _path = default;

            [SerializeField, TextArea(2, 100)]
            private string _description = default;



            public long Time
            {
                get => _time;
            }

            public string Path
            {
                get => _path;
            }



            public GhostRecordData(long time, string path)
            {
                _time = time;
                _path = path;
            }
        }



        [SerializeField]
        private string _raceName = string.Empty;

        [SerializeField]
        private List<GhostRecordData> _ghostData = new List<GhostRecordData>();



        public void Initialize(string raceName)
        {
            _raceName = raceName;
        }

        public void AddGhost(GhostRecordData ghostData)
        {
            _ghostData.Add(ghostData);
        }

        public IReadOnlyList<GhostRecordData> GetGhosts()
        {
            return _ghostData;
        }
    }
}
