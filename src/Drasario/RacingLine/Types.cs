/*
 * Declares shared types for the racing line code: intersection-state and event enums, the contract
 * of a component that builds and queries racing lines, and the data a racing line user supplies.
 * It also declares the delegate used to raise racing line events.
 */
using UnityEngine;

namespace Drasario.RacingLine
{
    public enum CheckpointIntersectionState
    {
        None,
        Ahead,
        Behind,
        Intersection,
        /// <summary>
        /// As the last member, its value 4 equals the number of states before it.
        /// </summary>
        Count
    }

    public enum EventType
    {
        StartWrongWay, StopWrongWay, LeaveMainWay, RecoverMainWay, BlockCrossed, LeaveWidthLimit, RecoverWidthLimit, CheckpointCrossed
    }

    public interface IRacingLineComponent
    {
        #region Properties

        bool Clear { get; set; }

        bool IsRacingLineInitialized { get; }

        RacingLine RacingLine { get; set; }

        RacingLine ReversedRacingLine { get; }

        RacingLineBuilder RacingLineBuilder { get; }

        RacingLineBuilder ReversedRacingLineBuilder { get; }

        float RacingLineItemsPerMeter { get; set; }

        float RacingLineItemsPerMeterInRoundabout { get; set; }

        float RacingLineItemsPerMeterInIndeformableBlock { get; set; }

        #endregion Properties

        #region Methods

        System.Collections.IEnumerator ComputeRacingLineCoroutine(bool noRacingLineOptimization = false, bool onlyComputeShortestPath = false);

        RacingLineAnalyzer CreateRacingLineAnalyzer(Vector3 initialPosition, Vector3 initialDirection);

        void Initialise(RacingLineItem firstCheckpointItem);

        void InitializeOrComputeRacingLine();

        System.Collections.IEnumerator InitializeOrComputeRacingLineCoroutine();

        void Reset();

        /// <summary>
        /// racingLineDistance and lerpCoefficient are passed by ref, so callers supply the current
        /// values and may receive updated ones.
        /// </summary>
        bool TryGetItem(float extrapolationTime, Vector3 initialPosition, Vector3 initialDirection, ref float racingLineDistance, out RacingLineItem item, ref float lerpCoefficient);

        bool TryGetItems(Vector3 initialPosition, Vector3 initialDirection, float deltaRacingLineDistance, out RacingLineItem[] items);

        #endregion Methods
    }

    public interface IRacingLineUser
    {
        #region Properties

        Vector3 Position { get; }

        Vector3 Velocity { get; }

        Vector3 Direction { get; }

        #endregion Properties

        #region Methods

        float GetSignedMinDistance(Plane plane, float directionSign, out float signedFrontDistance);

        Vector3 GetFarthestPosition(Vector3 direction);

        #endregion Methods
    }

    /// <summary>
    /// Count closes the list, so its value 3 equals the number of event kinds before it.
    /// </summary>
    public enum RacingLineBuilderEventType { StartComputing, ComputationCompleted, StopComputing, Count }

    /// <summary>
    /// Handlers receive the raising object and the EventType that occurred.
    /// </summary>
    public delegate void RacingLineEventHandler(object sender, EventType eventType);
}
