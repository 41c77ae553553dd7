/*
 * A quality setting exposing one serialized flag that chooses whether the physics simulation runs
 * multithreaded; the flag defaults to true.
 */
using Drasario.Common.Quality;
using UnityEngine;

namespace Drasario.Physics.Quality
{
    public class PhysicsSimulationQuality : Common.Quality.Quality
    {
        public bool IsSimulationMultithreaded
        {
            get { return _isSimulationMultithreaded; }
        }

        [Tooltip("True if the simulation should be multithreaded. You better not multithread the physics simulation on devices with just a few workers.")]
        [SerializeField]
        private bool _isSimulationMultithreaded = true;
    }
}
