using UnityEngine;
using System;
using Drasario.RoadGraph;
using Drasario.Common;
using Drasario.Serialization;
using System.Collections.Generic;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Helper for <see cref="Track"/>'s <see cref="Block"/> and <see cref="Arc"/>.
    /// </summary>
    [System.Serializable]
    public class RoadSignage
    {
        #region Member instances

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _turnMinLength = 50f;
        /// <summary>
        /// Minimum length of straight or curved road to set a sign before turn.
        /// This does NOT activated displayed signs.
        /// Setting Straight Road mini length activate to Straight Road signage on road node or socket.
        /// </summary>
        public float TurnMinLength
        {
            get { return _turnMinLength; }
            set { _turnMinLength = Mathf.Max(0f, value); }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _turnMinAngle = 30f;
        /// <summary>
        /// Minimum angle of the succession of turns to set a sign.
        /// Setting to 0 disable signage.
        /// </summary>
        public float TurnMinAngle
        {
            get { return _turnMinAngle; }
            set { _turnMinAngle = Mathf.Max(0f, value); }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _turnMaxCurvatureRadius = 175f;
        /// <summary>
        /// Turn maximum curvature radius to enable successive combined turns.
        /// </summary>
        public float TurnMaxCurvatureRadius
        {
            get { return _turnMaxCurvatureRadius; }
            set { _turnMaxCurvatureRadius = Mathf.Max(0f, value); }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _signDistanceBeforeTurn = 50f;
        /// <summary>
        /// Distance to set signs before turn.
        /// The distance is measured along the spline taking into account the start turn and the distance between the arc points and the spline.
        /// </summary>
        public float SignDistanceBeforeTurn
        {
            get { return _signDistanceBeforeTurn; }
            set { _signDistanceBeforeTurn = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeMinLength = 50f;
        /// <summary>
        /// Minimum length to set a stripe.
        /// </summary>
        public float StripeMinLength
        {
            get { return _stripeMinLength; }
            set { _stripeMinLength = value; }
        }
        
        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeMaxCurvatureRadius = 150f;
        /// <summary>
        /// Turn maximum curvature radius to set a stripe for this turn.
        /// </summary>
        public float StripeMaxCurvatureRadius
        {
            get { return _stripeMaxCurvatureRadius; }
            set { _stripeMaxCurvatureRadius = value; }
        }
        
        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeMinAngle = 30f;
        /// <summary>
        /// Minimum angle of the succession of turns to set a stripe.
        /// Setting to 0 disable signage.
        /// </summary>
        public float StripeMinAngle
        {
            get { return _stripeMinAngle; }
            set { _stripeMinAngle = value; }
        }
        
        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeBeginDistance = 10f;
        /// <summary>
        /// Distance after turn to start placement.
        /// The distance is measured along the spline.
        /// </summary>
        public float StripeBeginDistance
        {
            get { return _stripeBeginDistance; }
            set { _stripeBeginDistance = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeEndDistance = 20f;
        /// <summary>
        /// Distance before turn end.
        /// The distance is measured along the spline.
        /// </summary>
        public float StripeEndDistance
        {
            get { return _stripeEndDistance; }
            set { _stripeEndDistance = value; }
        }
        
        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeSignByMeter = 0.5f;
        /// <summary>
        /// Quantity of stripes per meter used to setup the turn.
        /// </summary>
        public float StripeSignByMeter
        {
            get { return _stripeSignByMeter; }
            set { _stripeSignByMeter = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _stripeSignRotation = 135f;
        /// <summary>
        /// Rotation applied to stripe signs.
        /// </summary>
        public float StripeSignRotation
        {
            get { return _stripeSignRotation; }
            set { _stripeSignRotation = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _turnLeftModel;
        /// <summary>
        /// Turn left model instanciated for signs before a turn to left.
        /// </summary>
        public GameObject TurnLeftModel
        {
            get { return _turnLeftModel; }
            set { _turnLeftModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _turnRightModel;
        /// <summary>
        /// Turn right model instanciated for signs before a turn to right.
        /// </summary>
        public GameObject TurnRightModel
        {
            get { return _turnRightModel; }
            set { _turnRightModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _turnLeftSuccessionModel;
        /// <summary>
        /// Turn left model instanciated for signs before a succession of left turns.
        /// </summary>
        public GameObject TurnLeftSuccessionModel
        {
            get { return _turnLeftSuccessionModel; }
            set { _turnLeftSuccessionModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _turnRightSuccessionModel;
        /// <summary>
        /// Turn right model instanciated for signs before a succession of right turns.
        /// </summary>
        public GameObject TurnRightSuccessionModel
        {
            get { return _turnRightSuccessionModel; }
            set { _turnRightSuccessionModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _roundAboutLeftModel;
        /// <summary>
        /// Round about left model instanciated for signs for left round about.
        /// </summary>
        public GameObject RoundAboutLeftModel
        {
            get { return _roundAboutLeftModel; }
            set { _roundAboutLeftModel = value; }
        }
        
        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _roundAboutRightModel;
        /// <summary>
        /// Round about right model instanciated for signs for round about.
        /// </summary>
        public GameObject RoundAboutRightModel
        {
            get { return _roundAboutRightModel; }
            set { _roundAboutRightModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _stripeSignModel;
        /// <summary>
        /// Stripe model instanciated for each stripe needed for a turn.
        /// </summary>
        public GameObject StripeSignModel
        {
            get { return _stripeSignModel; }
            set { _stripeSignModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _Speed50SignModel;
        /// <summary>
        /// Speed sign model instanciated for each speed changement.
        /// </summary>
        public GameObject Speed50SignModel
        {
            get { return _Speed50SignModel; }
            set { _Speed50SignModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _Speed90SignModel;
        /// <summary>
        /// Speed sign model instanciated for each speed changement.
        /// </summary>
        public GameObject Speed90SignModel
        {
            get { return _Speed90SignModel; }
            set { _Speed90SignModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _Speed120SignModel;
        /// <summary>
        /// Speed sign model instanciated for each speed changement.
        /// </summary>
        public GameObject Speed120SignModel
        {
            get { return _Speed120SignModel; }
            set { _Speed120SignModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private bool _hardcodedRotations = false;
        /// <summary>
        /// Do the sign use something different from the direction of the road?
        /// </summary>
        public bool HardcodedRotations
        {
            get { return _hardcodedRotations; }
            set { _hardcodedRotations = value; }
        }
        
        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _crossLeftArrowModel;
        /// <summary>
        /// Cross left arrow model instanciated for each stripe needed for a turn.
        /// </summary>
        public GameObject CrossLeftArrowModel
        {
            get { return _crossLeftArrowModel; }
            set { _crossLeftArrowModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private GameObject _crossRightArrowModel;
        /// <summary>
        /// Cross right arrow model instanciated for each stripe needed for a turn.
        /// </summary>
        public GameObject CrossRightArrowModel
        {
            get { return _crossRightArrowModel; }
            set { _crossRightArrowModel = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _straigthRoadMinLength = 300f;
        /// <summary>
        /// Minimum length of straight road to set a sign.
        /// </summary>
        [ShowInDebug]
        public float StraigthRoadMinLength
        {
            get { return _straigthRoadMinLength; }
            set { _straigthRoadMinLength = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _straigthRoadSignDistance = 50f;
        /// <summary>
        /// Distance to set signs for straight road.
        /// The distance is measured along the spline taking into account the distance between the arc points and the spline.
        /// </summary>
        public float StraigthRoadSignDistance
        {
            get { return _straigthRoadSignDistance; }
            set { _straigthRoadSignDistance = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private float _straigthBetweenMinDistance = 120f;
        /// <summary>
        /// Distance between signs to set signs for straight road.
        /// The distance is measured along the spline taking into account the distance between the arc points and the spline.
        /// </summary>
        public float StraigthBetweenMinDistance
        {
            get { return _straigthBetweenMinDistance; }
            set { _straigthBetweenMinDistance = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private Vector3 _signOffset = new Vector3(0.25f, -0.25f, 0f);
        /// <summary>
        /// Offset for all signs.
        /// </summary>
        public Vector3 SignOffset
        {
            get { return _signOffset; }
            set { _signOffset = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private bool _enableSuccessionTurns = true;
        /// <summary>
        /// Enable the check for succession turns.
        /// </summary>
        public bool EnableSuccessionTurns
        {
            get { return _enableSuccessionTurns; }
            set { _enableSuccessionTurns = value; }
        }

        [DtdSerializeField, SerializeField, HideInInspector]
        private bool _checkBarriers = true;
        /// <summary>
        /// Check if we need to rescale or destroy barriers that collide cross left and right turns.
        /// </summary>
        public bool CheckBarriers
        {
            get { return _checkBarriers; }
            set { _checkBarriers = value; }
        }

        /// <summary>
        /// Debug only. Is there some turns?
        /// </summary>
        [DtdSerializeField, SerializeField, HideInInspector]
        private bool _debugTurns = false;
        [ShowInDebug]
        public bool DebugTurns
        {
            get { return _debugTurns; }
            set { _debugTurns = value; }
        }

        private static List<Color> _gizmoColors = new List<Color>();

        private static bool _enabled = true; 
        /// <summary>
        /// Enabled all tracks created after this call.
        /// </summary>
        public static bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        private int _version;
        /// <summary>
        /// Do some upgrade on serialized parameters with this old value.
        /// </summary>
        [HideInInspector]
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        #endregion Member instances

        #region Management

        /// <summary>
        /// Update track.
        /// </summary>
        [ShowMethod()]
        public void UpdateTrack()
        {
            Track track = Track.Current;
            // The casts to object compare references only, skipping Unity's overloaded null check,
            // so a destroyed but still referenced object passes this test.
            if ((object)track != null && _enabled)
            {
                TrackRoadSignage trackRoadSignage = track.GetComponent<TrackRoadSignage>();
                if ((object)trackRoadSignage != null && trackRoadSignage.Enabled)
                {
                    // Signs are rebuilt only through a full deform of the current track, and only
                    // when both the static switch and the track's signage component allow it.
                    track.Deformer.Deform();
                }
            }
        }

        /// <summary>
        /// Get all path between difference in turn.
        /// </summary>
        /// <param name="minLength">Minimum length of whole turn.</param>
        /// <param name="absMinAngleInDeg">Total minimum angle of the succession of turns.</param>
        /// <param name="absMaxCurvatureRadius">Maximum curvature radius to enable successive combined turns.</param>
        /// <param name="reverse">Reverse paths?</param>
        /// <returns>List of path containing turns.</returns>
        public BlockTurnsRecorder GetTurns(Track track, float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, bool reverse)
        {
            // Each call builds a fresh recorder, so thresholds given here never leak into another
            // pass.
            BlockTurnsRecorder recorder = new BlockTurnsRecorder()
            {
                MinAngle = absMinAngleInDeg,
                MinLength = minLength,
                MaxCurvatureRadius = absMaxCurvatureRadius,
                ReversePaths = reverse,
                GenerateDebug = _debugTurns
            };
            // Paths are computed once here; the recorder's Paths list is what every signage pass
            // later walks.
            recorder.ComputePaths(track.RoadGraph);
            return recorder;
        }

        public delegate void SignageDelegate(SignageParameters parameters);
        public delegate void TurnDelegate(SignageParameters parameters, PathItem<RoadNode, RoadArc> signItem, bool roundAbout);
        public delegate void StripeDelegate(SignageParameters parameters, PathItem<RoadNode, RoadArc> firstItem, PathItem<RoadNode, RoadArc> lastItem);
        public delegate void StraightDelegate(Track track, PathItem<RoadNode, RoadArc> signItem, bool rightLocation, bool start);

        /// <summary>
        /// Compute signage for track.
        /// </summary>
        /// <param name="turnDelegate">Turn delegate to create turn sign.</param>
        /// <param name="stripeDelegate">Stripe delegate to create stripe signs.</param>
        public void Signage(Track track, TurnDelegate turnDelegate, StripeDelegate stripeDelegate, StraightDelegate straightDelegate)
        {
            // Both travel directions are signed, so a two-way road gets signs for each side of
            // traffic.
            Signage(track, turnDelegate, stripeDelegate, straightDelegate, false);
            Signage(track, turnDelegate, stripeDelegate, straightDelegate, true);
        }

        /// <summary>
        /// Compute signage for track.
        /// </summary>
        /// <param name="turnDelegate">Turn delegate to create turn sign.</param>
        /// <param name="stripeDelegate">Stripe delegate to create stripe signs.</param>
        /// <param name="reverse">Create signs for reversed paths.</param>
        public void Signage(Track track, TurnDelegate turnDelegate, StripeDelegate stripeDelegate, StraightDelegate straightDelegate,  bool reverse)
        {
            // The stripe pass uses the stripe thresholds, which differ from the turn-sign
            // thresholds.
            BlockTurnsRecorder blockTurnsRecorder = GetTurns(track, _stripeMinLength, _stripeMinAngle, _stripeMaxCurvatureRadius, reverse);

            // Check for round about
            int i;
            PathItem<RoadNode, RoadArc> result = default(PathItem<RoadNode, RoadArc>);
            for (i = 0; i < blockTurnsRecorder.Paths.Count; i++)
            {
                Path<RoadNode, RoadArc> path = blockTurnsRecorder.Paths[i];
                // Only the target node at the end of a path is tested, so a path that merely
                // passes a roundabout gets no roundabout sign.
                var item = PathItem<RoadNode, RoadArc>.GetLast(path);
                if (!IsRoundAbout(item.TargetNode))
                    continue;
                    
                // A negative distance steps back along the path, placing the sign before the
                // roundabout entry.
                item.GetPositionRec(-_signDistanceBeforeTurn, out result);

                var turn = new SplineGraphTurn<RoadNode, RoadArc>();
                List<SplineGraphTurn<RoadNode, RoadArc>> list = new List<SplineGraphTurn<RoadNode, RoadArc>>();
                list.Add(turn);
                // The turn here is a default-constructed placeholder; roundabout signs carry no
                // real turn geometry.
                SignageParameters signParameters = new SignageParameters()
                {
                    Track = track,
                    Turns = list,
                    RightLocation = result.Reversed == false,
                    Index = 0
                };
                list[0] = turn;

                turnDelegate(signParameters, result, true);
            }

            // Straight signs are passed as null in the stripe pass, so they are produced only
            // once, by the turn pass.
            Signage(track, blockTurnsRecorder, CreateStripeDelegate(stripeDelegate), null);

            // A second recorder is built with the turn thresholds, so turn signs and stripes can
            // find different sets of turns on the same road.
            blockTurnsRecorder = GetTurns(track, _turnMinLength, _turnMinAngle, _turnMaxCurvatureRadius, reverse);
            Signage(track, blockTurnsRecorder, CreateTurnDelegate(turnDelegate), straightDelegate);
        }

        private bool IsRoundAbout(RoadNode node)
        {
            // A node counts as a roundabout if any arc touching it belongs to a roundabout block.
            for (int arcIndex = 0; arcIndex < node.Arcs.Count; arcIndex++)
            {
                if (IsRoundAbout(node.Arcs[arcIndex].GetParent()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compute signage for track.
        /// </summary>
        /// <param name="turnsRecorder">Turn path list.</param>
        /// <param name="signageDelegate">Delegate to create signs.</param>
        private void Signage(Track track, BlockTurnsRecorder turnsRecorder, SignageDelegate signageDelegate, StraightDelegate straightDelegate)
        {
            for (int pathIndex = 0; pathIndex < turnsRecorder.Paths.Count; pathIndex++)
            {
                Path<RoadNode, RoadArc> path = turnsRecorder.Paths[pathIndex];
                // Turns are asked for per path, so indices in the turn list are local to that
                // path.
                List<SplineGraphTurn<RoadNode, RoadArc>> turns = turnsRecorder.GetTurns(path, 30);

                Signage(track, path, turns, signageDelegate, straightDelegate);
            }
        }

        /// <summary>
        /// Left or right location for sign.
        /// </summary>
        /// <param name="track">Track of the path item location.</param>
        /// <param name="item">Item position on spline.</param>
        private bool RightLocation(Track track, PathItem<RoadNode, RoadArc> item)
        {
            // Signs sit on the right side when travelling along the arc's own direction, and on
            // the other side when the item is reversed.
            return !item.Reversed;
        }

        private static readonly string VillageName = "village";

        public static bool IsVillage(Block block)
        {
            // Matching is a case-insensitive substring test on the side model names, so any model
            // whose name contains the word counts.
            var sideModel = block.SubBlockModels;
            if (sideModel.LeftSide && sideModel.LeftSide.name.ToLower().Contains(VillageName))
                return true;
            if (sideModel.RightSide && sideModel.RightSide.name.ToLower().Contains(VillageName))
                return true;
            return false;
        }

        private bool FindVillage(Track track, PathItem<RoadNode, RoadArc> firstItem, PathItem<RoadNode, RoadArc> lastItem)
        {
            // Swapping keeps the loop ascending when the items arrive in reverse order; the arc at
            // the last index itself is not checked.
            if (firstItem.ArcIndex > lastItem.ArcIndex)
            {
                var item = firstItem;
                firstItem = lastItem;
                lastItem = item;
            }
            for (int i = firstItem.ArcIndex; i < lastItem.ArcIndex; i++)
            {
                if (IsVillage(firstItem.Path.Arcs[i].GetParent()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Compute signage for path.
        /// </summary>
        /// <param name="path">Path to create signage on.</param>
        /// <param name="turns">All turns corresponding to path.</param>
        /// <param name="signageDelegate">Delegate to create signs.</param>
        private void Signage(Track track, Path<RoadNode, RoadArc> path, List<SplineGraphTurn<RoadNode, RoadArc>> turns, SignageDelegate signageDelegate, StraightDelegate straightDelegate)
        {
            // One parameters object is reused for every turn and only its index and side change,
            // so delegates must not keep a reference to it.
            SignageParameters signParameters = new SignageParameters()
            {
                Track = track,
                Turns = turns,
                RightLocation = false,
            };
            int turnIndex;
            for (turnIndex = 0; turnIndex < turns.Count; turnIndex++)
            {
                var turn = turns[turnIndex];
                signParameters.RightLocation = RightLocation(track, turn.FirstItem);
                signParameters.Index = turnIndex;
                // The delegate may remove later turns from this same list when it merges them, so
                // Count is read again on each pass.
                signageDelegate(signParameters);
            }

            if (straightDelegate != null && turns.Count > 0)
            {
                PathItem<RoadNode, RoadArc> startItem = PathItem<RoadNode, RoadArc>.GetFirst(path);
                // With the defaults, 50 * 2 + 50 + 120 = 270, so the straight stretch must exceed
                // 270 before any straight sign is placed.
                float minDistance = StraigthRoadSignDistance * 2 + SignDistanceBeforeTurn + StraigthBetweenMinDistance;
                PathItem<RoadNode, RoadArc> firstShowItem = default(PathItem<RoadNode, RoadArc>), lastShowItem = default(PathItem<RoadNode, RoadArc>);
                for (turnIndex = 0; turnIndex < turns.Count; turnIndex++)
                {
                    var turn = turns[turnIndex];
                    // The distance is measured from the end of the previous turn, or from the path
                    // start for the first turn.
                    if (turn.FirstItem.ComputeDistance(startItem) > minDistance)
                    {
                        startItem.GetPositionRec(StraigthRoadSignDistance, out firstShowItem);
                        // The end sign is set back by the turn-warning distance as well, so it
                        // stays ahead of the warning sign for that turn.
                        turn.FirstItem.GetPositionRec(-(StraigthRoadSignDistance + SignDistanceBeforeTurn), out lastShowItem);
                        // Straight signs are skipped on any stretch that crosses a village block.
                        if (!FindVillage(track, firstShowItem, lastShowItem))
                        {
                            // Signs come in pairs, one marking the start of the straight and one
                            // marking its end.
                            straightDelegate(track, firstShowItem, RightLocation(track, firstShowItem), true);
                            straightDelegate(track, lastShowItem, RightLocation(track, lastShowItem), false);
                        }
                    }
                    // The last straight stretch, after the final turn, never gets signs.
                    startItem = turn.LastItem;
                }
            }
        }

        #endregion Management

        #region Signage

        private SignageDelegate CreateStripeDelegate(StripeDelegate signageDelegate)
        {
            return (parameters) =>
            {
                Stripe(parameters, signageDelegate);
            };
        }

        private SignageDelegate CreateTurnDelegate(TurnDelegate turnDelegate)
        {
            return (parameters) =>
            {
                Turn(parameters, turnDelegate);
            };
        }

        public static bool IsRoundAbout(Block block)
        {
            GameObject compiledModel = block.CompiledModel;
            // A block without a compiled model never counts as a roundabout.
            return compiledModel != null && compiledModel.name.ToLower().Contains(Block.RoundAboutName);
        }

        private PathItem<RoadNode, RoadArc> GetOtherBlock(PathItem<RoadNode, RoadArc> item)
        {
            // The search looks forward first, then backward, and returns the item itself when the
            // whole path lies in one block.
            int blockIndex = item.GetBlockIndex();
            for (int arcIndex = item.ArcIndex + 1; arcIndex < item.Path.Arcs.Count; arcIndex++)
            {
                if (item.Path.Arcs[arcIndex].GetParent().Index != blockIndex)
                {
                    return PathItem<RoadNode, RoadArc>.GetBegin(item.Path, arcIndex);
                }
            }
            for (int arcIndex = item.ArcIndex - 1; arcIndex >= 0; arcIndex--)
            {
                if (item.Path.Arcs[arcIndex].GetParent().Index != blockIndex)
                {
                    return PathItem<RoadNode, RoadArc>.GetEnd(item.Path, arcIndex);
                }
            }
            return item;
        }

        /// <summary>
        /// Create turn sign.
        /// </summary>
        /// <param name="parameters">Parameters for signage.</param>
        /// <param name="signageDelegate">Delegate to create signs.</param>
        private void Turn(SignageParameters parameters, TurnDelegate turnDelegate)
        {
            bool roundAbout = false;

            var turns = parameters.Turns;
            int index = parameters.Index;
            SplineGraphTurn<RoadNode, RoadArc> turn = parameters.Turns[index];
            // Turns that start inside a roundabout block get no turn sign here, because
            // roundabouts are signed separately.
            if (IsRoundAbout(parameters.Track.Blocks[turn.FirstItem.GetBlockIndex()]))
            {
                return;
            }
            else
            {
                if (_enableSuccessionTurns)
                {
                    for (int nextIndex = index + 1; nextIndex < turns.Count; nextIndex--, nextIndex++)
                    {
                        var nextTurn = turns[nextIndex];
                        // A following turn that starts within the warning distance of this one is
                        // merged in, so one sign covers both turns.
                        if (nextTurn.FirstItem.ComputeDistance(turn.LastItem) <= _signDistanceBeforeTurn)
                        {
                            // The extreme angle marks a merged succession while keeping its
                            // direction; the gizmo drawing tests for exactly these values.
                            float angle = turn.AngleInDeg > 0 ? float.MaxValue : float.MinValue;
                            // The merged turn keeps the length of the first turn, not the combined
                            // length.
                            turn = new SplineGraphTurn<RoadNode, RoadArc>(turn.FirstItem, nextTurn.LastItem, turn.Length, angle);
                            // Removing the merged turn shifts the later ones down, so the same
                            // index now holds the next candidate.
                            turns.RemoveAt(nextIndex);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            PathItem<RoadNode, RoadArc> signItem = default(PathItem<RoadNode, RoadArc>);
            turn.FirstItem.GetPositionRec(-_signDistanceBeforeTurn, out signItem);

            // The merged turn is written back so the caller's list reflects the combined
            // succession.
            turns[index] = turn;
            turnDelegate(parameters, signItem, roundAbout);
        }

        /// <summary>
        /// Create stripe.
        /// </summary>
        /// <param name="parameters">Parameters for signage.</param>
        /// <param name="signageDelegate">Delegate to create signs.</param>
        private void Stripe(SignageParameters parameters, StripeDelegate stripeDelegate)
        {
            var turn = parameters.Turn;
            float angle = turn.AngleInDeg;
            // Only turns with a non-negative angle receive stripes.
            if (angle < 0)
                return;
            if (Mathf.Abs(angle) < _stripeMinAngle)
                return;
            // With the defaults, a 100 m turn leaves 100 - 10 - 20 = 70 m, which passes the 50 m
            // minimum.
            if (turn.FirstItem.ComputeDistance(turn.LastItem) - _stripeBeginDistance - _stripeEndDistance < _stripeMinLength)
                return;

            PathItem<RoadNode, RoadArc> firstItem = turn.FirstItem;
            // The same variable is both the source and the ref target, so the item moves in place.
            firstItem.GetPositionRec(_stripeBeginDistance, out firstItem);
            PathItem<RoadNode, RoadArc> lastItem = turn.LastItem;
            lastItem.GetPositionRec(-_stripeEndDistance, out lastItem);

            stripeDelegate(parameters, firstItem, lastItem);
        }

        private UnityEngine.Color GetGizmoColor(int index)
        {
            // Colours are created lazily and kept in a static list shared by all instances, so
            // indices must be requested in order from 0 upward.
            if (_gizmoColors.Count < index + 1)
            {
                UnityEngine.Color color = UnityEngine.Color.white;
                color.r = UnityEngine.Random.Range(0f, 1f);
                color.g = UnityEngine.Random.Range(0f, 1f);
                color.b = UnityEngine.Random.Range(0f, 1f);
                _gizmoColors.Add(color);
            }
            return _gizmoColors[index];
        }

        /// <summary>
        /// Debug sign to stripe.
        /// </summary>
        /// <param name="parameters">Parameters for signage.</param>
        /// <param name="firstTurn">First item of turn.</param>
        /// <param name="lastTurn">Last item of turn.</param>
        private void DrawStripe(SignageParameters parameters, PathItem<RoadNode, RoadArc> firstItem, PathItem<RoadNode, RoadArc> lastItem)
        {
            float distance = firstItem.ComputeDistance(lastItem);

            // With the default of 0.5 per metre, a 70 m stretch gives 35 stripes.
            int count = Mathf.CeilToInt(distance * StripeSignByMeter);
            {
                PathItem<RoadNode, RoadArc> item = firstItem;
                for (int index = 0; index < count; index++)
                {
                    Vector3 position = item.GetRightPosition();
                    UnityEngine.Gizmos.DrawCube(position + (position - item.Position).normalized * 4f + UnityEngine.Vector3.up * 2f, new UnityEngine.Vector3(2f, 2f, 2f));
                    // Dividing by count - 1 spaces the cubes so the first sits at the first item
                    // and the last reaches the last item.
                    item.GetPositionRec(distance / (count - 1), out item);
                }
            }
        }

        /// <summary>
        /// Debug sign to turn.
        /// </summary>
        /// <param name="parameters">Parameters for signage.</param>
        /// <param name="signItem">Item where you have to place the sign.</param>
        /// <param name="roundAbout">True if it's a sign for a round about.</param>
        private void DrawTurn(SignageParameters parameters, PathItem<RoadNode, RoadArc> signItem, bool roundAbout)
        {
            int count = 10;
            SplineGraphTurn<RoadNode, RoadArc> turn = parameters.Turn;
            if (turn.FirstItem == null || turn.LastItem == null)
                return;

            Vector3 position = signItem.GetRightPosition();
            // The sign of the angle flips the direction ray to point toward the turn side.
            float sign = Mathf.Sign(turn.AngleInDeg);
            UnityEngine.Gizmos.color = GetGizmoColor(parameters.Index);
            Vector3 up = Vector3.up;
            UnityEngine.Gizmos.DrawCube(position + up * 2f, new UnityEngine.Vector3(2f, 2f, 2f));
            UnityEngine.Gizmos.DrawRay(position + up * 2f, signItem.Right * 5f * sign);

            // The wire sphere flags merged successions of turns.
            if (turn.AngleInDeg == float.MinValue || turn.AngleInDeg == float.MaxValue)
                UnityEngine.Gizmos.DrawWireSphere(position + up * 2.5f, 2f);

            PathItem<RoadNode, RoadArc> item = turn.FirstItem;
            float distance = turn.FirstItem.ComputeDistance(turn.LastItem);
            for (int i = 0; i < count; i++)
            {
                Vector3 right = item.GetRightPosition();
                if (i == 0)
                {
                    UnityEngine.Gizmos.DrawSphere(right + up * 2f, 2f);
                    UnityEngine.Gizmos.DrawRay(right + up * 2f, item.Right * 5f * sign);

                    if (turn.AngleInDeg == float.MinValue || turn.AngleInDeg == float.MaxValue)
                        UnityEngine.Gizmos.DrawWireSphere(right + up * 2f, 2.5f);
                }
                else 
                {
                    UnityEngine.Gizmos.DrawSphere(right + up * 1f, 1f);

                    if (turn.AngleInDeg == float.MinValue || turn.AngleInDeg == float.MaxValue)
                        UnityEngine.Gizmos.DrawWireSphere(right + up * 1f, 1.5f);
                }
                // Ten samples spread evenly from the first item to the last item of the turn.
                item.GetPositionRec(distance / (count - 1), out item);
            }
        }

        /// <summary>
        /// Debug sign for straight road.
        /// </summary>
        /// <param name="parameters">Parameters for signage.</param>
        /// <param name="signItem">Item where you have to place the sign.</param>
        private void DrawStraight(Track track, PathItem<RoadNode, RoadArc> signItem, bool rightLocation, bool start)
        {
            // Green marks the start of a straight and red marks its end.
            UnityEngine.Gizmos.color = start ? UnityEngine.Color.green : UnityEngine.Color.red;
            Vector3 position = signItem.GetRightPosition();
            position.y += 1f;
            UnityEngine.Gizmos.DrawLine(position, position + signItem.Forward * 10f);
            position.y += 1f;
            UnityEngine.Gizmos.DrawLine(position, position + signItem.Forward * 10f);
            position.y += 1f;
            UnityEngine.Gizmos.DrawLine(position, position + signItem.Forward * 10f);
        }

        /// <summary>
        /// Debug all signs with Gizmos.
        /// </summary>
        public void DrawGizmos(Track track)
        {
            // The gizmo drawers use the same signage passes as real sign placement, so the debug
            // view matches what gets placed.
            Signage(track, DrawTurn, DrawStripe,  DrawStraight);
        }

        #endregion Signage
    }
}
