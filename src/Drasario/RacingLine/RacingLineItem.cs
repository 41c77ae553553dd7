/*
 * Models one cross-section of a track: a left and a right edge, optional road sides beyond them,
 * and a coefficient that places the racing-line point between two inner effective edges. Items are
 * linked into a chain through PreviousItem and NextItem. Each item caches offsets, a
 * forward/up/right frame, widths and signed curvature and slope radii that depend on its
 * neighbours. Changes to edges, widths or offsets go through InitializeInternalData, and every
 * move of the point goes through UpdatePosition, which also refreshes both neighbours because
 * their caches read this item's point. On top of that cached state, the class walks the chain by
 * distance, finds the segment nearest to a point, groups curved runs into turns, and runs a
 * spring-damper step that slides each point sideways across the road.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Logger = Drasario.Common.Logger;

namespace Drasario.RacingLine
{
    /// <summary>
    /// Fields marked for serialization are persisted. The unmarked fields are links and caches that
    /// have to be rebuilt through InitializeInternalData and the Bind methods.
    /// </summary>
    [Serializable]
    public class RacingLineItem {
        // Version for save tracking
        internal static readonly int Version = 0;

        // Maximal iteration number
        internal static readonly int MaxRecursionLevel = 1000;

        // Maximal curvature radius
        public static readonly float MaxCurvatureRadius = 100000.0f;

        // Min/max coefficient (1% margin to avoid out of bound error because of compute inaccuracy)
        public static readonly float MinCoefficient = -0.01f;
        /// <summary>
        /// These only bound the range that InitializeInternalData derives, so a coefficient never
        /// goes more than 1% past an effective edge, even when the road sides would allow more. For
        /// example, a raw lower limit of -0.06 becomes -0.01.
        /// </summary>
        public static readonly float MaxCoefficient = 1.01f;

        // Serialized data
        [DtdSerializeField]
        [SerializeField]
        private int _version = -1;

        /// <summary>
        /// Item index. It is -1 until the public constructor or InitializeSerializedData sets it.
        /// The arc-based constructor leaves it at -1, while Set and Lerp copy it from another item.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private int _index = -1;
        /// <summary>
        /// Position of this item inside a multi-item group. Neighbours store it as their previous
        /// or next co-item index, and GetItem uses it to pick the matching member when links are
        /// rebuilt. The base GetItem ignores it and returns the item itself.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private int _coItemIndex = -1;

        /// <summary>
        /// Arc index and arc time are assigned only by the internal constructors, Set and Lerp. The
        /// public constructor keeps -1 for both.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private int _arcIndex = -1;
        [DtdSerializeField]
        [SerializeField]
        private float _arcTime = -1.0f;

        /// <summary>
        /// Serialized mirror of the previous link. SetPreviousItem copies the neighbour's
        /// CoItemIndex here, or -1 when the link is cleared, so that BindWithPreviousItem can find
        /// the same member again once the object references are gone.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private int _previousItemCoItemIndex = -1;
        /// <summary>
        /// Same mirror for the outgoing link. SetNextItem keeps it and BindWithNextItem reads it.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private int _nextItemCoItemIndex = -1;

        /// <summary>
        /// 0 puts the point on the effective left edge and 1 on the effective right edge, so the
        /// default 0.5 is the middle. Clamped writes use the range computed by
        /// InitializeInternalData, which can reach slightly past [0,1].
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private float _coefficient = 0.5f;

        /// <summary>
        /// Left edge of the drivable surface. The lateral axis _right runs from this point toward
        /// _rightPosition, and the left road side extends outward from here.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private Vector3 _leftPosition = Vector3.zero;
        /// <summary>
        /// Road side beyond the left edge. Every constructor and InitializeInternalData store it as
        /// an absolute value.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private float _leftRoadSideWidth;

        [DtdSerializeField]
        [SerializeField]
        private Vector3 _rightPosition = Vector3.zero;
        [DtdSerializeField]
        [SerializeField]
        private float _rightRoadSideWidth;

        /// <summary>
        /// Only stored, copied and compared in this class. No geometry here reads it.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private bool _isReversed;

        /// <summary>
        /// Selects how InitializeInternalData places the effective edges. When both flags are set,
        /// road sides as road takes priority over forbidden road sides.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private bool _roadSidesAsRoad;

        [DtdSerializeField]
        [SerializeField]
        private bool _forbiddenRoadSides;

        /// <summary>
        /// Half the vehicle width, 0 by default. It pulls the effective edges inward so that the
        /// whole vehicle body, not only its centre, stays inside the allowed width.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private float _vehicleHalfWidth;

        /// <summary>
        /// Extra clearance from walls. SetWallOffset keeps it non-negative.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private float _wallOffset;

        /// <summary>
        /// Written by TryComputeWeight and blended by Lerp. It is serialized, so it survives a
        /// save.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private float _weight;

        /// <summary>
        /// Plain flags set from outside the class. The position walks and the braking point
        /// searches read IsBrakingPoint.
        /// </summary>
        [DtdSerializeField]
        [SerializeField]
        private bool _isInTurn;

        [DtdSerializeField]
        [SerializeField]
        private bool _isBrakingPoint;

        // Precomputed data from items

        private RacingLineItem _previousItem;
        /// <summary>
        /// Neighbour links are not serialized. After loading, BindWithPreviousItem and
        /// BindWithNextItem rebuild them from the stored co-item indices.
        /// </summary>
        private RacingLineItem _nextItem;

        /// <summary>
        /// Group item that wraps this one after a merge, or null. The walks and nearest-position
        /// searches compare their limits and junction tests against it.
        /// </summary>
        private RacingLineItem _mainItem;

        /// <summary>
        /// When set, the Coefficient setter ignores writes. LockCoefficient sets it and
        /// ForceCoefficient bypasses it, while SetPosition and CopyPositionFrom do not check it at
        /// all.
        /// </summary>
        private bool _isCoefficientLocked;

        /// <summary>
        /// Not serialized. Only the internal constructor, Set and Lerp assign it.
        /// </summary>
        private bool _isInJunctionSection;

        /// <summary>
        /// Plain storage. Nothing in this class computes it.
        /// </summary>
        private float _distance;

        /// <summary>
        /// Coefficient range for clamped writes. The defaults are 0 and 1 until
        /// InitializeInternalData replaces them.
        /// </summary>
        private float _minCoefficient;
        private float _maxCoefficient = 1.0f;

        /// <summary>
        /// Unit vector from the left edge toward the right edge. It is zero when both edges
        /// coincide, because Unity's normalized returns zero for near-zero vectors.
        /// </summary>
        private Vector3 _right = Vector3.zero;

        /// <summary>
        /// Outer boundaries, which are the edges pushed outward by the road side widths.
        /// </summary>
        private Vector3 _extremeLeftPosition = Vector3.zero;
        private Vector3 _extremeRightPosition = Vector3.zero;

        /// <summary>
        /// Ends of the coefficient range: coefficient 0 maps to the effective left position and 1
        /// to the effective right position.
        /// </summary>
        private Vector3 _effectiveLeftPosition = Vector3.zero;
        private Vector3 _effectiveRightPosition = Vector3.zero;

        /// <summary>
        /// Racing-line point. UpdatePosition derives it from _coefficient, and only Set and Lerp
        /// copy or blend it directly.
        /// </summary>
        private Vector3 _position = Vector3.zero;

        /// <summary>
        /// Offset and length to the next item's point, filled by TryUpdateData. Both are zero at
        /// the chain end.
        /// </summary>
        private Vector3 _positionOffsetToNextItem = Vector3.zero;
        private float _positionOffsetToNextItemMagnitude;

        /// <summary>
        /// Offset and length from the previous item's point. Both are zero at the chain start.
        /// </summary>
        private Vector3 _positionOffsetFromPreviousItem = Vector3.zero;
        private float _positionOffsetFromPreviousItemMagnitude;

        /// <summary>
        /// Signed distances along _right between the edges and the point. They become negative when
        /// the point lies outside an edge.
        /// </summary>
        private float _leftWidth;
        private float _rightWidth;

        /// <summary>
        /// The same measurements taken from the effective edges. Their sum is the effective width
        /// that GetCoefficient divides by.
        /// </summary>
        private float _effectiveLeftWidth;
        private float _effectiveRightWidth;

        private float _effectiveWidth;

        /// <summary>
        /// Edge widths plus road side widths on each side. Their sum equals the distance between
        /// the extreme positions along _right.
        /// </summary>
        private float _totalLeftWidth;
        private float _totalRightWidth;

        private float _totalWidth;

        /// <summary>
        /// Frame built by TryUpdateData. _forward points to the next item, _up is normal to forward
        /// and _right, and _upCrossForward is the lateral axis derived from them. All three are
        /// zero at the chain end.
        /// </summary>
        private Vector3 _up = Vector3.zero;
        protected Vector3 _forward = Vector3.zero;
        private Vector3 _upCrossForward = Vector3.zero;

        /// <summary>
        /// Signed radii around _up and around the lateral axis. float.MaxValue for curvature and
        /// float.MinValue for slope mark a chain end that lacks a neighbour.
        /// </summary>
        private float _curvatureRadius;
        private float _slopeRadius;

        // Physics data
        private Vector3 _impulse = Vector3.zero;
        /// <summary>
        /// Simulation state. Impulse collects pushes from this item and its neighbours,
        /// ApplyImpulse turns it into velocity along _right, and TryUpdateData derives angular
        /// velocity from the velocity difference to the next item. Set does not copy any of it.
        /// </summary>
        private Vector3 _velocity = Vector3.zero;
        private Vector3 _angularVelocity = Vector3.zero;

        /// <summary>
        /// Leaves every field at its default and computes nothing. Clone uses it and then fills the
        /// item through Set.
        /// </summary>
        public RacingLineItem() { }

        /// <summary>
        /// Builds an item sampled on an arc. The item has no links yet, so the
        /// InitializeInternalData call at the end leaves chain-end sentinels in the frame and radii
        /// until neighbours are assigned.
        /// </summary>
        internal RacingLineItem(
            int arcIndex, float arcTime, bool isInJunctionSection,
            Vector3 leftPosition, float leftRoadSideWidth,
            Vector3 rightPosition, float rightRoadSideWidth,
            bool isReversed, bool roadSidesAsRoad, bool forbiddenRoadSides
        ) {
            _version = Version;

            _arcIndex = arcIndex;
            _arcTime = arcTime;

            _isInJunctionSection = isInJunctionSection;

            _leftPosition = leftPosition;
            _leftRoadSideWidth = Mathf.Abs(leftRoadSideWidth);

            _rightPosition = rightPosition;
            _rightRoadSideWidth = Mathf.Abs(rightRoadSideWidth);

            _isReversed = isReversed;

            _roadSidesAsRoad = roadSidesAsRoad;
            _forbiddenRoadSides = forbiddenRoadSides;

            // This must come after every edge, width and flag field is assigned, because it
            // derives the effective edges, the point and the coefficient range from them.
            InitializeInternalData();
        }

        /// <summary>
        /// Public constructor for a standalone item. Road sides are forbidden, so the effective
        /// edges are pulled in from the edges themselves, and arc index and arc time stay at -1.
        /// </summary>
        public RacingLineItem(
            int itemIndex,
            Vector3 leftPosition, float leftRoadSideWidth,
            Vector3 rightPosition, float rightRoadSideWidth
        ) {
            _version = Version;

            _index = itemIndex;

            _leftPosition = leftPosition;
            _leftRoadSideWidth = Mathf.Abs(leftRoadSideWidth);

            _rightPosition = rightPosition;
            _rightRoadSideWidth = Mathf.Abs(rightRoadSideWidth);

            _roadSidesAsRoad = false;
            _forbiddenRoadSides = true;

            InitializeInternalData();
        }

        /// <summary>
        /// Copies every field that Set handles, including links and main item, and then replaces
        /// only the arc data. Set does not copy _version or the physics state, so those keep their
        /// defaults here.
        /// </summary>
        internal RacingLineItem(int arcIndex, float arcTime, RacingLineItem item) {
            Set(item);

            _arcIndex = arcIndex;
            _arcTime = arcTime;
        }

        public int Index {
            get {
                return _index;
            }
        }

        public int CoItemIndex {
            get {
                return _coItemIndex;
            }
            internal set {
                _coItemIndex = value;
            }
        }

        public int ArcIndex {
            get {
                return _arcIndex;
            }
        }

        public float ArcTime {
            get {
                return _arcTime;
            }
        }

        public bool IsInJunctionSection {
            get {
                return _isInJunctionSection;
            }
        }

        /// <summary>
        /// Base items are never multi-way or junction items. The nearest-position searches switch
        /// to the main item when its IsJunctionItem is true.
        /// </summary>
        public virtual bool IsMultiWayItem {
            get {
                return false;
            }
        }

        public virtual bool IsJunctionItem {
            get {
                return false;
            }
        }

        public int PreviousItemCoItemIndex {
            get {
                return _previousItemCoItemIndex;
            }
            internal set {
                _previousItemCoItemIndex = value;
            }
        }

        public RacingLineItem PreviousItem {
            get {
                return _previousItem;
            }
            internal set {
                SetPreviousItem(value);
            }
        }

        public int NextItemCoItemIndex {
            get {
                return _nextItemCoItemIndex;
            }
            internal set {
                _nextItemCoItemIndex = value;
            }
        }

        public RacingLineItem NextItem {
            get {
                return _nextItem;
            }
            internal set {
                SetNextItem(value);
            }
        }

        /// <summary>
        /// Assigning the main item does not refresh any cached data.
        /// </summary>
        public RacingLineItem MainItem {
            get {
                return _mainItem;
            }
            internal set {
                _mainItem = value;
            }
        }

        /// <summary>
        /// This needs a next item, because a null _nextItem is dereferenced. It returns the next
        /// item's group when there is one, and otherwise the next item itself.
        /// </summary>
        public RacingLineItem NextMainItem {
            get {
                if(_nextItem.MainItem == null) {
                    return _nextItem;
                } else {
                    return _nextItem.MainItem;
                }
            }
        }

        public bool IsCoefficientLocked {
            get {
                return _isCoefficientLocked;
            }
        }

        public float Coefficient {
            get {
                return _coefficient;
            }
            // Locked items silently ignore writes. Values are clamped to the range computed in
            // InitializeInternalData, and the position is recomputed only when the clamped value
            // really changes.
            set {
                if(!IsCoefficientLocked) {
                    float clampedValue = Mathf.Clamp(value, _minCoefficient, _maxCoefficient);
                    if(_coefficient != clampedValue) {
                        _coefficient = clampedValue;
                        UpdatePosition();
                    }
                }
            }
        }

        public Vector3 LeftPosition {
            get {
                return _leftPosition;
            }
        }

        public float LeftRoadSideWidth {
            get {
                return _leftRoadSideWidth;
            }
        }

        public Vector3 RightPosition {
            get {
                return _rightPosition;
            }
        }

        public float RightRoadSideWidth {
            get {
                return _rightRoadSideWidth;
            }
        }

        public bool IsReversed {
            get {
                return _isReversed;
            }
        }

        public bool RoadSidesAsRoad {
            get {
                return _roadSidesAsRoad;
            }
        }

        public bool ForbiddenRoadSides {
            get {
                return _forbiddenRoadSides;
            }
        }

        public float VehicleHalfWidth {
            get {
                return _vehicleHalfWidth;
            }
        }

        public float WallOffset {
            get {
                return _wallOffset;
            }
        }

        /// <summary>
        /// Stored as given. Set copies it.
        /// </summary>
        public float Distance {
            get {
                return _distance;
            }
            set {
                _distance = value;
            }
        }

        public Vector3 Right {
            get {
                return _right;
            }
        }

        public Vector3 ExtremeLeftPosition {
            get {
                return _extremeLeftPosition;
            }
        }

        public Vector3 ExtremeRightPosition {
            get {
                return _extremeRightPosition;
            }
        }

        public Vector3 EffectiveLeftPosition {
            get {
                return _effectiveLeftPosition;
            }
        }

        public Vector3 EffectiveRightPosition {
            get {
                return _effectiveRightPosition;
            }
        }

        public Vector3 Position {
            get {
                return _position;
            }
        }

        public float Weight {
            get {
                return _weight;
            }
        }

        public bool IsInTurn {
            get {
                return _isInTurn;
            }
            set {
                _isInTurn = value;
            }
        }

        public bool IsBrakingPoint {
            get {
                return _isBrakingPoint;
            }
            set {
                _isBrakingPoint = value;
            }
        }

        public Vector3 PositionOffsetToNextItem {
            get {
                return _positionOffsetToNextItem;
            }
        }

        public float PositionOffsetToNextItemMagnitude {
            get {
                return _positionOffsetToNextItemMagnitude;
            }
        }

        public Vector3 PositionOffsetFromPreviousItem {
            get {
                return _positionOffsetFromPreviousItem;
            }
        }

        public float PositionOffsetFromPreviousItemMagnitude {
            get {
                return _positionOffsetFromPreviousItemMagnitude;
            }
        }

        public float LeftWidth {
            get {
                return _leftWidth;
            }
        }

        public float RightWidth {
            get {
                return _rightWidth;
            }
        }

        public float EffectiveLeftWidth {
            get {
                return _effectiveLeftWidth;
            }
        }

        public float EffectiveRightWidth {
            get {
                return _effectiveRightWidth;
            }
        }

        public float EffectiveWidth {
            get {
                return _effectiveWidth;
            }
        }

        public float TotalLeftWidth {
            get {
                return _totalLeftWidth;
            }
        }

        public float TotalRightWidth {
            get {
                return _totalRightWidth;
            }
        }

        public float TotalWidth {
            get {
                return _totalWidth;
            }
        }

        public Vector3 Up {
            get {
                return _up;
            }
        }

        public Vector3 Forward {
            get {
                return _forward;
            }
        }

        public Vector3 UpCrossForward {
            get {
                return _upCrossForward;
            }
        }

        /// <summary>
        /// An assigned value lasts only until the next TryUpdateData, which recomputes both radii
        /// from the points.
        /// </summary>
        public float CurvatureRadius {
            get {
                return _curvatureRadius;
            }

            internal set {
                _curvatureRadius = value;
            }
        }

        public float SlopeRadius {
            get {
                return _slopeRadius;
            }

            internal set {
                _slopeRadius = value;
            }
        }

        public Vector3 Impulse {
            get {
                return _impulse;
            }
        }

        public Vector3 Velocity {
            get {
                return _velocity;
            }
        }

        public Vector3 AngularVelocity {
            get {
                return _angularVelocity;
            }
        }

        /// <summary>
        /// Returns the unit direction and the distance from position to nextItemPosition. For
        /// example, from (0,0,0) to (3,4,0) it gives forward (0.6,0.8,0) and magnitude 5. Points
        /// closer than Constants.Epsilon give zero outputs and false.
        /// </summary>
        public static bool TryGetForward(Vector3 position, Vector3 nextItemPosition, out Vector3 forward, out float positionOffsetMagnitude) {
            forward = nextItemPosition - position;
            positionOffsetMagnitude = forward.magnitude;

            if(positionOffsetMagnitude < Constants.Epsilon) {
                forward = Vector3.zero;
                positionOffsetMagnitude = 0.0f;
                return false;
            }

            forward = forward / positionOffsetMagnitude;

            return true;
        }

        /// <summary>
        /// Signed turn radius in the plane normal to 'normal', built from the incoming segment and
        /// the outgoing direction. Under Epsilon the result is the signed MaxCurvatureRadius, which
        /// is treated as straight. At or above Pi/2 it returns 0. Otherwise it is the projected
        /// segment length divided by tan(angle), clamped. For example, a 5 m segment with a 0.1 rad
        /// bend gives about 49.8 m.
        /// </summary>
        public static float GetCurvatureRadius(Vector3 positionOffsetFromPreviousItem, Vector3 normal, Vector3 nextItemDirection) {
            Vector3 previousToNextItemDirection = positionOffsetFromPreviousItem.normalized;
            float signedAngle;
            previousToNextItemDirection.TryGetAngle(nextItemDirection.normalized, normal, out signedAngle);

            float angle = Mathf.Abs(signedAngle);
            if(angle < Constants.Epsilon) {
                return Mathf.Sign(signedAngle) * MaxCurvatureRadius;
            } else if(angle >= Constants.Pi_2) {
                return 0.0f;
            }

            // Tan keeps the sign of the angle, so the radius carries the turn's sign: positive for
            // one turn direction around 'normal' and negative for the other.
            float tangent = Mathf.Tan(signedAngle);

            return Mathf.Clamp((positionOffsetFromPreviousItem - normal * Vector3.Dot(normal, positionOffsetFromPreviousItem)).magnitude / tangent, -MaxCurvatureRadius, MaxCurvatureRadius);
        }

        /// <summary>
        /// Same construction as GetCurvatureRadius, but the angle is measured about the lateral
        /// axis (next direction crossed with the normal). A negative result means the line bends
        /// downward, like a crest.
        /// </summary>
        public static float GetSlopeRadius(Vector3 positionOffsetFromPreviousItem, Vector3 normal, Vector3 nextItemDirection) {
            Vector3 previousToNextItemDirection = positionOffsetFromPreviousItem.normalized;
            float signedAngle;
            Vector3 axis = Vector3.Cross(nextItemDirection, normal).normalized;
            previousToNextItemDirection.TryGetAngle(nextItemDirection.normalized, axis, out signedAngle);

            float angle = Mathf.Abs(signedAngle);
            if(angle < Constants.Epsilon) {
                return Mathf.Sign(signedAngle) * MaxCurvatureRadius;
            } else if(angle >= Constants.Pi_2) {
                return 0.0f;
            }

            float tangent = Mathf.Tan(signedAngle);

            // The length is still the segment projected on the plane normal to 'normal', as in
            // GetCurvatureRadius. Only the axis of the angle changes.
            return Mathf.Clamp((positionOffsetFromPreviousItem - normal * Vector3.Dot(normal, positionOffsetFromPreviousItem)).magnitude / tangent, -MaxCurvatureRadius, MaxCurvatureRadius);
        }

        /// <summary>
        /// nextItemOrigin and nextItemRight describe the line the next point must lie on. With a
        /// nonzero segment, a zero curvatureRadius makes the ratio infinite, and Atan then gives a
        /// quarter turn.
        /// </summary>
        public static bool TryGetNextItemPosition(Vector3 positionOffsetFromPreviousItem, Vector3 position, Vector3 normal, Vector3 nextItemOrigin, Vector3 nextItemRight, float curvatureRadius, out Vector3 nextItemPosition) {
            // The arctangent of segment length over radius is the bend angle needed to reach the
            // wanted radius. The incoming direction is rotated by that angle and crossed with the
            // normal, and that line is intersected with the next item's lateral line.
            float tangent = Mathf.Atan(Vector3Extensions.ProjectOnPlane(positionOffsetFromPreviousItem, normal).magnitude / curvatureRadius);
            Vector3 direction = Vector3Extensions.Rotate(positionOffsetFromPreviousItem.normalized, normal, tangent * Constants.RadToDeg).CrossProduct(normal).normalized;
            return Intersection.TryIntersectLinePlane(nextItemOrigin, nextItemRight, position, direction, out nextItemPosition);
        }

        /// <summary>
        /// The base version stores the index and ignores isJunctionItem.
        /// </summary>
        internal virtual void InitializeSerializedData(int index, bool isJunctionItem) {
            _index = index;
        }

        /// <summary>
        /// Base items always report valid.
        /// </summary>
        internal virtual bool IsValid() {
            return true;
        }

        /// <summary>
        /// Refreshes offsets, frame and radii against the neighbours. It returns false when either
        /// neighbour is missing, after setting the sentinel radii.
        /// </summary>
        private bool TryUpdateData() {
            // This runs before the next-item check, so the last item of a chain still gets its
            // incoming offset even though the method returns false below.
            if(_previousItem != null) {
                _positionOffsetFromPreviousItem = _position - _previousItem._position;
                _positionOffsetFromPreviousItemMagnitude = _positionOffsetFromPreviousItem.magnitude;
            }

            // No next item
            if(_nextItem == null) {
                // At the chain end the frame is cleared, so Forward, Up and UpCrossForward read as
                // zero there.
                _positionOffsetToNextItem          = Vector3.zero;
                _positionOffsetToNextItemMagnitude = 0.0f;

                _up           = Vector3.zero;
                _forward      = Vector3.zero;
                _upCrossForward = Vector3.zero;

                _curvatureRadius = float.MaxValue;

                return false;
            }

            // Offset to the next point. A zero length is replaced just below.
            _positionOffsetToNextItem = _nextItem._position - _position;
            _positionOffsetToNextItemMagnitude = _positionOffsetToNextItem.magnitude;
            // When this point and the next one coincide, the previous-to-next chord is used as the
            // forward direction instead, so _forward is not divided by zero. This needs a previous
            // item.
            if(_positionOffsetToNextItemMagnitude < Constants.Epsilon) {
                _positionOffsetToNextItem = _nextItem._position - _previousItem._position;
                _positionOffsetToNextItemMagnitude = _positionOffsetToNextItem.magnitude;
            }

            // Up is the cross product of the forward offset with _right. With forward (0,0,1) and
            // right (1,0,0) it is (0,1,0). If the edges come in the other order, right is (-1,0,0)
            // and up becomes (0,-1,0), which the test below catches.
            _up = Vector3.Cross(_positionOffsetToNextItem, _right).normalized;

            // A downward up vector means the left and right edges were given in swapped order for
            // this direction of travel. The code swaps them, mirrors the coefficient (0.3 becomes
            // 0.7) so the world position stays the same, and rebuilds the derived data from the
            // swapped edges.
            if(_up.y < 0.0f) {
                // The rebuild at the end of this block re-enters TryUpdateData through
                // UpdatePosition. With the edges swapped, _right has flipped, so the nested call
                // sees an upward _up and does not swap again. The frame fields it writes are then
                // used by the rest of this call.
                Vector3 tempPosition = _leftPosition;
                _leftPosition  = _rightPosition;
                _rightPosition = tempPosition;

                _coefficient = 1.0f - _coefficient;

                // Initialize
                InitializeInternalData();
            }

            // Unit forward toward the next point, or along the previous-to-next chord when the two
            // points coincide.
            _forward = _positionOffsetToNextItem / _positionOffsetToNextItemMagnitude;
            // With up (0,1,0) and forward (0,0,1), this is (1,0,0), the same as _right on level
            // ground. The simulation pushes lateral impulses along it.
            _upCrossForward = Vector3.Cross(_up, _forward);

            // Angular velocity is the lateral relative speed against the next item, divided by
            // their spacing. For example, a 2 m/s sideways difference over 4 m gives 0.5 rad/s
            // about _up.
            _angularVelocity = _up * (_velocity - _nextItem.Velocity).DotProduct(_upCrossForward) / _positionOffsetToNextItemMagnitude;

            // A chain start keeps the forward frame and angular velocity set above. Only its
            // incoming offset and its radii are reset.
            if(_previousItem == null) {
                _positionOffsetFromPreviousItem          = Vector3.zero;
                _positionOffsetFromPreviousItemMagnitude = 0.0f;

                // No previous item
                _curvatureRadius = float.MaxValue;
                _slopeRadius     = float.MinValue;

                return false;
            }

            _positionOffsetFromPreviousItem = _position - _previousItem._position;
            _positionOffsetFromPreviousItemMagnitude = _positionOffsetFromPreviousItem.magnitude;

            // Both radii use _up as the normal and the outgoing offset as the next direction. They
            // describe the bend at this item between its incoming and outgoing segments.
            _curvatureRadius = GetCurvatureRadius(_positionOffsetFromPreviousItem, _up, _positionOffsetToNextItem);
            _slopeRadius     = GetSlopeRadius(_positionOffsetFromPreviousItem, _up, _positionOffsetToNextItem);

            return true;
        }

        /// <summary>
        /// Only this side of the link changes: the previous item's NextItem is not touched, so
        /// callers set both ends. The neighbour's CoItemIndex is stored for rebinding, and this
        /// item's cache is refreshed against the new neighbour.
        /// </summary>
        private void SetPreviousItem(RacingLineItem previousItem) {
            if(previousItem != null) {
                _previousItemCoItemIndex = previousItem.CoItemIndex;
            } else {
                _previousItemCoItemIndex = -1;
            }

            _previousItem = previousItem;

            TryUpdateData();
        }

        /// <summary>
        /// Outgoing counterpart of SetPreviousItem. It is also one-sided, records the co-item index
        /// and refreshes this item's cache.
        /// </summary>
        private void SetNextItem(RacingLineItem nextItem) {
            if(nextItem != null) {
                _nextItemCoItemIndex = nextItem.CoItemIndex;
            } else {
                _nextItemCoItemIndex = -1;
            }

            _nextItem = nextItem;

            TryUpdateData();
        }

        /// <summary>
        /// A plain item is its own only member: GetItems returns a one-element array and GetItem
        /// returns this for any index.
        /// </summary>
        public virtual RacingLineItem[] GetItems() {
            return new RacingLineItem[] { this };
        }

        public virtual RacingLineItem GetItem(int coItemIndex) {
            return this;
        }

        /// <summary>
        /// The copy shares the source's neighbour and main item references, but no neighbour links
        /// back to it.
        /// </summary>
        internal virtual RacingLineItem Clone() {
            RacingLineItem item = new RacingLineItem();
            item.Set(this);

            return item;
        }

        /// <summary>
        /// Non-strict test. A perpendicular forward, or the zero forward of a chain end, counts as
        /// aligned.
        /// </summary>
        internal virtual bool HasItemAlignedTo(Vector3 forward) {
            return Forward.DotProduct(forward) >= 0.0f;
        }

        /// <summary>
        /// Worked example on level ground: left edge at x=0, right edge at x=10, right (1,0,0),
        /// point at x=3 and 1 m road sides give left width 3, right width 7, total left 4, total
        /// right 8 and total width 12.
        /// </summary>
        private void UpdateWidths() {
            _leftWidth  = Vector3.Dot(_position - _leftPosition, _right);
            _rightWidth = Vector3.Dot(_rightPosition - _position, _right);

            _effectiveLeftWidth  = Vector3.Dot(_position - _effectiveLeftPosition, _right);
            _effectiveRightWidth = Vector3.Dot(_effectiveRightPosition - _position, _right);

            _effectiveWidth = _effectiveLeftWidth + _effectiveRightWidth;

            _totalLeftWidth  = _leftRoadSideWidth + _leftWidth;
            _totalRightWidth = _rightWidth + _rightRoadSideWidth;

            _totalWidth = _totalLeftWidth + _totalRightWidth;
        }

        /// <summary>
        /// TryUpdateData runs first because it may swap the edges and flip _right, and the widths
        /// have to be measured in the final frame.
        /// </summary>
        private void UpdatePrecomputedData() {
            // Update item data
            TryUpdateData();

            // Update widths
            UpdateWidths();
        }

        /// <summary>
        /// Rebuilds all geometry derived from the two edges and the widths. It must run after any
        /// edge, width or offset change.
        /// </summary>
        internal virtual void InitializeInternalData() {
            // Repeated here so that every path into this method, including values brought in by
            // Set or Lerp, works with non-negative road side widths.
            _leftRoadSideWidth  = Mathf.Abs(_leftRoadSideWidth);
            _rightRoadSideWidth = Mathf.Abs(_rightRoadSideWidth);

            // When both edges coincide, _right is zero and every derived edge collapses onto the
            // left position.
            _right = (_rightPosition - _leftPosition).normalized;

            // Example: edges at (0,0,0) and (10,0,0) with 1 m road sides give extreme positions
            // (-1,0,0) and (11,0,0).
            _extremeLeftPosition  = _leftPosition - _leftRoadSideWidth * _right;
            _extremeRightPosition = _rightPosition + _rightRoadSideWidth * _right;

            // Edges pulled in from the extreme edges by half the vehicle width plus the wall
            // offset. These are used when road sides count as road, and they always bound the
            // coefficient range.
            Vector3 effectiveLeftPosition  = _extremeLeftPosition  + (_vehicleHalfWidth + _wallOffset) * _right;
            // Continuing the example, a 1 m half width and a 0.5 m wall offset move the extreme
            // edges inward to (0.5,0,0) and (9.5,0,0).
            Vector3 effectiveRightPosition = _extremeRightPosition - (_vehicleHalfWidth + _wallOffset) * _right;

            if(_roadSidesAsRoad) {
                _effectiveLeftPosition  = effectiveLeftPosition;
                _effectiveRightPosition = effectiveRightPosition;
            } else if(_forbiddenRoadSides) {
                // Road sides are forbidden. The edge moves inward by half the vehicle width, plus
                // only the part of the wall offset that the road side does not already absorb. For
                // example, with a 0.5 m offset and a 0.2 m side, the edge moves 0.3 m plus the
                // half width.
                _effectiveLeftPosition  = _leftPosition  + (Mathf.Max(0.0f, _wallOffset - _leftRoadSideWidth)  + _vehicleHalfWidth) * _right;
                // With the running example (1 m sides, 0.5 m offset, 1 m half width), the
                // effective edges land at (1,0,0) and (9,0,0).
                _effectiveRightPosition = _rightPosition - (Mathf.Max(0.0f, _wallOffset - _rightRoadSideWidth) + _vehicleHalfWidth) * _right;
            } else {
                // Road sides are usable but capped at one vehicle width. The edge moves outward by
                // min(side - wallOffset, 2·halfWidth) - halfWidth. A negative value moves it
                // inward.
                float minRoadSideWidth = 2.0f * _vehicleHalfWidth;

                // Example: a 3 m road side, a 0.5 m wall offset and a 1 m half width give min(2.5,
                // 2) - 1 = 1, so the edge moves 1 m outward. A 1 m road side gives -0.5, so the
                // edge moves 0.5 m inward.
                float leftOffset = Mathf.Min(_leftRoadSideWidth - _wallOffset, minRoadSideWidth) - _vehicleHalfWidth;
                _effectiveLeftPosition = _leftPosition - leftOffset * _right;

                float rightOffset = Mathf.Min(_rightRoadSideWidth - _wallOffset, minRoadSideWidth) - _vehicleHalfWidth;
                _effectiveRightPosition = _rightPosition + rightOffset * _right;
            }

            // This must run before the range below, because it refreshes the widths and
            // GetCoefficient divides by the new effective width. The point is placed with the
            // current coefficient, which is not re-clamped here.
            UpdatePosition();

            // Update coefficient range
            _minCoefficient = Mathf.Max(MinCoefficient, GetCoefficient(effectiveLeftPosition));
            // The bounds are the road-as-road effective edges expressed in this item's
            // coefficients, capped by the 1% margin. In the forbidden example the effective width
            // is 8, so (0.5-1)/8 = -0.0625 and (9.5-1)/8 = 1.0625, which the margin turns into
            // -0.01 and 1.01.
            _maxCoefficient = Mathf.Min(GetCoefficient(effectiveRightPosition), MaxCoefficient);
        }

        /// <summary>
        /// Stored as given, without the non-negative clamp that SetWallOffset applies, and then the
        /// geometry is rebuilt.
        /// </summary>
        internal virtual void SetVehicleHalfWidth(float vehicleHalfWidth) {
            _vehicleHalfWidth = vehicleHalfWidth;
            InitializeInternalData();
        }

        internal virtual void SetWallOffset(float wallOffset) {
            _wallOffset = Mathf.Max(0.0f, wallOffset);
            InitializeInternalData();
        }

        /// <summary>
        /// Moves only the two edges. Cached geometry and the point stay where they were until
        /// InitializeInternalData or UpdateInternalData runs.
        /// </summary>
        internal virtual void Translate(Vector3 positionOffset) {
            _leftPosition  += positionOffset;
            _rightPosition += positionOffset;
        }

        /// <summary>
        /// Copies the coefficient directly, ignoring the lock and this item's coefficient range,
        /// then recomputes the point and refreshes the neighbours.
        /// </summary>
        public virtual void CopyPositionFrom(RacingLineItem itemToCopy) {
            _coefficient = itemToCopy.Coefficient;
            UpdatePosition();
        }

        /// <summary>
        /// Field-by-field copy of serialized, link and cached data. Links are shared references,
        /// not duplicated, and _version and the physics fields are left as they are.
        /// </summary>
        internal void Set(RacingLineItem item) {
            _index = item._index;
            _coItemIndex = item._coItemIndex;

            _arcIndex = item._arcIndex;
            _arcTime  = item._arcTime;

            _isInJunctionSection = item._isInJunctionSection;

            _previousItemCoItemIndex = item._previousItemCoItemIndex;
            _previousItem = item._previousItem;

            _nextItemCoItemIndex = item._nextItemCoItemIndex;
            _nextItem = item._nextItem;

            _mainItem = item._mainItem;

            _isCoefficientLocked = item._isCoefficientLocked;

            _coefficient        = item._coefficient;
            _leftPosition       = item._leftPosition;
            _leftRoadSideWidth  = item._leftRoadSideWidth;
            _rightPosition      = item._rightPosition;
            _rightRoadSideWidth = item._rightRoadSideWidth;
            _isReversed         = item._isReversed;
            _roadSidesAsRoad    = item._roadSidesAsRoad;
            _forbiddenRoadSides = item._forbiddenRoadSides;
            _vehicleHalfWidth   = item._vehicleHalfWidth;
            _wallOffset         = item._wallOffset;

            _distance = item._distance;

            _right = item._right;

            _extremeLeftPosition  = item._extremeLeftPosition;
            _extremeRightPosition = item._extremeRightPosition;

            _effectiveLeftPosition  = item._effectiveLeftPosition;
            _effectiveRightPosition = item._effectiveRightPosition;

            _minCoefficient = item._minCoefficient;
            _maxCoefficient = item._maxCoefficient;

            _position = item._position;

            _weight    = item._weight;
            _isInTurn  = item._isInTurn;
            _isBrakingPoint = item._isBrakingPoint;

            _positionOffsetToNextItem = item._positionOffsetToNextItem;
            _positionOffsetToNextItemMagnitude = item._positionOffsetToNextItemMagnitude;
            _positionOffsetFromPreviousItem = item._positionOffsetFromPreviousItem;
            _positionOffsetFromPreviousItemMagnitude = item._positionOffsetFromPreviousItemMagnitude;

            _leftWidth  = item._leftWidth;
            _rightWidth = item._rightWidth;

            _effectiveLeftWidth  = item._effectiveLeftWidth;
            _effectiveRightWidth = item._effectiveRightWidth;

            _effectiveWidth = item._effectiveWidth;

            _totalLeftWidth  = item._totalLeftWidth;
            _totalRightWidth = item._totalRightWidth;

            _totalWidth = item._totalWidth;

            _up    = item._up;
            _forward = item._forward;
            _upCrossForward = item._upCrossForward;

            _curvatureRadius = item._curvatureRadius;
            _slopeRadius     = item._slopeRadius;
        }

        /// <summary>
        /// Items merge when they are within maxDistanceOffset of each other and their forwards
        /// agree by at least minForwardDotProduct. An item with no forward skips the direction
        /// test.
        /// </summary>
        internal virtual bool CanMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item) {
            // The distance test compares squared lengths, so a 0.5 m limit is checked as 0.25. A
            // zero forward skips the direction test. On success, 'item' is this item, not the
            // other one.
            if((_position - otherItem._position).sqrMagnitude > maxDistanceOffset.Square() || (_forward != Vector3.zero && _forward.DotProduct(otherItem._forward) < minForwardDotProduct)) {
                item = null;
                return false;
            }

            item = this;
            return true;
        }

        /// <summary>
        /// When the items cannot share one point, they are wrapped in a collection that becomes the
        /// other item's main item.
        /// </summary>
        private bool _TryMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item) {
            // A failed test still produces an item: a new group holding both items, which takes
            // this item's arc data and junction flag. Here only the other item's MainItem is
            // pointed at the group.
            if(!CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item)) {
                // Merge this item with other one
                item = new RacingLineItemCollection(_arcIndex, _arcTime, this, otherItem, _isInJunctionSection);
                otherItem.MainItem = item;

                return false;
            }

            return true;
        }

        /// <summary>
        /// When the other item is a group, the group performs the merge with this item as the
        /// argument. Otherwise the plain rule in _TryMergeWith applies.
        /// </summary>
        protected virtual bool TryMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item) {
            if(otherItem is RacingLineItemCollection) {
                return ((RacingLineItemCollection) otherItem).TryMergeWith(this, maxDistanceOffset, minForwardDotProduct, out item);
            }

            return _TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item);
        }

        /// <summary>
        /// The success flag is dropped. The result is either this item, when the two already match,
        /// or the group that TryMergeWith produced.
        /// </summary>
        internal RacingLineItem MergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct) {
            RacingLineItem item;
            TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item);

            return item;
        }

        /// <summary>
        /// Keeps the link only if the candidate matches the current previous item under the merge
        /// rule. Otherwise the link is cleared.
        /// </summary>
        internal virtual bool TryRebindWithPreviousItem(RacingLineItem previousItem, float maxDistanceOffset, float minForwardDotProduct) {
            // On success, CanMergeWith hands back the candidate itself, so the link moves from the
            // old previous item to the candidate. Both branches go through the property setter,
            // which updates the co-item index and this item's cache.
            if(!previousItem.CanMergeWith(PreviousItem, maxDistanceOffset, minForwardDotProduct, out previousItem)) {
                PreviousItem = null;
                return false;
            }

            PreviousItem = previousItem;
            return true;
        }

        internal virtual bool TryRebindWithNextItem(RacingLineItem nextItem, float maxDistanceOffset, float minForwardDotProduct) {
            if(!nextItem.CanMergeWith(NextItem, maxDistanceOffset, minForwardDotProduct, out nextItem)) {
                NextItem = null;
                return false;
            }

            NextItem = nextItem;
            return true;
        }

        internal virtual void BindWithPreviousItem(RacingLineItem previousItem) {
            // The neighbour may be a collection, so the exact member is picked by the stored
            // co-item index.
            previousItem = previousItem != null ? previousItem.GetItem(_previousItemCoItemIndex) : null;
            SetPreviousItem(previousItem);
        }

        /// <summary>
        /// Outgoing counterpart of BindWithPreviousItem. It resolves the member with the stored
        /// next co-item index.
        /// </summary>
        internal virtual void BindWithNextItem(RacingLineItem nextItem) {
            nextItem = nextItem != null ? nextItem.GetItem(_nextItemCoItemIndex) : null;
            SetNextItem(nextItem);
        }

        /// <summary>
        /// The lock is cleared first so the clamped setter does not ignore the value. After this,
        /// only ForceCoefficient or another LockCoefficient call can change the coefficient.
        /// </summary>
        internal void LockCoefficient(float coefficient) {
            _isCoefficientLocked = false;
            Coefficient = coefficient;
            _isCoefficientLocked = true;
        }

        /// <summary>
        /// Writes the coefficient even when it is locked, then restores the previous lock state.
        /// </summary>
        public void ForceCoefficient(float coefficient) {
            bool isLocked = _isCoefficientLocked;
            _isCoefficientLocked = false;
            Coefficient = coefficient;
            _isCoefficientLocked = isLocked;
        }

        /// <summary>
        /// Plain interpolation between the effective edges, with no clamp and no lock check.
        /// Example: effective edges at x=1 and x=9 with coefficient 0.25 give x=3.
        /// </summary>
        public Vector3 GetPositionFromCoefficient(float coefficient) {
            return (1.0f - coefficient) * _effectiveLeftPosition + coefficient * _effectiveRightPosition;
        }

        /// <summary>
        /// Moves along _right from the current point, in metres. Negative values go left and
        /// positive values go right.
        /// </summary>
        public Vector3 GetPositionFromLateralDeviation(float lateralDeviation) {
            return _position + lateralDeviation * _right;
        }

        /// <summary>
        /// Neighbours cache their offsets and radii relative to this position, so they must be
        /// refreshed as well. Otherwise their curvature would lag one step behind.
        /// </summary>
        internal void UpdatePosition() {
            // The order matters. The point is set first, then this item's own cache, then both
            // neighbours, whose offsets and radii read this item's point.
            _position = GetPositionFromCoefficient(_coefficient);
            UpdatePrecomputedData();

            // Also update previous & next item so they can recompute their curvature radius
            if(_previousItem != null) {
                _previousItem.TryUpdateData();
            }

            if(_nextItem != null) {
                _nextItem.TryUpdateData();
            }
        }

        /// <summary>
        /// Signed distance along _right from the effective left edge, negative to the left of it.
        /// </summary>
        public float GetEffectiveLeftDistance(Vector3 position) {
            return (position - _effectiveLeftPosition).DotProduct(_right);
        }

        /// <summary>
        /// Returns 0 when the effective width is zero. For example, a point 3 m right of the
        /// effective left edge on a 6 m effective width gives 0.5. The result is not clamped and
        /// can fall outside [0,1].
        /// </summary>
        public float GetCoefficient(Vector3 position) {
            // An exactly zero effective width, as when _right is zero, returns 0 instead of
            // dividing.
            if(_effectiveWidth == 0.0f) {
                return 0.0f;
            }

            float effectiveLeftDist = GetEffectiveLeftDistance(position);

            return effectiveLeftDist / _effectiveWidth;
        }

        /// <summary>
        /// Same idea as GetCoefficient, but over the full width including the road sides. In the
        /// width example, a point at x=5 is 6 m from the extreme left edge at x=-1, which gives
        /// 6/12 = 0.5.
        /// </summary>
        public float GetExtremeCoefficient(Vector3 position) {
            if(_totalWidth == 0.0f) {
                return 0.0f;
            }

            return (position - _extremeLeftPosition).DotProduct(_right) / _totalWidth;
        }

        /// <summary>
        /// Signed offset of a point from the racing-line point along _right: negative on the left
        /// and positive on the right.
        /// </summary>
        public float GetLateralDeviation(Vector3 position) {
            return (position - _position).DotProduct(_right);
        }

        /// <summary>
        /// Needs a next item. Both the point and the lateral axis are blended toward the next item
        /// by lerpCoefficient, which is expected to lie in [0,1].
        /// </summary>
        public float GetLateralDeviation(Vector3 position, float lerpCoefficient) {
            // Slerp keeps the right vector unit length between items whose right vectors differ.
            Vector3 right = Vector3.Slerp(_right, _nextItem._right, lerpCoefficient);
            Vector3 itemPosition = Vector3.Lerp(_position, _nextItem.Position, lerpCoefficient);
            return (position - itemPosition).DotProduct(right);
        }

        /// <summary>
        /// Only the lateral component of 'position' counts, because GetCoefficient projects it on
        /// _right. The lock is not checked. With clampCoefficient false the coefficient can leave
        /// its range, so the point can move past the effective edges.
        /// </summary>
        public void SetPosition(Vector3 position, bool clampCoefficient = true) {
            _coefficient = GetCoefficient(position);

            if(clampCoefficient) {
                _coefficient = Mathf.Clamp(_coefficient, _minCoefficient, _maxCoefficient);
            }

            UpdatePosition();
        }

        /// <summary>
        /// Changing an edge rebuilds all derived data. The coefficient is kept, so the point moves
        /// with the edges. SetRightPosition below works the same way.
        /// </summary>
        public void SetLeftPosition(Vector3 position) {
            _leftPosition = position;
            InitializeInternalData();
        }

        public void SetRightPosition(Vector3 position) {
            _rightPosition = position;
            InitializeInternalData();
        }

        /// <summary>
        /// Maps a lateral deviation to [-1,1] using the effective half width on that side, and also
        /// returns that width signed by side. For example, 1 m left with a 4 m effective left width
        /// gives -0.25 and a signedWidth of -4.
        /// </summary>
        internal float GetLateralDeviationCoefficient(Vector3 position, out float signedWidth) {
            float lateralDeviation = GetLateralDeviation(position);

            if(lateralDeviation < 0.0f) {
                signedWidth = -_effectiveLeftWidth;

                return _effectiveLeftWidth == 0.0f ? 0.0f : Math.Max(-1.0f, lateralDeviation / _effectiveLeftWidth);
            }

            signedWidth = _effectiveRightWidth;

            return _effectiveRightWidth == 0.0f ? 0.0f : Math.Min(1.0f, lateralDeviation / _effectiveRightWidth);
        }

        /// <summary>
        /// The point lies on the line between the effective edges, so for values in [-1,1] this
        /// undoes GetLateralDeviationCoefficient. For example, -0.25 returns the point a quarter of
        /// the way toward the effective left edge.
        /// </summary>
        internal Vector3 GetPositionFromLateralDeviationCoefficient(float lateralDeviationCoefficient) {
            if(lateralDeviationCoefficient < 0.0f) {
                return Vector3.Lerp(_position, _effectiveLeftPosition, -lateralDeviationCoefficient);
            }

            return Vector3.Lerp(_position, _effectiveRightPosition, lateralDeviationCoefficient);
        }

        /// <summary>
        /// A lerpCoef in [0,1] blends toward the next item, and a negative value blends from the
        /// previous one: -0.25 gives Lerp(previous, this, 0.75). The neighbour on the chosen side
        /// must exist. The width getters below follow the same scheme.
        /// </summary>
        public float GetEffectiveLeftWidth(float lerpCoef) {
            return lerpCoef >= 0.0f ? Mathf.Lerp(_effectiveLeftWidth, _nextItem._effectiveLeftWidth, lerpCoef) : Mathf.Lerp(_previousItem._effectiveLeftWidth, _effectiveLeftWidth, 1.0f + lerpCoef);
        }

        public float GetEffectiveRightWidth(float lerpCoef) {
            return lerpCoef >= 0.0f ? Mathf.Lerp(_effectiveRightWidth, _nextItem._effectiveRightWidth, lerpCoef) : Mathf.Lerp(_previousItem._effectiveRightWidth, _effectiveRightWidth, 1.0f + lerpCoef);
        }

        public float GetLeftWidth(float lerpCoef) {
            return lerpCoef >= 0.0f ? Mathf.Lerp(_leftWidth, _nextItem._leftWidth, lerpCoef) : Mathf.Lerp(_previousItem._leftWidth, _leftWidth, 1.0f + lerpCoef);
        }

        public float GetRightWidth(float lerpCoef) {
            return lerpCoef >= 0.0f ? Mathf.Lerp(_rightWidth, _nextItem._rightWidth, lerpCoef) : Mathf.Lerp(_previousItem._rightWidth, _rightWidth, 1.0f + lerpCoef);
        }

        public float GetTotalLeftWidth(float lerpCoef) {
            return lerpCoef >= 0.0f ? Mathf.Lerp(_totalLeftWidth, _nextItem._totalLeftWidth, lerpCoef) : Mathf.Lerp(_previousItem._totalLeftWidth, _totalLeftWidth, 1.0f + lerpCoef);
        }

        public float GetTotalRightWidth(float lerpCoef) {
            return lerpCoef >= 0.0f ? Mathf.Lerp(_totalRightWidth, _nextItem._totalRightWidth, lerpCoef) : Mathf.Lerp(_previousItem._totalRightWidth, _totalRightWidth, 1.0f + lerpCoef);
        }

        /// <summary>
        /// Float.MaxValue is the "not given" marker. The coefficient wins over the
        /// lateral-deviation coefficient. NaN is logged and skipped, and with neither given the
        /// current line position is used.
        /// </summary>
        public Vector3 GetPosition(float coefficient = float.MaxValue, float lateralDeviationCoefficient = float.MaxValue) {
            if(float.IsNaN(coefficient)) {
                Debug.LogError("RacingLineItem.GetPosition: coefficient is invalid");
            } else if(coefficient != float.MaxValue) {
                return GetPositionFromCoefficient(coefficient);
            }

            if(float.IsNaN(lateralDeviationCoefficient)) {
                Debug.LogError("RacingLineItem.GetPosition: lateralDeviationCoefficient is invalid");
            } else if(lateralDeviationCoefficient != float.MaxValue) {
                return GetPositionFromLateralDeviationCoefficient(lateralDeviationCoefficient);
            }

            return _position;
        }

        /// <summary>
        /// Starts the walk from this item's own point for the chosen coefficient mode, so effective
        /// distances are measured from there.
        /// </summary>
        public Vector3 GetPositionRec(float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, ref float turnSign, ref float turnDistance, ref float tightestTurnDistance, ref float tightestTurnMinSignedCurvatureRadius, ref float tightestTurnMinSignedCurvatureRadiusDistance, ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, int recursionLevel, RacingLineItem itemLimit = null) {
            return GetPositionRec(GetPosition(coefficient, lateralDeviationCoefficient), initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, recursionLevel, itemLimit);
        }

        /// <summary>
        /// Passing this item as itemLimit stops the walk before it comes back around to its start
        /// on a closed chain.
        /// </summary>
        public Vector3 GetPosition(float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, out float tightestTurnDistance, out float tightestTurnMinSignedCurvatureRadius, out float tightestTurnMinSignedCurvatureRadiusDistance, out float maxNegativeSlopeRadius, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
            // The distance is clamped to ±10000 to bound the walk. Turn statistics start as "none
            // found": MaxValue for the radius and MinValue for the slope.
            distance = Mathf.Clamp(distance, -10000.0f, 10000.0f);

            float turnSign = 0.0f;
            float turnDistance = 0.0f;
            tightestTurnDistance = 0.0f;
            tightestTurnMinSignedCurvatureRadius = float.MaxValue;
            tightestTurnMinSignedCurvatureRadiusDistance = 0.0f;
            maxNegativeSlopeRadius = float.MinValue;
            maxNegativeSlopeRadiusDistance = 0.0f;
            nextBrakingPointItem = null;

            return GetPositionRec(distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0, this);
        }

        /// <summary>
        /// Convenience form with zero curvature thresholds. The turn statistics are collected into
        /// locals and discarded.
        /// </summary>
        public Vector3 GetPositionRec(float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            float turnSign = 0.0f;
            float turnDistance = 0.0f;
            float tightestTurnDistance = 0.0f;
            float tightestTurnMinSignedCurvatureRadius = float.MaxValue;
            float tightestTurnMinSignedCurvatureRadiusDistance = 0.0f;
            float maxNegativeSlopeRadius = float.MinValue;
            float maxNegativeSlopeRadiusDistance = 0.0f;

            return GetPositionRec(initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, 0.0f, 0.0f, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0, itemLimit);
        }

        /// <summary>
        /// Clamped like the full form and also limited by this item.
        /// </summary>
        public Vector3 GetPosition(float distance, float coefficient, float lateralDeviationCoefficient, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
            distance = Mathf.Clamp(distance, -10000.0f, 10000.0f);

            nextBrakingPointItem = null;
            return GetPositionRec(distance, distance, coefficient, lateralDeviationCoefficient, out item, ref lerpCoefficient, ref nextBrakingPointItem, this);
        }

        /// <summary>
        /// Walks along the chain by a signed distance, measured along each segment's forward from
        /// initialPosition. On the way it collects turn, tightest-curvature, negative-slope and
        /// first-braking-point data. It stops at a chain end or at itemLimit, or after
        /// MaxRecursionLevel steps, which guards the stack on looped chains.
        /// </summary>
        public Vector3 GetPositionRec(Vector3 initialPosition, float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, ref float turnSign, ref float turnDistance, ref float tightestTurnDistance, ref float tightestTurnMinSignedCurvatureRadius, ref float tightestTurnMinSignedCurvatureRadiusDistance, ref float maxNegativeSlopeRadius, ref float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, int recursionLevel, RacingLineItem itemLimit = null) {
            // Invalid input or an excessive depth ends the walk on this item, returning its own
            // point with lerp 0 instead of recursing further.
            bool hasRecursionError = false;
            if(float.IsNaN(remainingDistance)) {
                Logger.LogWarning("RacingLineItem", "\"GetPositionRec()\" was called with an invalid input distance (NAN)");
                hasRecursionError = true;
            }

            if(recursionLevel > MaxRecursionLevel) {
                Logger.LogError("RacingLineItem", "\"GetPositionRec()\" was called with too much recursion, aborting before we get a stack overflow");
                hasRecursionError = true;
            }

            if(hasRecursionError) {
                item = this;
                lerpCoefficient = 0.0f;
                return GetPosition(coefficient, lateralDeviationCoefficient);
            }

            try {
                // Distance already travelled from the start. Curvature statistics only begin once
                // it reaches minDistanceToConsiderCurvature.
                float distance = initialDistance - remainingDistance;

                if(minDistanceToConsiderCurvature <= distance) {
                    float absCurvatureRadius = Mathf.Abs(_curvatureRadius);

                    // A new turn starts only when the sign changes or no turn is open yet, and the
                    // radius exceeds turnAbsMaxCurvatureRadius. turnDistance records where it
                    // started.
                    if(turnSign == 0.0f || turnSign != Mathf.Sign(_curvatureRadius)) {
                        if(absCurvatureRadius > turnAbsMaxCurvatureRadius) {
                            turnSign = Mathf.Sign(_curvatureRadius);
                            turnDistance = distance;
                        }
                    }

                    // Uses >= so that among equal radii the farthest item wins.
                    if(Mathf.Abs(tightestTurnMinSignedCurvatureRadius) >= absCurvatureRadius) {
                        tightestTurnDistance = turnDistance;
                        tightestTurnMinSignedCurvatureRadius = _curvatureRadius;
                        tightestTurnMinSignedCurvatureRadiusDistance = distance;
                    }

                    // Keeps the negative slope radius closest to zero, which is the tightest
                    // downward bend. For example, -200 is recorded, then -50 replaces it, and a
                    // later -300 does not.
                    if(_slopeRadius < 0.0f && maxNegativeSlopeRadius <= _slopeRadius) {
                        maxNegativeSlopeRadius = _slopeRadius;
                        maxNegativeSlopeRadiusDistance = distance;
                    }
                }

                // Also record the next braking point item we find on the way as an early insertion position for braking points
                if(IsBrakingPoint && nextBrakingPointItem == null) {
                    nextBrakingPointItem = this;
                }

                // A fractional start between two items, given by a nonzero lerpCoefficient, is
                // folded into the remaining distance so the walk restarts from a whole item. For
                // example, with lerp 0.5 on a 10 m segment and -2 m remaining, the walk continues
                // with 3 m remaining.
                if(remainingDistance < 0.0f && lerpCoefficient > 0.0f) {
                    if(_nextItem != null && (itemLimit == null || (_nextItem != itemLimit && _nextItem.MainItem != itemLimit))) {
                        float nextItemEffectiveDistance = (_nextItem.GetPosition(coefficient, lateralDeviationCoefficient) - initialPosition).DotProduct(_forward);
                        remainingDistance += lerpCoefficient * nextItemEffectiveDistance;
                        lerpCoefficient = 0.0f;
                    }
                } else if(remainingDistance >= 0.0f && lerpCoefficient < 0.0f && _previousItem != null) {
                    if(itemLimit == null || (_previousItem != itemLimit && _previousItem.MainItem != itemLimit)) {
                        float previousItemEffectiveDistance = (_previousItem.GetPosition(coefficient, lateralDeviationCoefficient) - initialPosition).DotProduct(_previousItem.Forward);
                        // Backward fold example: lerp -0.5 on a previous segment of -10 m with 2 m
                        // remaining gives 2 - 5 = -3 m, so the walk then goes backwards from a
                        // whole item.
                        remainingDistance -= lerpCoefficient * previousItemEffectiveDistance;
                        lerpCoefficient = 0.0f;
                    }
                }

                if(remainingDistance >= 0.0f) {
                    // The limit also matches when the next item is grouped under it, so a walk
                    // started on a group stops at any of the group's members.
                    if(_nextItem == null || (itemLimit != null && (_nextItem == itemLimit || _nextItem.MainItem == itemLimit))) {
                        item = this;
                        lerpCoefficient = 0.0f;
                        return GetPosition(coefficient, lateralDeviationCoefficient);
                    }
                    
                    Vector3 nextItemPosition = _nextItem.GetPosition(coefficient, lateralDeviationCoefficient);
                    // The effective distance is the gap projected on this segment's forward, not
                    // the straight-line distance. After the first step, initialPosition is each
                    // item's own point, because the recursive call goes through the overload that
                    // recomputes it.
                    float nextItemEffectiveDistance = (nextItemPosition - initialPosition).DotProduct(_forward);
                    // Example: lerpCoefficient 0.25 on an 8 m segment with 3 m to go makes the
                    // remaining distance 5. That fits within the segment, so the result lies 5/8
                    // of the way to the next point.
                    remainingDistance += lerpCoefficient * nextItemEffectiveDistance;

                    // The target falls inside this segment. The return is a linear blend toward
                    // the next item, and lerpCoefficient is reported clamped to [0,1].
                    if(remainingDistance <= nextItemEffectiveDistance) {
                        item = this;
                        lerpCoefficient = Utils.ClampedIntervalLerp(remainingDistance, 0.0f, nextItemEffectiveDistance, 0.0f, 1.0f);
                        return Vector3.Lerp(initialPosition, nextItemPosition, remainingDistance / nextItemEffectiveDistance);
                    } else {
                        // Consumes this segment and continues on the next item one level deeper,
                        // with the lerp reset.
                        remainingDistance -= nextItemEffectiveDistance;

                        lerpCoefficient = 0.0f;
                        return _nextItem.GetPositionRec(initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, recursionLevel + 1);
                    }
                } else {
                    // Going backwards, the walk stops on this item at the chain start, or when the
                    // previous item is the limit or is grouped under it.
                    if(_previousItem == null || (itemLimit != null && (_previousItem == itemLimit || _previousItem.MainItem == itemLimit))) {
                        item = this;
                        lerpCoefficient = 0.0f;
                        return GetPosition(coefficient, lateralDeviationCoefficient);
                    } else {
                        Vector3 previousItemPosition = _previousItem.GetPosition(coefficient, lateralDeviationCoefficient);
                        // Uses the previous item's forward, so the distance is negative for a
                        // previous item that lies behind this one. An item 8 m behind gives -8.
                        float previousItemEffectiveDistance = (previousItemPosition - initialPosition).DotProduct(_previousItem.Forward);
                        remainingDistance -= lerpCoefficient * previousItemEffectiveDistance;

                        // Going backwards, previousItemEffectiveDistance is negative, so >= means
                        // the target lies within the previous segment.
                        if(remainingDistance >= previousItemEffectiveDistance) {
                            item = this;
                            lerpCoefficient = Utils.ClampedIntervalLerp(remainingDistance, previousItemEffectiveDistance, 0.0f, -1.0f, 0.0f);
                            // Example: -3 m remaining against -8 m gives a blend of 3/8 from this
                            // point toward the previous one.
                            return Vector3.Lerp(initialPosition, previousItemPosition, remainingDistance / previousItemEffectiveDistance);
                        } else {
                            remainingDistance -= previousItemEffectiveDistance;

                            lerpCoefficient = 0.0f;
                            return _previousItem.GetPositionRec(initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, recursionLevel + 1);
                        }
                    }
                }
            } catch(Exception exception) {
                // Any exception is logged and ends the walk at the start point. lerpCoefficient is
                // left as it was.
                Debug.LogError(String.Format("RacingLineItem.GetPositionRec1 exception: {0}", exception));
                item = this;

                return initialPosition;
            }
        }

        /// <summary>
        /// Same as the distance-based entry, but the start point is supplied by the caller. It is
        /// used only for the first segment.
        /// </summary>
        public Vector3 GetPosition(Vector3 initialPosition, float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float turnAbsMaxCurvatureRadius, out float tightestTurnDistance, out float tightestTurnMinSignedCurvatureRadius, out float tightestTurnMinSignedCurvatureRadiusDistance, out float maxNegativeSlopeRadius, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
            distance = Mathf.Clamp(distance, -10000.0f, 10000.0f);

            float turnSign = 0.0f;
            float turnDistance = 0.0f;
            tightestTurnDistance = 0.0f;
            tightestTurnMinSignedCurvatureRadius = float.MaxValue;
            tightestTurnMinSignedCurvatureRadiusDistance = 0.0f;
            maxNegativeSlopeRadius = float.MinValue;
            maxNegativeSlopeRadiusDistance = 0.0f;
            nextBrakingPointItem = null;

            return GetPositionRec(initialPosition, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, turnAbsMaxCurvatureRadius, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0, this);
        }

        public Vector3 GetPositionRec(Vector3 initialPosition, float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            float turnSign = 0.0f;
            float turnDistance = 0.0f;
            float tightestTurnDistance = 0.0f;
            float tightestTurnMinSignedCurvatureRadius = float.MaxValue;
            float tightestTurnMinSignedCurvatureRadiusDistance = 0.0f;
            float maxNegativeSlopeRadius = float.MinValue;
            float maxNegativeSlopeRadiusDistance = 0.0f;

            return GetPositionRec(initialPosition, initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, 0.0f, 0.0f, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0, itemLimit);
        }

        public Vector3 GetPosition(Vector3 initialPosition, float distance, float coefficient, float lateralDeviationCoefficient, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
            nextBrakingPointItem = null;
            return GetPositionRec(initialPosition, distance, distance, coefficient, lateralDeviationCoefficient, out item, ref lerpCoefficient, ref nextBrakingPointItem, this);
        }

        public Vector3 GetPositionRec(Vector3 initialPosition, float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            float turnSign = 0.0f;
            float turnDistance = 0.0f;
            float tightestTurnDistance = 0.0f;
            float tightestTurnMinSignedCurvatureRadius = float.MaxValue;
            float tightestTurnMinSignedCurvatureRadiusDistance = 0.0f;
            float maxNegativeSlopeRadius = float.MinValue;
            float maxNegativeSlopeRadiusDistance = 0.0f;
            RacingLineItem item;
            float lerpCoefficient = 0.0f;

            return GetPositionRec(initialPosition, initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, 0.0f, 0.0f, ref turnSign, ref turnDistance, ref tightestTurnDistance, ref tightestTurnMinSignedCurvatureRadius, ref tightestTurnMinSignedCurvatureRadiusDistance, ref maxNegativeSlopeRadius, ref maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, 0, itemLimit);
        }

        public Vector3 GetPosition(Vector3 initialPosition, float distance, float coefficient, float lateralDeviationCoefficient, out RacingLineItem nextBrakingPointItem) {
            nextBrakingPointItem = null;
            return GetPositionRec(initialPosition, distance, distance, coefficient, lateralDeviationCoefficient, ref nextBrakingPointItem, this);
        }

        /// <summary>
        /// Entry into the stop-at-threshold walk, starting from this item's own point for the
        /// chosen coefficient mode.
        /// </summary>
        public Vector3 GetPositionRec(float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            // Now we can output the closest item's position without ambiguity
            return GetPositionRec(GetPosition(coefficient, lateralDeviationCoefficient), initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, itemLimit);
        }

        public Vector3 GetPosition(float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            nextBrakingPointItem = null;
            return GetPositionRec(distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, this);
        }

        /// <summary>
        /// Discards the two distance outputs, for callers that only need the position and the
        /// reached item.
        /// </summary>
        internal Vector3 GetPositionRec(float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            float minAbsCurvatureRadiusDistance;
            float maxNegativeSlopeRadiusDistance;
            return GetPositionRec(initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, itemLimit);
        }

        public Vector3 GetPosition(float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            nextBrakingPointItem = null;
            return GetPositionRec(distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out item, ref lerpCoefficient, ref nextBrakingPointItem, this);
        }

        /// <summary>
        /// Variant that stops at the first item whose absolute radius is at or below
        /// minAbsCurvatureRadius, or whose negative slope is at or above maxNegativeSlopeRadius.
        /// Unused distance outputs are set to MaxValue or MinValue to mark "not hit".
        /// </summary>
        public Vector3 GetPositionRec(Vector3 initialPosition, float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            try {
                // Record the next braking point item we find on the way as an early insertion position for braking points
                if(IsBrakingPoint && nextBrakingPointItem == null) {
                    nextBrakingPointItem = this;
                }

                // Distance travelled so far. The threshold checks apply only once it reaches
                // minDistanceToConsiderCurvature.
                float distance = initialDistance - remainingDistance;

                if(minDistanceToConsiderCurvature <= distance) {
                    // Example: with minAbsCurvatureRadius 30, an item whose radius is -25 ends the
                    // walk here, records the distance and marks the slope distance as not hit.
                    if(minAbsCurvatureRadius >= Mathf.Abs(_curvatureRadius)) {
                        minAbsCurvatureRadiusDistance = distance;
                        maxNegativeSlopeRadiusDistance = float.MinValue;

                        item = this;
                        return GetPosition(coefficient, lateralDeviationCoefficient);
                    }

                    // With a threshold of -100, a slope radius of -60 stops the walk and -150 does
                    // not, because only bends at least as tight count.
                    if(_slopeRadius < 0.0f && maxNegativeSlopeRadius <= _slopeRadius) {
                        minAbsCurvatureRadiusDistance = float.MaxValue;
                        maxNegativeSlopeRadiusDistance = distance;

                        item = this;
                        return GetPosition(coefficient, lateralDeviationCoefficient);
                    }
                }

                if(remainingDistance >= 0.0f) {
                    if(_nextItem == null || (itemLimit != null && (_nextItem == itemLimit || _nextItem.MainItem == itemLimit))) {
                        minAbsCurvatureRadiusDistance = float.MaxValue;
                        maxNegativeSlopeRadiusDistance = float.MinValue;

                        item = this;
                        lerpCoefficient = 0.0f;
                        return GetPosition(coefficient, lateralDeviationCoefficient);
                    }
                    
                    Vector3 nextItemPosition = _nextItem.GetPosition(coefficient, lateralDeviationCoefficient);
                    // Unlike the first walk, a fractional start is not folded into
                    // remainingDistance here. lerpCoefficient only feeds the clamp below.
                    float nextItemEffectiveDistance = (nextItemPosition - initialPosition).DotProduct(_forward);

                    if(remainingDistance <= nextItemEffectiveDistance) {
                        minAbsCurvatureRadiusDistance = float.MaxValue;
                        maxNegativeSlopeRadiusDistance = float.MinValue;

                        item = this;
                        // Unlike the other walk, the current lerpCoefficient is the lower bound of
                        // the clamp range here.
                        lerpCoefficient = Utils.ClampedIntervalLerp(remainingDistance, 0.0f, nextItemEffectiveDistance, lerpCoefficient, 1.0f);
                        return Vector3.Lerp(initialPosition, nextItemPosition, remainingDistance / nextItemEffectiveDistance);
                    } else {
                        remainingDistance -= nextItemEffectiveDistance;

                        lerpCoefficient = 0.0f;
                        return _nextItem.GetPositionRec(initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem);
                    }
                } else {
                    if(_previousItem == null || (itemLimit != null && (_previousItem == itemLimit || _previousItem.MainItem == itemLimit))) {
                        minAbsCurvatureRadiusDistance = float.MaxValue;
                        maxNegativeSlopeRadiusDistance = float.MinValue;

                        item = this;
                        lerpCoefficient = 0.0f;
                        return GetPosition(coefficient, lateralDeviationCoefficient);
                    } else {
                        Vector3 previousItemPosition = _previousItem.GetPosition(coefficient, lateralDeviationCoefficient);
                        float previousItemEffectiveDistance = (previousItemPosition - initialPosition).DotProduct(_previousItem.Forward);

                        if(remainingDistance >= previousItemEffectiveDistance) {
                            minAbsCurvatureRadiusDistance = float.MaxValue;
                            maxNegativeSlopeRadiusDistance = float.MinValue;

                            item = this;
                            // Backward blend, with the current lerpCoefficient as the upper bound
                            // of the clamp range.
                            lerpCoefficient = Utils.ClampedIntervalLerp(remainingDistance, previousItemEffectiveDistance, 0.0f, -1.0f, lerpCoefficient);
                            return Vector3.Lerp(initialPosition, previousItemPosition, remainingDistance / previousItemEffectiveDistance);
                        } else {
                            remainingDistance -= previousItemEffectiveDistance;

                            lerpCoefficient = 0.0f;
                            return _previousItem.GetPositionRec(initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem);
                        }
                    }
                }
            } catch(Exception exception) {
                // Exceptions end the walk at the start point, with both distances marked as not
                // hit.
                Debug.LogError(String.Format("RacingLineItem.GetPositionRec2 exception: {0}", exception));
                minAbsCurvatureRadiusDistance = float.MaxValue;
                maxNegativeSlopeRadiusDistance = float.MinValue;

                item = this;

                return initialPosition;
            }
        }

        /// <summary>
        /// Discards the distance outputs.
        /// </summary>
        public Vector3 GetPositionRec(Vector3 initialPosition, float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out RacingLineItem item, ref float lerpCoefficient, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            float minAbsCurvatureRadiusDistance;
            float maxNegativeSlopeRadiusDistance;
            return GetPositionRec(initialPosition, initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, itemLimit);
        }

        public Vector3 GetPosition(Vector3 initialPosition, float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out RacingLineItem item, ref float lerpCoefficient, out RacingLineItem nextBrakingPointItem) {
            nextBrakingPointItem = null;
            return GetPositionRec(initialPosition, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out item, ref lerpCoefficient, ref nextBrakingPointItem, this);
        }

        /// <summary>
        /// Starts with lerp 0 and drops the reached item.
        /// </summary>
        public Vector3 GetPositionRec(Vector3 initialPosition, float initialDistance, float remainingDistance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, ref RacingLineItem nextBrakingPointItem, RacingLineItem itemLimit = null) {
            RacingLineItem item;
            float lerpCoefficient = 0.0f;

            return GetPositionRec(initialPosition, initialDistance, remainingDistance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, out item, ref lerpCoefficient, ref nextBrakingPointItem, itemLimit);
        }

        public Vector3 GetPosition(Vector3 initialPosition, float distance, float coefficient, float lateralDeviationCoefficient, float minDistanceToConsiderCurvature, float minAbsCurvatureRadius, float maxNegativeSlopeRadius, out float minAbsCurvatureRadiusDistance, out float maxNegativeSlopeRadiusDistance, out RacingLineItem nextBrakingPointItem) {
            nextBrakingPointItem = null;
            return GetPositionRec(initialPosition, distance, distance, coefficient, lateralDeviationCoefficient, minDistanceToConsiderCurvature, minAbsCurvatureRadius, maxNegativeSlopeRadius, out minAbsCurvatureRadiusDistance, out maxNegativeSlopeRadiusDistance, ref nextBrakingPointItem, this);
        }

        /// <summary>
        /// Projects the point onto the segment to the next item. The projection's far plane is
        /// perpendicular to the next item's forward, which keeps successive segments from
        /// overlapping. It returns true only when the point is also within the lateral limit.
        /// </summary>
        internal bool Contains(Vector3 point, Vector3 direction, bool rejectReversedItem, out bool isReversedItem, out float distance, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient, out float coefficient, out float lateralDeviationCoefficient, out float signedWidth, bool widthLimit) {
            // A zero direction, as passed by Contains(point), gives a dot product of 0 and never
            // counts as reversed.
            isReversedItem = Vector3.Dot(_forward, direction) < 0.0f;
            // A non-short-circuit &, but both operands are plain bools.
            if(rejectReversedItem & isReversedItem) {
                distance = float.MaxValue;
                nearestPosition = _position;
                nearestPositionLerpCoefficient = 0.0f;
                coefficient = 0.0f;
                lateralDeviationCoefficient = 0.0f;
                signedWidth = 0.0f;

                return false;
            }

            Vector3 deltaPosition = point - _position;

            // The last item has no segment. It reports the distance to its own point and never
            // contains anything.
            if(_nextItem == null) {
                distance = deltaPosition.magnitude;
                nearestPosition = _position;
                nearestPositionLerpCoefficient = 0.0f;
                coefficient = 0.0f;
                lateralDeviationCoefficient = 0.0f;
                signedWidth = 0.0f;

                return false;
            }

            // Points behind this item's plane, which is perpendicular to _forward, belong to an
            // earlier segment.
            float moveTowardsNextItem = Vector3.Dot(_forward, deltaPosition);
            if(moveTowardsNextItem < 0.0f) {
                distance = deltaPosition.magnitude;
                nearestPosition = _position;
                nearestPositionLerpCoefficient = 0.0f;
                coefficient = 0.0f;
                lateralDeviationCoefficient = 0.0f;
                signedWidth = 0.0f;

                return false;
            }

            Vector3 nextItemForward = _nextItem._forward;
            Vector3 moveAwayFromPoint = _nextItem._position - point;
            // minDist is how far the point lies before the next item's plane, measured along the
            // next item's forward. Zero or less means the point is at or past that plane and
            // belongs to a later segment.
            float minDist = Vector3.Dot(nextItemForward, moveAwayFromPoint);
            if(minDist <= 0.0f) {
                distance = moveAwayFromPoint.magnitude;
                nearestPosition = _nextItem._position;
                nearestPositionLerpCoefficient = 1.0f;
                coefficient = 0.0f;
                lateralDeviationCoefficient = 0.0f;
                signedWidth = 0.0f;

                return false;
            }

            // Dividing minDist by the cosine between the two forwards converts it to distance
            // along this segment. Nearly perpendicular or opposed forwards are rejected, so the
            // division stays safe.
            float dot = Vector3.Dot(_forward, nextItemForward);
            if(dot < Constants.Epsilon) {
                distance = moveAwayFromPoint.magnitude;
                nearestPosition = _nextItem._position;
                nearestPositionLerpCoefficient = 1.0f;
                coefficient = 0.0f;
                lateralDeviationCoefficient = 0.0f;
                signedWidth = 0.0f;

                return false;
            }

            minDist /= dot;

            // Fraction along the segment. For example, 3 m past this item and 1 m before the next
            // plane gives 0.75.
            nearestPositionLerpCoefficient = moveTowardsNextItem / (moveTowardsNextItem + minDist);

            // Update input item
            coefficient = Utils.Lerp(GetCoefficient(point), _nextItem.GetCoefficient(point), nearestPositionLerpCoefficient);

            // Lateral deviation coefficients and signed widths are measured at both items and
            // blended by the fraction along the segment, the same way as the coefficient.
            float nextSignedWidth;
            lateralDeviationCoefficient = Utils.Lerp(GetLateralDeviationCoefficient(point, out signedWidth), _nextItem.GetLateralDeviationCoefficient(point, out nextSignedWidth), nearestPositionLerpCoefficient);
            signedWidth = Utils.Lerp(signedWidth, nextSignedWidth, nearestPositionLerpCoefficient);

            // Output stuffs
            nearestPosition = Vector3.Lerp(_position, _nextItem._position, nearestPositionLerpCoefficient);

            // The nearest position above is the blend of the two points at that fraction, not an
            // exact perpendicular foot. Its distance to the point is reported.
            Vector3 deltaToNearestPosition = point - nearestPosition;
            distance = deltaToNearestPosition.magnitude;

            // Lerping and then normalizing gives the lateral axis at that fraction. The offset
            // measured along it decides containment below.
            Vector3 right = Vector3.Lerp(_right, _nextItem.Right, nearestPositionLerpCoefficient).normalized;
            float lateralDistance = Vector3.Dot(deltaToNearestPosition, right);

            // Without a width limit, any point within 50 m laterally counts as contained. With a
            // width limit, the interpolated total width on the side the point lies on, including
            // road sides, is used.
            if(!widthLimit) {
                return Mathf.Abs(lateralDistance) <= 50.0f;
            } else if(lateralDistance < 0.0f) {
                float totalLeftWidth = Mathf.Lerp(_totalLeftWidth, _nextItem._totalLeftWidth, nearestPositionLerpCoefficient);
                return -lateralDistance <= totalLeftWidth;
            } else {
                float totalRightWidth = Mathf.Lerp(_totalRightWidth, _nextItem._totalRightWidth, nearestPositionLerpCoefficient);
                return lateralDistance <= totalRightWidth;
            }
        }

        /// <summary>
        /// Base version: the item itself is both the nearest item and the main item, so both output
        /// pairs are identical. stayOnItemSeries and exploreAllItems are not used here.
        /// </summary>
        public virtual bool Contains(Vector3 point, Vector3 direction, bool rejectReversedItem, bool stayOnItemSeries, out bool isReversedItem, out float distance, out Vector3 mainItemNearestPosition, out float mainItemNearestPositionLerpCoefficient, out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient, out float coefficient, out float lateralDeviationCoefficient, out float signedWidth, bool widthLimit, bool exploreAllItems) {
            nearestItem = this;

            bool contains = Contains(point, direction, rejectReversedItem, out isReversedItem, out distance, out nearestPosition, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, widthLimit);

            mainItemNearestPosition = nearestPosition;
            mainItemNearestPositionLerpCoefficient = nearestPositionLerpCoefficient;

            return contains;
        }

        /// <summary>
        /// Quick test with a zero direction, the width limit on and no rejection of reversed items.
        /// </summary>
        public bool Contains(Vector3 point) {
            bool isReversedItem;
            float distance;
            Vector3 mainItemNearestPosition;
            float mainItemNearestPositionLerpCoefficient;
            RacingLineItem nearestItem;
            Vector3 nearestPosition;
            float nearestPositionLerpCoefficient, coefficient, lateralDeviationCoefficient, signedWidth;

            return Contains(point, Vector3.zero, false, false, out isReversedItem, out distance, out mainItemNearestPosition, out mainItemNearestPositionLerpCoefficient, out nearestItem, out nearestPosition, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, true, true);
        }

        /// <summary>
        /// Hysteresis: the wrong-way state turns on only when moving backwards against the item's
        /// forward, and turns off only when moving forwards along it. Dots within ±Epsilon keep the
        /// previous state.
        /// </summary>
        private bool IsOnWrongWay(bool previousOnWrongWayState, Vector3 direction, RacingLineItem nearestItem, float nearestLengthOffset) {
            // Example: when not on the wrong way, an offset of -0.5 and a dot of -0.9 switch the
            // state on. Once it is on, a positive offset and a dot above Epsilon are needed to
            // switch it off.
            float dot = nearestItem.Forward.DotProduct(direction);

            if(!previousOnWrongWayState) {
                if(nearestLengthOffset < 0.0f && dot < -Constants.Epsilon) {
                    return true;
                }
            } else if(nearestLengthOffset > 0.0f && dot > Constants.Epsilon) {
                return false;
            }

            return previousOnWrongWayState;
        }

        /// <summary>
        /// Searches backwards from this item for one that contains the point. It keeps the closest
        /// miss in the ref outputs and adds each passed segment length (negative here) to the
        /// length offsets. It stops when mainItemMaxLengthOffset is used up, at the chain start, or
        /// after MaxRecursionLevel steps.
        /// </summary>
        private bool TryGetPreviousNearestPositionRec(Vector3 point, Vector3 direction, bool rejectReversedItem, bool stayOnItemSeries, ref float minDistance, bool previousOnWrongWayState, ref bool isOnWrongWay, ref float mainItemMaxLengthOffset, ref Vector3 mainItemNearestPosition, ref float mainItemNearestLengthOffset, ref float mainItemNearestPositionLerpCoefficient, ref RacingLineItem nearestItem, ref Vector3 nearestPosition, ref float nearestLengthOffset, ref float nearestPositionLerpCoefficient, ref float coefficient, ref float lateralDeviationCoefficient, ref float signedWidth, bool widthLimit, bool exploreAllItems, int recursionLevel) {
            RacingLineItem item = this;
            if(float.IsNaN(item.Position.x)) {
                // Special code for point cloud items in editor during crash
                Logger.LogWarning("RacingLineItem", "\"TryGetPreviousNearestPositionRec()\" invalid position in item (NAN)");
                return false;
            }

            if(recursionLevel > MaxRecursionLevel) {
                Logger.LogError("RacingLineItem", "\"TryGetPreviousNearestPositionRec()\" was called with too much recursion, aborting before we get a stack overflow");
                return false;
            }

            // Test against main item first to avoid self intersecting junctions to break our contains test
            RacingLineItem mainItem = item.MainItem != null ? item.MainItem : item;
            if(!stayOnItemSeries && mainItem.IsJunctionItem) {
                item = mainItem;
            }

            bool isReversedItem;
            float distance;
            Vector3 currentItemNearestPosition;
            float currentItemNearestPositionLerpCoefficient;
            RacingLineItem itemNearestItem;
            Vector3 itemNearestPositionToReturn;
            float itemNearestPositionLerpCoefficient, itemCoefficient, itemLateralDeviationCoefficient, itemSignedWidth;

            // A hit ends the search. minDistance and all outputs then describe this segment, and
            // the wrong-way state is updated from the hit.
            if(item.Contains(point, direction, rejectReversedItem, stayOnItemSeries, out isReversedItem, out distance, out currentItemNearestPosition, out currentItemNearestPositionLerpCoefficient, out itemNearestItem, out itemNearestPositionToReturn, out itemNearestPositionLerpCoefficient, out itemCoefficient, out itemLateralDeviationCoefficient, out itemSignedWidth, widthLimit, exploreAllItems)) {
                minDistance = distance;
                mainItemNearestPosition = currentItemNearestPosition;
                // Offsets are measured back from the next item's position because this search
                // moves backwards.
                mainItemNearestLengthOffset += (currentItemNearestPosition - (mainItem.NextItem.Position)).DotProduct(mainItem.Forward);
                mainItemNearestPositionLerpCoefficient = currentItemNearestPositionLerpCoefficient;

                // Also update input item
                nearestItem = itemNearestItem;
                nearestPosition = itemNearestPositionToReturn;
                // The same backward measurement for the exact item, relative to its next item's
                // point.
                nearestLengthOffset += (itemNearestPositionToReturn - nearestItem.NextItem.Position).DotProduct(nearestItem.Forward);
                nearestPositionLerpCoefficient = itemNearestPositionLerpCoefficient;

                coefficient = itemCoefficient;
                lateralDeviationCoefficient = itemLateralDeviationCoefficient;
                signedWidth = itemSignedWidth;

                isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);

                return true;
            } else {
                // A miss replaces the outputs only when it is closer than the best so far, so the
                // search falls back to the nearest segment if nothing contains the point.
                if(distance < minDistance) {
                    minDistance = distance;
                    mainItemNearestPosition = currentItemNearestPosition;
                    mainItemNearestPositionLerpCoefficient = currentItemNearestPositionLerpCoefficient;
                    nearestItem = itemNearestItem;

                    nearestPosition = itemNearestPositionToReturn;
                    nearestPositionLerpCoefficient = itemNearestPositionLerpCoefficient;
                    coefficient = itemCoefficient;
                    lateralDeviationCoefficient = itemLateralDeviationCoefficient;
                    signedWidth = itemSignedWidth;

                    isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
                }
            }

            // Increment lengths
            float currentItemlength = (mainItem.Position - mainItem.NextItem.Position).DotProduct(mainItem.Forward);
            // The segment length is measured from the next point back to this one, so it is
            // negative. An 8 m segment adds -8 to both offsets and to the budget, leaving 12 of a
            // 20 m budget.
            mainItemNearestLengthOffset += currentItemlength;
            float itemNearestItemLength = (itemNearestItem.Position - itemNearestItem.NextItem.Position).DotProduct(itemNearestItem.Forward);
            nearestLengthOffset += itemNearestItemLength;

            // Decrement max length if any
            mainItemMaxLengthOffset += currentItemlength;
            if(mainItemMaxLengthOffset <= 0.0f) {
                return false;
            }

            // Didn't find a valid nearest position, try with previous item
            RacingLineItem previousItem = itemNearestItem.PreviousItem;
            // The search continues from the nearest item's predecessor, which is this item unless
            // Contains resolved to another member.
            if(previousItem != null) {
                return previousItem.TryGetPreviousNearestPositionRec(point, direction, rejectReversedItem, stayOnItemSeries, ref minDistance, previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset, ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient, ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient, ref coefficient, ref lateralDeviationCoefficient, ref signedWidth, widthLimit, exploreAllItems, recursionLevel + 1);
            }

            return false;
        }

        /// <summary>
        /// Forward counterpart of TryGetPreviousNearestPositionRec. Here segment lengths are
        /// positive and are subtracted from the remaining budget.
        /// </summary>
        private bool TryGetNextNearestPositionRec(Vector3 point, Vector3 direction, bool rejectReversedItem, bool stayOnItemSeries, ref float minDistance, bool previousOnWrongWayState, ref bool isOnWrongWay, ref float mainItemMaxLengthOffset, ref Vector3 mainItemNearestPosition, ref float mainItemNearestLengthOffset, ref float mainItemNearestPositionLerpCoefficient, ref RacingLineItem nearestItem, ref Vector3 nearestPosition, ref float nearestLengthOffset, ref float nearestPositionLerpCoefficient, ref float coefficient, ref float lateralDeviationCoefficient, ref float signedWidth, bool widthLimit, bool exploreAllItems, int recursionLevel) {
            RacingLineItem item = this;
            if(float.IsNaN(item.Position.x)) {
                // Special code for point cloud items in editor during crash
                Logger.LogWarning("RacingLineItem", "\"TryGetNextNearestPositionRec()\" invalid position in item (NAN)");
                return false;
            }

            if(recursionLevel > MaxRecursionLevel) {
                Logger.LogError("RacingLineItem", "\"TryGetNextNearestPositionRec()\" was called with too much recursion, aborting before we get a stack overflow");
                return false;
            }

            // Test against main item first to avoid self intersecting junctions to break our contains test
            RacingLineItem mainItem = item.MainItem != null ? item.MainItem : item;
            if(!stayOnItemSeries && mainItem.IsJunctionItem) {
                item = mainItem;
            }

            bool isReversedItem;
            float distance;
            Vector3 currentItemNearestPosition;
            float currentItemNearestPositionLerpCoefficient;
            RacingLineItem itemNearestItem;
            Vector3 itemNearestPositionToReturn;
            float itemNearestPositionLerpCoefficient, itemCoefficient, itemLateralDeviationCoefficient, itemSignedWidth;
            if(item.Contains(point, direction, rejectReversedItem, stayOnItemSeries, out isReversedItem, out distance, out currentItemNearestPosition, out currentItemNearestPositionLerpCoefficient, out itemNearestItem, out itemNearestPositionToReturn, out itemNearestPositionLerpCoefficient, out itemCoefficient, out itemLateralDeviationCoefficient, out itemSignedWidth, widthLimit, exploreAllItems)) {
                minDistance = distance;
                mainItemNearestPosition = currentItemNearestPosition;
                // Forward offsets are measured from this segment's start point.
                mainItemNearestLengthOffset += (currentItemNearestPosition - mainItem.Position).DotProduct(mainItem.Forward);
                mainItemNearestPositionLerpCoefficient = currentItemNearestPositionLerpCoefficient;

                // Also update input item
                nearestItem = itemNearestItem;
                nearestPosition = itemNearestPositionToReturn;
                nearestLengthOffset += (itemNearestPositionToReturn - nearestItem.Position).DotProduct(nearestItem.Forward);
                nearestPositionLerpCoefficient = itemNearestPositionLerpCoefficient;

                coefficient = itemCoefficient;
                lateralDeviationCoefficient = itemLateralDeviationCoefficient;
                signedWidth = itemSignedWidth;

                isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);

                return true;
            } else {
                if(distance < minDistance) {
                    minDistance = distance;
                    mainItemNearestPosition = currentItemNearestPosition;
                    mainItemNearestPositionLerpCoefficient = currentItemNearestPositionLerpCoefficient;
                    nearestItem = itemNearestItem;

                    nearestPosition = itemNearestPositionToReturn;
                    nearestPositionLerpCoefficient = itemNearestPositionLerpCoefficient;
                    coefficient = itemCoefficient;
                    lateralDeviationCoefficient = itemLateralDeviationCoefficient;
                    signedWidth = itemSignedWidth;
                    
                    isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);
                }
            }

            // Increment lengths
            RacingLineItem nextNearestItem = itemNearestItem.NextItem;
            // The chain end stops the search before any length is added.
            if(nextNearestItem == null) {
                return false;
            }

            // Positive segment length along the next item's forward. It is added to both offsets
            // and subtracted from the budget.
            float currentItemlength = (mainItem.NextItem.Position - mainItem.Position).DotProduct(mainItem.NextItem.Forward);
            mainItemNearestLengthOffset += currentItemlength;
            float itemNearestItemLength = (nextNearestItem.Position - itemNearestItem.Position).DotProduct(nextNearestItem.Forward);
            nearestLengthOffset += itemNearestItemLength;

            // Decrement max length if any
            mainItemMaxLengthOffset -= currentItemlength;
            if(mainItemMaxLengthOffset <= 0.0f) {
                return false;
            }

            // Didn't find a valid nearest position, try with next item
            return nextNearestItem.TryGetNextNearestPositionRec(point, direction, rejectReversedItem, stayOnItemSeries, ref minDistance, previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset, ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient, ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient, ref coefficient, ref lateralDeviationCoefficient, ref signedWidth, widthLimit, exploreAllItems, recursionLevel + 1);
        }

        /// <summary>
        /// Tests this item first. Offsets are measured from the caller's previous nearest
        /// positions, so they are frame-to-frame progress. On a miss, it searches backwards or
        /// forwards through the chain within mainItemMaxLengthOffset.
        /// </summary>
        public bool TryGetNearestPosition(Vector3 point, Vector3 direction, bool rejectReversedItem, bool stayOnItemSeries, bool isForwardSearch, bool previousOnWrongWayState, out bool isOnWrongWay, float mainItemMaxLengthOffset, Vector3 mainItemPreviousNearestPosition, out Vector3 mainItemNearestPosition, out float mainItemNearestLengthOffset, out float mainItemNearestPositionLerpCoefficient, Vector3 previousNearestPosition, out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestLengthOffset, out float nearestPositionLerpCoefficient, out float coefficient, out float lateralDeviationCoefficient, out float signedWidth, bool widthLimit = true, bool exploreAllItems = false) {
            RacingLineItem item = this;
            RacingLineItem mainItem = item.MainItem != null ? item.MainItem : item;
            // When the main item is a junction and the search may leave the item series, the
            // junction is tested as a whole.
            if(!stayOnItemSeries && mainItem.IsJunctionItem) {
                item = mainItem;
            }

            bool isReversedItem;
            float distance;
            // On a hit, the outputs come straight from Contains.
            if(item.Contains(point, direction, rejectReversedItem, stayOnItemSeries, out isReversedItem, out distance, out mainItemNearestPosition, out mainItemNearestPositionLerpCoefficient, out nearestItem, out nearestPosition, out nearestPositionLerpCoefficient, out coefficient, out lateralDeviationCoefficient, out signedWidth, widthLimit, exploreAllItems)) {
                // Offsets measure frame-to-frame progress. If the new nearest point is 2 m ahead
                // of the caller's previous one along the forward, the offset is 2.
                mainItemNearestLengthOffset = (mainItemNearestPosition - mainItemPreviousNearestPosition).DotProduct(mainItem.Forward);
                nearestLengthOffset = (nearestPosition - previousNearestPosition).DotProduct(nearestItem.Forward);

                isOnWrongWay = IsOnWrongWay(previousOnWrongWayState, direction, nearestItem, nearestLengthOffset);

                return true;
            }

            // Cleared before the fallbacks. The branches below restore the previous state where
            // they give up.
            isOnWrongWay = false;

            // Specific case for new items where nearestItem can be null (so that we can test against previous/next items with the below code)
            if(nearestItem == null || nearestItem.NextItem == null) {
                isOnWrongWay = previousOnWrongWayState;

                mainItemNearestLengthOffset = 0.0f;
                nearestLengthOffset = 0.0f;
                coefficient = 0.0f;
                lateralDeviationCoefficient = 0.0f;
                signedWidth = 0.0f;

                return false;
            }

            // Didn't find a valid nearest position, try with next item
            RacingLineItem nextItem = nearestItem.NextItem;

            if(!isForwardSearch) {
                // Increment lengths
                mainItemNearestLengthOffset = (mainItem.Position - mainItemPreviousNearestPosition).DotProduct(mainItem.Forward);
                nearestLengthOffset = (nearestItem.Position - previousNearestPosition).DotProduct(nearestItem.Forward);

                // Decrement max length if any
                mainItemMaxLengthOffset += mainItemNearestLengthOffset;

                // The backward search needs some budget left and a predecessor of the nearest
                // item.
                RacingLineItem itemNearestItemPreviousItem = nearestItem.PreviousItem;
                if(mainItemMaxLengthOffset <= 0.0f || itemNearestItemPreviousItem == null) {
                    isOnWrongWay = previousOnWrongWayState;

                    coefficient = 0.0f;
                    lateralDeviationCoefficient = 0.0f;
                    signedWidth = 0.0f;

                    return false;
                }

                // The miss distance from the first test seeds minDistance, so later segments
                // replace the outputs only when they are closer. The depth starts at 0.
                return itemNearestItemPreviousItem.TryGetPreviousNearestPositionRec(point, direction, rejectReversedItem, stayOnItemSeries, ref distance, previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset, ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient, ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient, ref coefficient, ref lateralDeviationCoefficient, ref signedWidth, widthLimit, exploreAllItems, 0);
            } else {
                // Increment lengths
                mainItemNearestLengthOffset = (mainItem.NextItem != null ? (mainItem.NextItem.Position - mainItemPreviousNearestPosition).DotProduct(mainItem.NextItem.Forward) : 0.0f);
                // Forward search: the main offset reaches to the start of the next segment, and is
                // 0 when the main item has no next item.
                nearestLengthOffset = (nextItem.Position - previousNearestPosition).DotProduct(nearestItem.Forward);

                // The lateral outputs are filled from the nearest item first, so they hold values
                // even if the forward search finds no hit.
                coefficient = nearestItem.GetCoefficient(point);
                lateralDeviationCoefficient = nearestItem.GetLateralDeviationCoefficient(point, out signedWidth);

                // Decrement max length if any
                mainItemMaxLengthOffset -= mainItemNearestLengthOffset;
                if(mainItemMaxLengthOffset <= 0.0f) {
                    isOnWrongWay = previousOnWrongWayState;
                    return false;
                }

                return nextItem.TryGetNextNearestPositionRec(point, direction, rejectReversedItem, stayOnItemSeries, ref distance, previousOnWrongWayState, ref isOnWrongWay, ref mainItemMaxLengthOffset, ref mainItemNearestPosition, ref mainItemNearestLengthOffset, ref mainItemNearestPositionLerpCoefficient, ref nearestItem, ref nearestPosition, ref nearestLengthOffset, ref nearestPositionLerpCoefficient, ref coefficient, ref lateralDeviationCoefficient, ref signedWidth, widthLimit, exploreAllItems, 0);
            }
        }

        /// <summary>
        /// Extends a turn while the curvature sign matches the first item and the absolute radius
        /// stays at or below absMaxCurvatureRadius. It adds up length and the bent angle
        /// (length/radius in degrees). The first item that breaks the run is still added to items
        /// and returned as lastItem, with true.
        /// </summary>
        private bool TryGetNextTurnRec(RacingLineItem limitItem, float firstItemCurvatureRadius, float absMaxCurvatureRadius, out RacingLineItem lastItem, ref float length, ref float angleInDeg, ref RacingLineItem apexItem, ref List<RacingLineItem> items, int recursionLevel) {
            if(recursionLevel > MaxRecursionLevel) {
                lastItem = this;
                Logger.LogError("RacingLineItem", "\"TryGetNextTurnRec()\" was called with too much recursion, aborting before we get a stack overflow");
                return false;
            }

            // The item is added before the checks, so the chain end and the item that breaks the
            // run are both included in items.
            items.Add(this);

            if(_nextItem == null) {
                lastItem = this;
                return false;
            }

            float itemCurvatureRadiusSignum = Mathf.Sign(_curvatureRadius);
            float itemAbsMaxCurvatureRadius = Mathf.Abs(_curvatureRadius);

            // Mathf.Sign returns 1 for 0, so a zero radius counts as the positive direction. The
            // run breaks on a sign change or on a radius wider than the limit.
            if(Mathf.Sign(firstItemCurvatureRadius) != itemCurvatureRadiusSignum || itemAbsMaxCurvatureRadius > absMaxCurvatureRadius) {
                lastItem = this;
                return true;
            }

            length += _positionOffsetToNextItemMagnitude;
            // Signed angle from arc length over radius. For example, a 10 m step on a 50 m radius
            // adds about 11.5°.
            angleInDeg += Constants.RadToDeg * (_positionOffsetToNextItemMagnitude / _curvatureRadius);

            // The apex is the item with the most extreme coefficient toward the inside of the
            // turn: the largest coefficient for a positive radius, the smallest for a negative
            // one.
            if(itemCurvatureRadiusSignum == 1.0f) {
                // Going left
                if(apexItem == null || apexItem.Coefficient < Coefficient) {
                    apexItem = this;
                }
            } else {
                // Going right
                if(apexItem == null || apexItem.Coefficient > Coefficient) {
                    apexItem = this;
                }
            }

            // Should limit turns against next junction to avoid managing items with different weights like driving on sidewalks or grass
            if(this == limitItem || _mainItem == limitItem) {
                // The limit is tested after this item's segment and angle have been added, so the
                // limit item's segment is part of the turn.
                lastItem = limitItem;
                return false;
            }

            return _nextItem.TryGetNextTurnRec(limitItem, firstItemCurvatureRadius, absMaxCurvatureRadius, out lastItem, ref length, ref angleInDeg, ref apexItem, ref items, recursionLevel + 1);
        }

        /// <summary>
        /// Skips items straighter than absMaxCurvatureRadius, then measures a turn. Turns shorter
        /// than minLength or flatter than absMinAngleInDeg are discarded and the search moves on.
        /// hasToContinue is true only when a turn was found without reaching the chain end or
        /// limitItem.
        /// </summary>
        public bool TryGetNextTurn(RacingLineItem limitItem, float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, out RacingLineItem firstItem, out RacingLineItem lastItem, out float distance, out float length, out float angleInDeg, out RacingLineItem apexItem, ref List<RacingLineItem> items, out bool hasToContinue) {
            // currenLastPassed is the search cursor. Each pass of the loop below restarts every
            // output from it, and a run that is too short or too flat is discarded so the search
            // resumes after it.
            RacingLineItem currenLastPassed = this;

            do {
                // Test if this item can be used as a valid turn start item
                firstItem = currenLastPassed;
                lastItem  = currenLastPassed;
                distance = 0.0f;
                length = 0.0f;
                angleInDeg = 0.0f;
                apexItem = null;
                items.Clear();

                // Items wider than the limit are skipped. Reaching the limit or the chain end
                // while skipping means there is no turn, with hasToContinue false.
                while(Mathf.Abs(currenLastPassed._curvatureRadius) > absMaxCurvatureRadius) {
                    if(currenLastPassed == limitItem || currenLastPassed.NextItem == null) {
                        apexItem = null;
                        items.Clear();
                        hasToContinue = false;

                        return false;
                    }

                    // Accumulates this item's own segment length for each skipped item.
                    distance += _positionOffsetToNextItemMagnitude;
                    currenLastPassed = currenLastPassed.NextItem;
                    firstItem = currenLastPassed;
                }

                // Compute turn items' info if possible and isn't a too small or derisory turn
                if(!currenLastPassed.TryGetNextTurnRec(limitItem, currenLastPassed._curvatureRadius, absMaxCurvatureRadius, out lastItem, ref length, ref angleInDeg, ref apexItem, ref items, 0)) {
                    // A false result means the run reached the chain end, the limit or the depth
                    // cap. The turn is then judged on its length and angle alone, and no further
                    // search follows.
                    hasToContinue = false;

                    return length >= minLength && Mathf.Abs(angleInDeg) >= absMinAngleInDeg;
                }

                // Always advances at least one item, so a one-item run cannot loop forever.
                currenLastPassed = lastItem != currenLastPassed ? lastItem : lastItem.NextItem;
            } while (length < minLength || Mathf.Abs(angleInDeg) < absMinAngleInDeg);

            // Can try with next turn if needed
            hasToContinue = true;

            // Otherwise
            return true;
        }

        /// <summary>
        /// Returns RacingLineTurn.Null when no turn qualifies.
        /// </summary>
        public bool TryGetNextTurn(float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, out RacingLineTurn turn, ref List<RacingLineItem> items) {
            RacingLineItem firstItem, lastItem, apexItem;
            float distance, length, angleInDeg;
            bool hasToContinue;

            // The previous item serves as the limit, so a closed loop stops after one lap.
            if(!TryGetNextTurn(PreviousItem, minLength, absMinAngleInDeg, absMaxCurvatureRadius, out firstItem, out lastItem, out distance, out length, out angleInDeg, out apexItem, ref items, out hasToContinue)) {
                turn = RacingLineTurn.Null;
                return false;
            }

            turn = new RacingLineTurn(firstItem, lastItem, distance, length, angleInDeg, apexItem, items);
            return true;
        }

        /// <summary>
        /// Appends turns to the list until no more can be found or the summed length reaches
        /// maxTotalLength. It always returns true.
        /// </summary>
        public bool TryGetTurns(RacingLineItem limitItem, float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, ref List<RacingLineTurn> turns, ref List<RacingLineItem> items, float maxTotalLength = float.MaxValue) {
            RacingLineItem firstItem, lastItem, apexItem;
            float distance, length, angleInDeg;
            float currentTotalLength = 0.0f;
            bool hasToContinue;
            
            RacingLineItem previousItem = this;

            do {
                // The next search starts at the found turn's last item, which is the item that
                // broke the run, so consecutive turns can share it.
                if(previousItem.TryGetNextTurn(limitItem, minLength, absMinAngleInDeg, absMaxCurvatureRadius, out firstItem, out lastItem, out distance, out length, out angleInDeg, out apexItem, ref items, out hasToContinue)) {
                    turns.Add(new RacingLineTurn(firstItem, lastItem, distance, length, angleInDeg, apexItem, items));

                    previousItem = lastItem;
                }

                // A stop at the chain end or at the limit ends the loop, even when that last call
                // found a turn.
                if(!hasToContinue) {
                    break;
                }

                // Each accepted turn's length counts toward maxTotalLength.
                currentTotalLength += length;
            } while (currentTotalLength < maxTotalLength);

            return true;
        }

        /// <summary>
        /// Distance is accumulated with this item's own segment length for each step, not the
        /// length of each item passed.
        /// </summary>
        internal bool TryGetNextBrakingPointItem(RacingLineItem limitItem, out RacingLineItem nextBrakingPointItem, out float distance, float maxDistance = float.MaxValue) {
            distance = 0.0f;
            RacingLineItem item = this;
            // The start item counts, so the distance is 0 when this item is already a braking
            // point.
            while(!item.IsBrakingPoint) {
                // maxDistance is checked before each step, so the item found can lie one step past
                // it.
                if(item == limitItem || distance > maxDistance || item.NextItem == null) {
                    nextBrakingPointItem = null;
                    return false;
                }

                item = item.NextItem;
                distance += _positionOffsetToNextItemMagnitude;
            }

            nextBrakingPointItem = item;

            return true;
        }

        /// <summary>
        /// Backward counterpart. It adds this item's incoming segment length for each step.
        /// </summary>
        internal bool TryGetPreviousBrakingPointItem(RacingLineItem limitItem, out RacingLineItem previousBrakingPointItem, out float distance, float maxDistance = float.MaxValue) {
            distance = 0.0f;
            RacingLineItem item = this;
            while(!item.IsBrakingPoint) {
                if(item == limitItem || distance > maxDistance || item.PreviousItem == null) {
                    previousBrakingPointItem = null;
                    return false;
                }

                item = item.PreviousItem;
                distance += _positionOffsetFromPreviousItemMagnitude;
            }

            previousBrakingPointItem = item;

            return true;
        }

        /// <summary>
        /// Always 0 in this class.
        /// </summary>
        internal float GetBumpRadius() {
            return 0.0f;
        }

        /// <summary>
        /// Builds a transient item between two items. Geometry is interpolated directly, and the
        /// neighbour links are set without SetPreviousItem or SetNextItem, so the neighbours'
        /// co-item indices and data stay untouched.
        /// </summary>
        internal void Lerp(RacingLineItem previousItem, RacingLineItem nextItem, float lerpCoefficient) {
            _index        = previousItem._index;
            _arcIndex     = previousItem._arcIndex;
            _arcTime      = previousItem._arcTime;

            _isInJunctionSection = previousItem._isInJunctionSection;

            // The links are written directly, so the neighbours are not told about this transient
            // item.
            _previousItem = previousItem;
            _nextItem     = nextItem;

            _coefficient          = Mathf.Lerp(previousItem._coefficient,          nextItem._coefficient,          lerpCoefficient);
            _leftPosition         = Vector3.Lerp(previousItem._leftPosition,       nextItem._leftPosition,         lerpCoefficient);
            _rightPosition        = Vector3.Lerp(previousItem._rightPosition,      nextItem._rightPosition,        lerpCoefficient);
            _vehicleHalfWidth     = Mathf.Lerp(previousItem._vehicleHalfWidth,     nextItem._vehicleHalfWidth,     lerpCoefficient);
            _wallOffset           = Mathf.Lerp(previousItem._wallOffset,           nextItem._wallOffset,           lerpCoefficient);
            // The blended axis is renormalized, because a linear blend of two different unit
            // vectors is shorter than unit length.
            _right                = Vector3.Lerp(previousItem._right,              nextItem._right,                lerpCoefficient).normalized;
            _effectiveLeftPosition  = Vector3.Lerp(previousItem._effectiveLeftPosition,  nextItem._effectiveLeftPosition,  lerpCoefficient);
            _effectiveRightPosition = Vector3.Lerp(previousItem._effectiveRightPosition, nextItem._effectiveRightPosition, lerpCoefficient);
            _minCoefficient       = Mathf.Lerp(previousItem._minCoefficient,       nextItem._minCoefficient,       lerpCoefficient);
            _maxCoefficient       = Mathf.Lerp(previousItem._maxCoefficient,       nextItem._maxCoefficient,       lerpCoefficient);
            _position             = Vector3.Lerp(previousItem._position,           nextItem._position,             lerpCoefficient);
            _weight               = Mathf.Lerp(previousItem._weight,               nextItem._weight,               lerpCoefficient);

            // Road side widths, extreme positions, flags and co-item indices are not blended, so
            // they keep this instance's earlier values. The frame, offsets and widths are rebuilt
            // from the blended points.
            UpdatePrecomputedData();
        }

        /// <summary>
        /// Replaces both edges in one call and rebuilds the derived data once.
        /// </summary>
        public void UpdateInternalData(Vector3 leftPosition, Vector3 rightPosition) {
            _leftPosition = leftPosition;
            _rightPosition = rightPosition;
            InitializeInternalData();
        }

        /// <summary>
        /// lerpCoefficient in [-1,0] blends from the previous item and in (0,1] toward the next
        /// one. The matching neighbour must exist.
        /// </summary>
        public Vector3 GetLeftPosition(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _leftPosition;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._leftPosition, _leftPosition, lerpCoefficient + 1.0f);
            }

            // Vector3.Lerp clamps its factor to [0,1], so a factor above 1 returns the next item's
            // edge. The other position getters below behave the same way.
            return Vector3.Lerp(_leftPosition, _nextItem._leftPosition, lerpCoefficient);
        }

        public Vector3 GetRightPosition(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _rightPosition;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._rightPosition, _rightPosition, lerpCoefficient + 1.0f);
            }

            return Vector3.Lerp(_rightPosition, _nextItem._rightPosition, lerpCoefficient);
        }

        public Vector3 GetExtremeLeftPosition(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _extremeLeftPosition;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._extremeLeftPosition, _extremeLeftPosition, lerpCoefficient + 1.0f);
            }

            return Vector3.Lerp(_extremeLeftPosition, _nextItem._extremeLeftPosition, lerpCoefficient);
        }

        public Vector3 GetExtremeRightPosition(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _extremeRightPosition;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._extremeRightPosition, _extremeRightPosition, lerpCoefficient + 1.0f);
            }

            return Vector3.Lerp(_extremeRightPosition, _nextItem._extremeRightPosition, lerpCoefficient);
        }

        public Vector3 GetEffectiveLeftPosition(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _effectiveLeftPosition;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._effectiveLeftPosition, _effectiveLeftPosition, lerpCoefficient + 1.0f);
            }

            return Vector3.Lerp(_effectiveLeftPosition, _nextItem._effectiveLeftPosition, lerpCoefficient);
        }

        public Vector3 GetEffectiveRightPosition(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _effectiveRightPosition;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._effectiveRightPosition, _effectiveRightPosition, lerpCoefficient + 1.0f);
            }

            return Vector3.Lerp(_effectiveRightPosition, _nextItem._effectiveRightPosition, lerpCoefficient);
        }

        /// <summary>
        /// useSlerp rotates between the two axes instead of blending them linearly. Both results
        /// are renormalized.
        /// </summary>
        public Vector3 GetRight(float lerpCoefficient, bool useSlerp = false) {
            if(lerpCoefficient == 0.0f) {
                return _right;
            }

            if(useSlerp) {
                if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                    return Vector3.Slerp(_previousItem._right, _right, lerpCoefficient + 1.0f).normalized;
                }

                return Vector3.Slerp(_right, _nextItem._right, lerpCoefficient).normalized;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._right, _right, lerpCoefficient + 1.0f).normalized;
            }

            return Vector3.Lerp(_right, _nextItem._right, lerpCoefficient).normalized;
        }

        /// <summary>
        /// Up is always blended linearly and then renormalized.
        /// </summary>
        public Vector3 GetUp(float lerpCoefficient) {
            if(lerpCoefficient == 0.0f) {
                return _up;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._up, _up, lerpCoefficient + 1.0f).normalized;
            }

            return Vector3.Lerp(_up, _nextItem._up, lerpCoefficient).normalized;
        }

        public Vector3 GetForward(float lerpCoefficient, bool useSlerp = false) {
            if(lerpCoefficient == 0.0f) {
                return _forward;
            }

            if(useSlerp) {
                if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                    return Vector3.Slerp(_previousItem._forward, _forward, lerpCoefficient + 1.0f).normalized;
                }

                return Vector3.Slerp(_forward, _nextItem._forward, lerpCoefficient).normalized;
            }

            if(lerpCoefficient.IsContained(-1.0f, 0.0f)) {
                return Vector3.Lerp(_previousItem._forward, _forward, lerpCoefficient + 1.0f).normalized;
            }

            return Vector3.Lerp(_forward, _nextItem._forward, lerpCoefficient).normalized;
        }

        /// <summary>
        /// Combines the interpolated forward and up. At lerp 0 on the last item, both are zero
        /// vectors.
        /// </summary>
        public Quaternion GetRotation(float lerpCoefficient) {
            return Quaternion.LookRotation(GetForward(lerpCoefficient), GetUp(lerpCoefficient));
        }

        /// <summary>
        /// Resets the simulation state and recentres the point through the setter, so a locked item
        /// keeps its coefficient.
        /// </summary>
        internal void ClearPhysicalParameters() {
            _impulse = Vector3.zero;
            _velocity = Vector3.zero;
            _angularVelocity = Vector3.zero;

            Coefficient = 0.5f;
        }

        /// <summary>
        /// The impulse magnitude is capped at the current speed plus the configured maximum, so one
        /// step cannot jump far. Velocity is then projected onto _right, so the point only slides
        /// across the road, and SetPosition clamps it to the coefficient range.
        /// </summary>
        internal void ApplyImpulse(float deltaTime, float maxImpulseMagnitudeParams) {
            // Example: with speed 1 and a limit of 2, an impulse of 5 is scaled to 3. The velocity
            // becomes the old velocity plus that impulse, keeps only its component along _right,
            // and moves the point by velocity times deltaTime.
            float impulseMagnitude = _impulse.magnitude;
            if(impulseMagnitude > Constants.Epsilon) {
                float max = _velocity.magnitude + maxImpulseMagnitudeParams;
                if(max < impulseMagnitude) {
                    _impulse *= max / impulseMagnitude;
                }
            }

            _velocity += _impulse;

            _impulse = Vector3.zero;

            _velocity = _right * _velocity.DotProduct(_right);
            
            Vector3 newPosition = _position + _velocity * deltaTime;
            // SetPosition does not check the lock. TryApplyImpulse and TrySimulatePosition handle
            // locked items before reaching here.
            SetPosition(newPosition);
        }

        /// <summary>
        /// A locked item drops all simulation state and only refreshes its cache.
        /// </summary>
        internal bool TryApplyImpulse(float deltaTime, RacingLineBuilderParams racingLineBuilderParams) {
            if(IsCoefficientLocked) {
                _velocity = Vector3.zero;
                _impulse = Vector3.zero;
                _angularVelocity = Vector3.zero;

                TryUpdateData();

                return false;
            }

            ApplyImpulse(deltaTime, racingLineBuilderParams.MaxImpulseMagnitude);
            return true;
        }


        /// <summary>
        /// One spring-damper step. A longitudinal spring to the next item pulls points together (a
        /// shorter path), and an angular spring against the previous item's heading straightens the
        /// line. Equal and opposite impulses go to the neighbours. It returns false at itemLimit or
        /// at a chain end, which stops the recursive sweep.
        /// </summary>
        internal bool TrySimulatePosition(bool isComputingShortestPath, RacingLineBuilderParams racingLineBuilderParams, RacingLineItem itemLimit) {
            // A locked item keeps its place but refreshes its cache. The sweep continues unless
            // this is the limit or the chain end.
            if(IsCoefficientLocked) {
                TryUpdateData();
                return this != itemLimit && _nextItem != null;
            }

            // The first item has nothing to bend against, so it stays fixed.
            if(_previousItem == null) {
                return _nextItem != null;
            }

            // The last item only integrates the impulses its neighbour pushed onto it, and then
            // stops the sweep.
            if(_nextItem == null) {
                ApplyImpulse(racingLineBuilderParams.SimulationTimeStep, racingLineBuilderParams.MaxImpulseMagnitude);
                return false;
            }

            // 1. Next item
            
            // Compute forces
            float error = _positionOffsetToNextItemMagnitude;

            float stiffness   = racingLineBuilderParams.GetStiffness(isComputingShortestPath, error);
            float dampingCoef = racingLineBuilderParams.GetDamping(isComputingShortestPath);

            // The spacing to the next item is the spring error. It is never negative, so the
            // spring always pulls this point toward the next one.
            float forwardForce = stiffness * error * racingLineBuilderParams.SimulationTimeStep;
            // Relative speed along the segment. The damping term opposes it.
            float velocity = Vector3.Dot(_velocity - _nextItem.Velocity, _forward);

            float dampingForce = -dampingCoef * velocity * racingLineBuilderParams.SimulationTimeStep;

            // Prepare impulses
            Vector3 impulse = _forward * (forwardForce + dampingForce);
            _impulse += impulse;
            // The next item receives the opposite impulse, so the pair is pulled together without
            // a net push.
            _nextItem._impulse -= impulse;

            // Add damping on right axis velocity
            _impulse += -racingLineBuilderParams.Damping * _right * Vector3.Dot(_velocity, _right) * racingLineBuilderParams.SimulationTimeStep;

            // 2. Previous item
            float angle = Mathf.Asin(Vector3.Cross(_previousItem.Forward, _forward).DotProduct(_up));

            // The angle is the signed heading change from the previous segment to this one, taken
            // as Asin of the cross product along _up. A 0.1 rad bend gives 0.1.
            float angularStiffness   = racingLineBuilderParams.GetAngularStiffness(isComputingShortestPath, angle);
            float angularDampingCoef = racingLineBuilderParams.GetAngularDamping(isComputingShortestPath);

            float angularForce = angularStiffness * angle * racingLineBuilderParams.SimulationTimeStep;

            float angularVelocity = Vector3.Dot(_angularVelocity - _previousItem._angularVelocity, _up);

            float angularDampingForce = -angularDampingCoef * angularVelocity * racingLineBuilderParams.SimulationTimeStep;

            // The lateral force is divided by the incoming segment length, so short segments react
            // more strongly. Half of it is taken back from each neighbour so that the bend is
            // spread out.
            impulse = _upCrossForward * (angularForce + angularDampingForce) / _positionOffsetFromPreviousItemMagnitude;

            _impulse += impulse;

            Vector3 halfImpulse = 0.5f * impulse;
            _previousItem._impulse -= halfImpulse;
            _nextItem._impulse     -= halfImpulse;

            // Only this item's impulse is applied now. What was pushed onto the next item is
            // applied when the sweep reaches it, and the previous item's share waits for the next
            // sweep.
            ApplyImpulse(racingLineBuilderParams.SimulationTimeStep, racingLineBuilderParams.MaxImpulseMagnitude);

            return this != itemLimit;
        }

        /// <summary>
        /// Sweeps forward from this item until TrySimulatePosition returns false.
        /// </summary>
        internal bool TrySimulatePositionRec(bool isComputingShortestPath, RacingLineBuilderParams racingLineBuilderParams, RacingLineItem itemLimit) {
            // Short-circuit evaluation recurses only while TrySimulatePosition returns true, so
            // the result is true once the sweep stops. The depth grows with the number of items
            // swept.
            return !TrySimulatePosition(isComputingShortestPath, racingLineBuilderParams, itemLimit) || _nextItem.TrySimulatePositionRec(isComputingShortestPath, racingLineBuilderParams, itemLimit);
        }

        /// <summary>
        /// Moves this item along its lateral line so that the previous item would get the requested
        /// radius. It returns whether the previous item's radius is within the relative tolerance.
        /// For example, a request of 50 against an actual 45 gives 0.1.
        /// </summary>
        public bool TrySetPreviousItemCurvatureRadius(float curvatureRadius, float maxCurvatureRadiusVariation) {
            Vector3 positionOffsetOnEdge = PreviousItem.PositionOffsetFromPreviousItem;
            Vector3 edgePosition = PreviousItem.Position;
            Vector3 edgeUp = PreviousItem.Up;

            Vector3 nextItemPosition;
            // If no intersection is found, the item stays put and the tolerance check still runs.
            // SetPosition clamps the result to the coefficient range.
            if(TryGetNextItemPosition(positionOffsetOnEdge, edgePosition, edgeUp, Position, Right, curvatureRadius, out nextItemPosition)) {
                SetPosition(nextItemPosition);
            }

            // SetPosition refreshes the neighbours, so PreviousItem.CurvatureRadius already
            // reflects the move.
            return Mathf.Abs((curvatureRadius - PreviousItem.CurvatureRadius) / curvatureRadius) <= maxCurvatureRadiusVariation;
        }

        public bool TrySetNextItemCurvatureRadius(float curvatureRadius, float maxCurvatureRadiusVariation) {
            Vector3 positionOffsetOnEdge = -NextItem.PositionOffsetToNextItem;
            Vector3 edgePosition = NextItem.Position;
            Vector3 edgeUp = PreviousItem.Up;

            Vector3 nextItemPosition;
            // The radius is negated because the bend is measured from the next item looking back.
            if(TryGetNextItemPosition(positionOffsetOnEdge, edgePosition, edgeUp, Position, Right, -curvatureRadius, out nextItemPosition)) {
                SetPosition(nextItemPosition);
            }

            return Mathf.Abs((curvatureRadius - NextItem.CurvatureRadius) / curvatureRadius) <= maxCurvatureRadiusVariation;
        }

        /// <summary>
        /// Curvature is the segment length over the absolute radius. It is not computable at either
        /// chain end.
        /// </summary>
        internal bool TryComputeCurvature(out float curvature) {
            if(PreviousItem == null || NextItem == null) {
                curvature = 0.0f;
                return false;
            }

            float distance = PositionOffsetToNextItem.magnitude;

            // Example: a 5 m segment on a -50 m radius gives 0.1, and a zero radius gives
            // float.MaxValue.
            curvature = CurvatureRadius != 0.0f ? distance / Mathf.Abs(CurvatureRadius) : float.MaxValue;
            return true;
        }

        internal bool TryComputeWeight(out float weight) {
            if(PreviousItem == null || NextItem == null) {
                // At a chain end the stored weight is returned unchanged, together with false.
                weight = Weight;
                return false;
            }

            // Weight is the same ratio, capped at 100000. A zero radius also gives the cap.
            weight = CurvatureRadius != 0.0f ? Mathf.Min(100000, PositionOffsetToNextItem.magnitude / Mathf.Abs(CurvatureRadius)) : 100000.0f;
            _weight = weight;

            return true;
        }

        public override bool Equals(object otherObject) {
            // Requires the exact same runtime type, so a plain item never equals a group item.
            if(otherObject == null || GetType() != otherObject.GetType()) {
                return false;
            }

            RacingLineItem otherItem = otherObject as RacingLineItem;

            // Only serialized fields are compared. Links and cached geometry are ignored.
            if( _version != otherItem._version ||
                _index != otherItem._index ||
                _coItemIndex != otherItem._coItemIndex ||
                _arcIndex != otherItem._arcIndex ||
                _arcTime != otherItem._arcTime ||
                _previousItemCoItemIndex != otherItem._previousItemCoItemIndex ||
                _nextItemCoItemIndex != otherItem._nextItemCoItemIndex ||
                _coefficient != otherItem._coefficient ||
                _leftPosition != otherItem._leftPosition ||
                _leftRoadSideWidth != otherItem._leftRoadSideWidth ||
                _rightPosition != otherItem._rightPosition ||
                _rightRoadSideWidth != otherItem._rightRoadSideWidth ||
                _isReversed != otherItem._isReversed ||
                _roadSidesAsRoad != otherItem._roadSidesAsRoad ||
                _forbiddenRoadSides != otherItem._forbiddenRoadSides ||
                _vehicleHalfWidth != otherItem._vehicleHalfWidth ||
                _wallOffset != otherItem._wallOffset ||
                _weight != otherItem._weight ||
                _isInTurn != otherItem._isInTurn ||
                _isBrakingPoint != otherItem._isBrakingPoint) {
                return false;
            }

            return true;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
