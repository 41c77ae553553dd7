namespace Drasario.Racing.Game.VehiclesPlacement
{
    using UnityEngine;

    /// <summary>
    /// Settings for a two-column grid: cars alternate sides of the road centre and step back a
    /// fixed distance from the start checkpoint.
    /// </summary>
    public class StaggeredRowRaceVehiclesPlacementSettings : IRaceVehiclesPlacementSettings
    {
        /// <summary>
        /// Used as the magnitude of each car's sideways offset. The sign comes from the placement
        /// order and rank parity.
        /// </summary>
        [SerializeField]
        [Tooltip("The lateral deviation of the placement relative to the center of the road. It needs to be positive.")]
        float _centerRoadLateralDeviation = 1.0f;
        /// <summary>
        /// Multiplied by the racer index. With 5 and an offset of 0, rank 3 is placed 15 units
        /// behind the start checkpoint.
        /// </summary>
        [SerializeField]
        [Tooltip("The distance between cars on the axe of the road. It needs to be positive.")]
        float _longitudinalDistanceBetweenVehicles = 5.0f;
        /// <summary>
        /// Specifies which side to start the placement with.
        /// </summary>
        [SerializeField, Header("Staggered row placement parameters")]
        [Tooltip("Specifies which side to start the placement with.")]
        PlacementOrderType _placementOrderType;
        [SerializeField]
        [Tooltip("The minimum distance of the placement from the road sides. It needs to be positive.")]
        float _minimumDistanceFromRoadLimits = 1.0f;
        /// <summary>
        /// Added before the per-rank spacing, so it shifts the whole grid along the road.
        /// </summary>
        [SerializeField]
        [Tooltip("The initial longitudinal offset from the start checkpoint.")]
        float _longitudinalStartCheckpointOffset = 0.0f;
        /// <summary>
        /// Passed negated to the racing line traversal, so the walk goes backward from the start
        /// checkpoint to find where the path search begins.
        /// </summary>
        [SerializeField]
        [Tooltip("The max distance to traverse the racing line in reverse (from the start checkpoint) in order to generate a path from the road graph.")]
        float _maxRacingLineTraversalDistance = 100.0f;

        public float CenterRoadLateralDeviation
        {
            get { return _centerRoadLateralDeviation; }
        }

        public float LongitudinalDistanceBetweenVehicles
        {
            get { return _longitudinalDistanceBetweenVehicles; }
        }

        public float MinimumDistanceFromRoadLimits
        {
            get { return _minimumDistanceFromRoadLimits; }
        }

        public PlacementOrderType PlacementOrder
        {
            get { return _placementOrderType; }
        }

        public float LongitudinalStartCheckpointOffset
        {
            get { return _longitudinalStartCheckpointOffset; }
        }

        public float MaxRacingLineTraversalDistance
        {
            get { return _maxRacingLineTraversalDistance; }
        }

        public override IRaceVehiclesPlacer CreatePlacer()
        {
            return new StaggeredRowRaceVehiclesPlacer(this);
        }

        /// <summary>
        /// Specifies the lateral deviation placement order type on the road.
        /// </summary>
        public enum PlacementOrderType : byte
        {
            /// <summary>
            /// Start with a left lateral offset for the first vehicle on the road.
            /// </summary>
            StartLeft,

            /// <summary>
            /// Start with a right lateral offset for the first vehicle on the road.
            /// </summary>
            StartRight,
        }
    }
}
