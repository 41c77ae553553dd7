/*
 * Scriptable asset pairing a lane speed, 1 by default, with the traffic car pattern used to spawn
 * vehicles.
 */
using UnityEngine;

namespace Drasario.GCU3.Traffic
{
    public sealed class TrafficCarLane : ScriptableObject
    {
        public float LaneSpeed => _laneSpeed;
        public TrafficCarPattern Pattern => _pattern;
        
        [SerializeField] private float _laneSpeed = 1.0f;
        [SerializeField][Header("Vehicle Spawning")] private TrafficCarPattern _pattern;
    }
}
