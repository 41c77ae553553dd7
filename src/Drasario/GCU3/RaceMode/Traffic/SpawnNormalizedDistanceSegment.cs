/*
 * Immutable pair of normalized distances that bounds a spawn segment, where float.MaxValue at
 * either end marks that end as not yet set, as HasStartInitialized and HasEndInitialized test.
 */
namespace Drasario.GCU3.RaceMode.Traffic
{
    public class SpawnNormalizedDistanceSegment
    {
        public SpawnNormalizedDistanceSegment(float start, float end)
        {
            _startNormalizedDistance = start;
            _endNormalizedDistance = end;
        }

        public float Start => _startNormalizedDistance;
        public float End => _endNormalizedDistance;

        public bool HasStartInitialized() => _startNormalizedDistance != float.MaxValue;
        public bool HasEndInitialized() => _endNormalizedDistance != float.MaxValue;

        private float _startNormalizedDistance;
        private float _endNormalizedDistance;
    }
}
