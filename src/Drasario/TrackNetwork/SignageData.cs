/*
 * Holds a signage prefab with its side flag and time, and the placement parameters that select one
 * turn from a list.
 */
using System.Collections.Generic;
using Drasario.RoadGraph;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [System.Serializable]
    public class SignageData
    {
        public GameObject Model;
        public bool RightLocation = false;
        public float Time = 0.0f;
    }

    public struct SignageParameters
    {
        public Track Track;
        public int Index;
        /// <summary>
        /// Throws if Turns is null or Index is out of range.
        /// </summary>
        public SplineGraphTurn<RoadNode, RoadArc> Turn { get { return Turns[Index]; } }
        public bool RightLocation;
        public List<SplineGraphTurn<RoadNode, RoadArc>> Turns;
    }
}
