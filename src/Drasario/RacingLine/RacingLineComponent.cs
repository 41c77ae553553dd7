/*
 * Keeps a forward and a reversed racing line for the current track and rebuilds them when needed.
 * Serialized lines that already hold items are only initialized. Otherwise the blocks of
 * Track.Current are fed, in an order set by roundabouts at the track ends and by looping, into two
 * RacingLineBuilder instances that compute as tasks. The builders' completion events drop their
 * results into the _computed fields, and coroutines poll those fields before publishing and
 * initializing each line, forward first, then reversed. Static helpers parse AI spline XML (gates,
 * links, routes, corner and brake lines) into a RacingLine or a RoadGraph with turns and braking
 * points. The query methods build a RacingLineAnalyzer over both lines.
 */
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using Drasario.TrackNetwork;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.RacingLine
{
    /// <summary>
    /// Holds both racing lines, their builders and the computing and initialized flags that tie the
    /// coroutines to the builder events; ExecuteInEditMode makes Awake, OnEnable and FixedUpdate
    /// run in the editor as well, which the editor branch of OnEnable relies on.
    /// </summary>
    [ExecuteInEditMode]
    [StaticConstructorAttribute]
    public class RacingLineComponent : MonoBehaviour, IRacingLineComponent
    {
        /// <summary>
        /// TryInitializeRacingLineBuilders returns false, so no computation starts, when the track
        /// has zero blocks or more than this many.
        /// </summary>
        private static readonly int MaxBlockCount = 2000;

        /// <summary>
        /// When true, Awake starts initialization by itself and OnEnable skips its editor-mode
        /// resubscription and flag reset.
        /// </summary>
        [SerializeField]
        private bool _selfInitialize = false;

        /// <summary>
        /// Both builder completion handlers overwrite this with CurrentTrack.IsLooping, and the
        /// value is passed to RacingLine.Initialize for both lines.
        /// </summary>
        [HideInInspector]
        public bool IsLooping
        {
            get
            {
                return _isLooping;
            }
            set
            {
                _isLooping = value;
            }
        }
        /// <summary>
        /// Forward line; it is either serialized with the component or published by
        /// ComputeRacingLineCoroutine once the forward builder completes.
        /// </summary>
        [SerializeField]
        private RacingLine _racingLine = null;
        /// <summary>
        /// Reversed line; it stays null when the reversed builder could not start, for example in
        /// the roundabout layouts where that builder receives no blocks.
        /// </summary>
        [SerializeField]
        private RacingLine _reversedRacingLine = null;
        [SerializeField]
        private bool _isLooping = false;

        [HideInInspector]
        public RacingLineBuilderParams RacingLineBuilderParams
        {
            get
            {
                return _racingLineBuilderParams;
            }
        }
        /// <summary>
        /// Read only in the layout with no roundabout at either end: it decides which end each
        /// builder starts from, which neighbour it steps to and the reverse flag passed to
        /// AddBlockToRacingLineBuilder.
        /// </summary>
        [SerializeField]
        [Header("BuilderParams")]
        private bool _reverseRacingLineBuild = false;
        /// <summary>
        /// Item density for deformable blocks; a path 37.5 m long at 1.0 item per metre gets
        /// Ceil(37.5) = 38 items.
        /// </summary>
        [SerializeField]
        private float _racingLineItemsPerMeter = 1.0f;
        /// <summary>
        /// Passed to both builders' TryStartTask and to TrySimulatePosition in FixedUpdate.
        /// </summary>
        [SerializeField]
        private RacingLineBuilderParams _racingLineBuilderParams = new RacingLineBuilderParams(); //Initial parameters for building the first racing line.
        [SerializeField]
        private bool _isRacingLineDisplayed = false;
        [SerializeField]
        private bool _isReverseRacingLineDisplayed = false;
        /// <summary>
        /// The InitialLaneCount setter clamps to at least 1, the same floor that Min(1) gives in
        /// the inspector.
        /// </summary>
        [SerializeField]
        [Header("This field is used when road exits/entrances are added in order to keep track of the current lane count on the whole racing line.")]
        [Min(1)]
        private int _initialLaneCount = 3;

        private bool _isRacingLineInitialized = false; //This flag de-activates "InitializeOrComputeRacingLineCoroutine" once the racing lines are ready.
        /// <summary>
        /// Set for the whole forward pass of ComputeRacingLineCoroutine; while it or the reverse
        /// flag is set, InitializeOrComputeRacingLineCoroutine waits for the forward line instead
        /// of starting a second computation.
        /// </summary>
        private bool _isComputingRacingLine = false;
        /// <summary>
        /// Set while the reversed builder runs; ComputeRacingLineCoroutine clears it once the
        /// reversed line arrives and again at its end.
        /// </summary>
        private bool _isComputingReverseRacingLine = false;
        /// <summary>
        /// Filled by HandleRacingLineBuilderEvent on completion; ComputeRacingLineCoroutine polls
        /// it every frame and ends the wait once it is non-null.
        /// </summary>
        private RacingLine _computedRacingLine = null; //Intermediary used to transfer the racing line asynchronously between the two threads.
        private RacingLine _computedReversedRacingLine = null; //Intermediary used to transfer the reversed racing line asynchronously between the two threads.
        private float _racingLineItemsPerMeterInRoundabout = 0.2f; //Used to have a light roundabout racing line for better performance in AI racing line analysis.
        private float _racingLineItemsPerMeterInIndeformableBlock = 0.2f; //Used to have a light indeformable blocks racing line for better performance in AI racing line analysis.

        /// <summary>
        /// Reset replaces both builders and OnDestroy sets them to null, so each builder's event
        /// subscription must be redone on the instance that is current.
        /// </summary>
        private RacingLineBuilder _racingLineBuilder = new RacingLineBuilder();
        private RacingLineBuilder _reversedRacingLineBuilder = new RacingLineBuilder();

        /// <summary>
        /// FixedUpdate reads it to decide whether to simulate the forward line on each physics
        /// step; Reset clears it.
        /// </summary>
        private bool _isRacingLineSimulated = false;

        /// <summary>
        /// Runs once per type load, so every track pre-deform reaches TrackPreDeform whether or not
        /// any component instance exists yet.
        /// </summary>
        static RacingLineComponent()
        {
            TrackDeformer.StaticPreDeformEvent += TrackPreDeform;
        }

        #region Racing line output properties.

        /// <summary>
        /// The setter keeps the density at 0.01 or more, so Ceil(length * density) stays at least 1
        /// for a positive length and the step 1 / count is never a division by zero.
        /// </summary>
        [HideInInspector]
        public float RacingLineItemsPerMeter
        {
            get
            {
                return _racingLineItemsPerMeter;
            }
            set
            {
                _racingLineItemsPerMeter = Math.Max(0.01f, value);
            }
        }

        /// <summary>
        /// Used only by AddRoundaboutBlockToRacingLineBuilder; the setter keeps the same 0.01
        /// floor.
        /// </summary>
        [HideInInspector]
        public float RacingLineItemsPerMeterInRoundabout
        {
            get
            {
                return _racingLineItemsPerMeterInRoundabout;
            }
            set
            {
                _racingLineItemsPerMeterInRoundabout = Math.Max(0.01f, value);
            }
        }

        /// <summary>
        /// Replaces the main density in AddBlockToRacingLineBuilder for blocks whose Deformable
        /// flag is false.
        /// </summary>
        [HideInInspector]
        public float RacingLineItemsPerMeterInIndeformableBlock
        {
            get
            {
                return _racingLineItemsPerMeterInIndeformableBlock;
            }
            set
            {
                _racingLineItemsPerMeterInIndeformableBlock = Math.Max(0.01f, value);
            }
        }

        /// <summary>
        /// Values below 1 are raised to 1.
        /// </summary>
        [HideInInspector]
        public int InitialLaneCount
        {
            get
            {
                return _initialLaneCount;
            }
            set
            {
                _initialLaneCount = Math.Max(1, value);
            }
        }
        #endregion //Racing line output properties.

        #region Getters and setters.

        /// <summary>
        /// Acts as a one-shot action: reading always yields false, and assigning true makes the
        /// forward line clear its physical parameters; assigning false, or a null line, does
        /// nothing, and the reversed line is never touched.
        /// </summary>
        public bool Clear
        {
            get {return false;}
            set
            {
                if (value && _racingLine != null)
                {
                    _racingLine.ClearPhysicalParameters();
                }
            }
        }

        /// <summary>
        /// Also needs a non-null forward line, so a builder StartComputing event, which nulls
        /// _racingLine, turns it false even while the flag is still set.
        /// </summary>
        public bool IsRacingLineInitialized //The getter is true when all racing lines have been created.
        {
            get { return _isRacingLineInitialized && _racingLine != null; }
        }

        public bool IsComputingRacingLine
        {
            get { return _isComputingRacingLine; }
        }

        public bool IsComputingReverseRacingLine
        {
            get { return _isComputingReverseRacingLine; }
        }

        [HideInInspector]
        public RacingLine RacingLine
        {
            get { return _racingLine; }
            set { _racingLine = value; }
        }

        [HideInInspector]
        public RacingLine ReversedRacingLine
        {
            get { return _reversedRacingLine; }
        }

        [HideInInspector]
        public RacingLineBuilder RacingLineBuilder
        {
            get { return _racingLineBuilder; }
        }

        [HideInInspector]
        public RacingLineBuilder ReversedRacingLineBuilder
        {
            get { return _reversedRacingLineBuilder; }
        }
        #endregion //Getters and setters.

        /// <summary>
        /// Tracks whose GameObject has no RacingLineComponent are ignored; once a component is
        /// initialized, the coroutine it starts ends on its first check, so later deformations do
        /// not rebuild the lines.
        /// </summary>
        public static void TrackPreDeform(Track track, DeformContext context)
        {
            RacingLineComponent racingLineComponent = track.GameObject.GetComponent<RacingLineComponent>();
            if (racingLineComponent != null)
            {
                racingLineComponent.InitializeOrComputeRacingLine();
            }
        }

        #region AI lines asset info.
        /// <summary>
        /// Expects three numbers separated by single spaces and parsed with the invariant culture;
        /// the text "1.5 2 -3" gives (-1.5, 2, -3).
        /// </summary>
        private static Vector3 GetVectorFromText(string vectorText)
        {
            string[] splitVector = vectorText.Split(' ');
            float x = -Convert.ToSingle(splitVector[0], CultureInfo.InvariantCulture); //Must be negated because the asset file is in left-handed coordinates.
            float y = Convert.ToSingle(splitVector[1], CultureInfo.InvariantCulture);
            float z = Convert.ToSingle(splitVector[2], CultureInfo.InvariantCulture);
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Reads a vector in one of two encodings: x, y and z attributes when there is no format
        /// attribute, or element text when the format is "float3"; any other format gives
        /// Vector3.zero.
        /// </summary>
        private static Vector3 GetVectorFromAiSplineFile(System.Xml.XmlElement vectorElement)
        {
            System.Xml.XmlAttribute format = vectorElement.Attributes["format"];
            if (format == null)
            {
                float x = -Convert.ToSingle(vectorElement.Attributes["x"].Value, CultureInfo.InvariantCulture); //Must be negated because of left-handed coordinates.
                float y = Convert.ToSingle(vectorElement.Attributes["y"].Value, CultureInfo.InvariantCulture);
                float z = Convert.ToSingle(vectorElement.Attributes["z"].Value, CultureInfo.InvariantCulture);
                return new Vector3(x, y, z);
            }
            else if (format.InnerText.Equals("float3"))
            {
                return GetVectorFromText(vectorElement.InnerText);
            }
            else
            {
                return Vector3.zero;
            }
        }

        /// <summary>
        /// Pairs the n-th corner_start_lines child with the n-th corner_end_lines child, turning
        /// each gate_id into a position through usedGatesIndicesPerId and nodesPositions. It
        /// returns false when there is no corner_start_lines element or when the two lists differ
        /// in length; the link range arguments are not read.
        /// </summary>
        private static bool TryGetTurns(System.Xml.XmlDocument xmlDocument, Vector3[] nodesPositions, out KeyValuePair<Vector3, Vector3>[] turns, bool keepOnlyMainRoute, int minLinkId, int maxLinkId, IDictionary<int, int> usedGatesIndicesPerId)
        {
            // The XmlNodeList indexer returns null when no element has this tag, which is what the
            // null check catches.
            System.Xml.XmlNode cornerStartLinesNode = xmlDocument.GetElementsByTagName("corner_start_lines")[0];
            if (cornerStartLinesNode == null)
            {
                turns = null;
                return false;
            }

            List<Vector3> cornerStartLinesPositions = new List<Vector3>();
            foreach (System.Xml.XmlNode cornerStartLineNode in cornerStartLinesNode.ChildNodes)
            {
                int cornerStartGateId = Convert.ToInt32(cornerStartLineNode.Attributes["gate_id"].Value, CultureInfo.InvariantCulture);
                if (usedGatesIndicesPerId.ContainsKey(cornerStartGateId))
                {
                    // A gate id of 17 that was stored under item index 4 yields nodesPositions[4];
                    // a gate that was not kept yields Vector3.zero, which keeps the start and end
                    // lists aligned by index.
                    cornerStartLinesPositions.Add(nodesPositions[usedGatesIndicesPerId[cornerStartGateId]]);
                }
                else
                {
                    cornerStartLinesPositions.Add(Vector3.zero);
                }
            }

            System.Xml.XmlNode cornerEndLinesNode = xmlDocument.GetElementsByTagName("corner_end_lines")[0];
            List<Vector3> cornerEndLinesPositions = new List<Vector3>();
            foreach (System.Xml.XmlNode cornerEndLineNode in cornerEndLinesNode.ChildNodes)
            {
                int cornerEndGateId = Convert.ToInt32(cornerEndLineNode.Attributes["gate_id"].Value, CultureInfo.InvariantCulture);
                if (usedGatesIndicesPerId.ContainsKey(cornerEndGateId))
                {
                    cornerEndLinesPositions.Add(nodesPositions[usedGatesIndicesPerId[cornerEndGateId]]);
                }
                else
                {
                    cornerEndLinesPositions.Add(Vector3.zero);
                }
            }

            // Turns are paired only by index, so unequal list lengths leave no pairing and no
            // turns are returned.
            if (cornerStartLinesPositions.Count != cornerEndLinesPositions.Count)
            {
                turns = null;
                return false;
            }

            if (keepOnlyMainRoute)
            {
                // Walks backwards so that RemoveAt does not shift the entries still to be visited;
                // the XML child at each index matches the list entry because each child added
                // exactly one entry.
                for (int turnIndex = cornerStartLinesPositions.Count - 1; turnIndex > -1; turnIndex--)
                {
                    int cornerStartGateId = Convert.ToInt32(cornerStartLinesNode.ChildNodes[turnIndex].Attributes["gate_id"].Value, CultureInfo.InvariantCulture);
                    int cornerEndGateId = Convert.ToInt32(cornerEndLinesNode.ChildNodes[turnIndex].Attributes["gate_id"].Value, CultureInfo.InvariantCulture);
                    if (!usedGatesIndicesPerId.ContainsKey(cornerStartGateId) || !usedGatesIndicesPerId.ContainsKey(cornerEndGateId))
                    {
                        cornerStartLinesPositions.RemoveAt(turnIndex);
                        cornerEndLinesPositions.RemoveAt(turnIndex);
                    }
                }
            }

            // Each pair holds the turn's start position as Key and its end position as Value,
            // which AddTurns reads.
            List<KeyValuePair<Vector3, Vector3>> turnsList = new List<KeyValuePair<Vector3, Vector3>>();
            for (int i = 0; i < cornerStartLinesPositions.Count; i++)
            {
                KeyValuePair<Vector3, Vector3> turn = new KeyValuePair<Vector3, Vector3>(cornerStartLinesPositions[i], cornerEndLinesPositions[i]);
                turnsList.Add(turn);
            }
            turns = turnsList.ToArray();
            return true;
        }

        /// <summary>
        /// Turns each brake_lines child's gate_id into a position through usedGatesIndicesPerId;
        /// with keepOnlyMainRoute, gates that were not kept are skipped. It returns false only when
        /// there is no brake_lines element; the link range arguments are not read.
        /// </summary>
        private static bool TryGetBrakingPoints(System.Xml.XmlDocument xmlDocument, Vector3[] nodesPositions, out Vector3[] brakingPoints, bool keepOnlyMainRoute, int minLinkId, int maxLinkId, IDictionary<int, int> usedGatesIndicesPerId)
        {
            System.Xml.XmlNode brakeLinesNode = xmlDocument.GetElementsByTagName("brake_lines")[0];
            if (brakeLinesNode == null)
            {
                brakingPoints = null;
                return false;
            }

            List<Vector3> brakeLinesPositions = new List<Vector3>();
            foreach (System.Xml.XmlNode brakeLineNode in brakeLinesNode.ChildNodes)
            {
                int brakeGateId = Convert.ToInt32(brakeLineNode.Attributes["gate_id"].Value, CultureInfo.InvariantCulture);
                if (!keepOnlyMainRoute || (usedGatesIndicesPerId.ContainsKey(brakeGateId)))
                {
                    brakeLinesPositions.Add(nodesPositions[usedGatesIndicesPerId[brakeGateId]]);
                }
            }
            brakingPoints = brakeLinesPositions.ToArray();
            return true;
        }

        /// <summary>
        /// Builds a RacingLine straight from an AI spline XML file: one item per kept gate, item
        /// links from the links section, then turn and braking flags. It returns false only when
        /// there is not exactly one gates element or there is no links element; missing turn or
        /// brake data just leaves those flags unset.
        /// </summary>
        public static bool TryCreateRacingLineFromAiSplineFile(string filePath, out RacingLine racingLine, bool isClosed, bool keepOnlyMainRoute = false)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            // With no resolver, XmlDocument resolves no external DTDs or entities while loading.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(filePath);

            System.Xml.XmlNodeList gatesNodes = xmlDocument.GetElementsByTagName("gates");
            if (gatesNodes.Count != 1)
            {
                racingLine = null;
                return false;
            }

            System.Xml.XmlNodeList linksNodes = xmlDocument.GetElementsByTagName("links");
            if (linksNodes.Count == 0)
            {
                racingLine = null;
                return false;
            }

            int minLinkId = 0; //Links IDs must be positive.
            int maxLinkId = int.MaxValue;
            // When several routes have id "0" the last one wins; when none does, the range stays
            // [0, int.MaxValue] and every gate with at least one outgoing link passes the filter.
            if (keepOnlyMainRoute)
            {
                foreach (System.Xml.XmlNode routeNode in xmlDocument.GetElementsByTagName("routes")[0].ChildNodes)
                {
                    if (routeNode.Attributes["id"].Value == "0") //Route ID of the main race line is "0".
                    {
                        minLinkId = Convert.ToInt32(routeNode.Attributes["from_link"].Value);
                        maxLinkId = Convert.ToInt32(routeNode.Attributes["to_link"].Value);
                    }
                }
            }

            IDictionary<int, int> usedGatesIndicesPerId = new Dictionary<int, int>(); //Allows to link link IDs with the gates positions when computing turns.
            System.Xml.XmlNode gatesNode = gatesNodes[0];

            racingLine = new RacingLine();
            foreach (System.Xml.XmlNode gateNode in gatesNode.ChildNodes)
            {
                // In main-route mode a gate is kept only when one of its outgoing links has an id
                // inside the route's link range.
                if (!keepOnlyMainRoute || DoesGateBelongToLinksInterval(gateNode, linksNodes[0].ChildNodes, minLinkId, maxLinkId))
                {
                    // Left lengths are negated, and track limits are stored as the extra beyond
                    // the racing limit: a left racing length of 4 and a left track length of 6
                    // give -4 and -6 - (-4) = -2. The subtraction uses the racing limit read so
                    // far, so it relies on the racing limit coming before the track limit in the
                    // waypoints.
                    float leftRacingLimit = 0.0f;
                    float rightRacingLimit = 0.0f;
                    float leftTrackLimit = 0.0f;
                    float rightTrackLimit = 0.0f;
                    foreach (System.Xml.XmlNode width in gateNode["waypoints"].ChildNodes)
                    {
                        switch (width.Attributes["type"].Value)
                        {
                            case "left_racing_limit":
                                leftRacingLimit = -Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture);
                                break;
                            case "right_racing_limit":
                                rightRacingLimit = Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture);
                                break;
                            case "left_track_limit":
                                leftTrackLimit = -Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture) - leftRacingLimit;
                                break;
                            case "right_track_limit":
                                rightTrackLimit = Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture) - rightRacingLimit;
                                break;
                        }
                    }

                    Vector3 position = GetVectorFromAiSplineFile(gateNode["position"]);
                    Vector3 normal = GetVectorFromAiSplineFile(gateNode["normal"]);

                    // The index is the item count before Add, so it matches the item's position in
                    // racingLine.Items and is what the gate id maps to below.
                    int newItemIndex = racingLine.ItemCount;
                    RacingLineItem newItem = new RacingLineItem(newItemIndex, position - leftRacingLimit * normal, leftTrackLimit, position + rightRacingLimit * normal, rightTrackLimit);
                    newItem.SetPosition(position);
                    racingLine.Add(newItem);
                    // Dictionary.Add throws ArgumentException when two kept gates share an id;
                    // this Convert.ToInt32 uses the current culture.
                    usedGatesIndicesPerId.Add(Convert.ToInt32(gateNode.Attributes["id"].Value), newItemIndex);
                }
            }

            System.Xml.XmlNode linksNode = linksNodes[0];
            // Each accepted link binds its from item to its to item, giving the line its
            // connectivity; in main-route mode links to gates that were not kept are dropped.
            foreach (System.Xml.XmlNode linkNode in linksNode.ChildNodes)
            {
                int fromGateId = Convert.ToInt32(linkNode.Attributes["from_gate"].Value, CultureInfo.InvariantCulture);
                int toGateId = Convert.ToInt32(linkNode.Attributes["to_gate"].Value, CultureInfo.InvariantCulture);
                if (!keepOnlyMainRoute || (usedGatesIndicesPerId.ContainsKey(fromGateId) && usedGatesIndicesPerId.ContainsKey(toGateId)))
                {
                    int fromNodeIndex = usedGatesIndicesPerId[fromGateId];
                    int toNodeIndex = usedGatesIndicesPerId[toGateId];
                    RacingLineItem fromItem = racingLine.Items[fromNodeIndex];
                    RacingLineItem toItem = racingLine.Items[toNodeIndex];
                    racingLine.BindItems(fromItem, toItem);
                }
            }

            // Snapshot of the item positions indexed like usedGatesIndicesPerId, so gate ids in
            // the corner and brake sections can be turned into positions.
            Vector3[] itemPositions = new Vector3[racingLine.ItemCount];
            for (int i = 0; i < racingLine.ItemCount; i++)
            {
                itemPositions[i] = racingLine[i].Position;
            }

            KeyValuePair<Vector3, Vector3>[] turns;
            TryGetTurns(xmlDocument, itemPositions, out turns, keepOnlyMainRoute, minLinkId, maxLinkId, usedGatesIndicesPerId);
            Vector3[] brakingPoints;
            TryGetBrakingPoints(xmlDocument, itemPositions, out brakingPoints, keepOnlyMainRoute, minLinkId, maxLinkId, usedGatesIndicesPerId);
            // Both helpers accept null arrays, so a failed TryGetTurns or TryGetBrakingPoints just
            // leaves the line without those flags.
            AddTurns(racingLine, turns);
            AddBrakingPoints(racingLine, brakingPoints);

            // Closedness comes from the caller, not from the file.
            racingLine.IsClosed = isClosed;

            return true;
        }
        #endregion //AI lines asset info.

        /// <summary>
        /// Parses the same XML as TryCreateRacingLineFromAiSplineFile but builds a RoadGraph: one
        /// RoadNode per kept gate with the four widths, position and roll, then one RoadArc per
        /// accepted link with initial tangents. Turns and braking points come back as out
        /// parameters and may be null even when the method returns true.
        /// </summary>
        public static bool TryCreateRoadGraphFromAiSplineFile(string filePath, bool createRacingLineRoadGraph, out RoadGraph.RoadGraph roadGraph, out KeyValuePair<Vector3, Vector3>[] turns, out Vector3[] brakingPoints, bool keepOnlyMainRoute = false)
        {
            System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(filePath);

            System.Xml.XmlNodeList gatesNodes = xmlDocument.GetElementsByTagName("gates");
            if (gatesNodes.Count != 1)
            {
                roadGraph = null;
                turns = null;
                brakingPoints = null;
                return false;
            }

            System.Xml.XmlNodeList linksNodes = xmlDocument.GetElementsByTagName("links");
            if (linksNodes.Count == 0)
            {
                roadGraph = null;
                turns = null;
                brakingPoints = null;
                return false;
            }

            int minLinkId = 0; //Links IDs must be positive.
            int maxLinkId = int.MaxValue;
            if (keepOnlyMainRoute)
            {
                foreach (System.Xml.XmlNode routeNode in xmlDocument.GetElementsByTagName("routes")[0].ChildNodes)
                {
                    if (routeNode.Attributes["id"].Value == "0") //Route ID of the main race line is "0".
                    {
                        minLinkId = Convert.ToInt32(routeNode.Attributes["from_link"].Value);
                        maxLinkId = Convert.ToInt32(routeNode.Attributes["to_link"].Value);
                    }
                }
            }

            roadGraph = new RoadGraph.RoadGraph();
            IDictionary<int, int> usedGatesIndicesPerId = new Dictionary<int, int>(); //Allows to link link IDs with the gates positions when computing turns.
            // Appended once per kept gate, like roadNodes, so the from-node index of an arc also
            // indexes its gate's normal.
            IList<Vector3> loadedGatesNormals = new List<Vector3>();
            System.Xml.XmlNode gatesNode = gatesNodes[0];

            List<RoadNode> roadNodes = new List<RoadNode>();
            foreach (System.Xml.XmlNode gateNode in gatesNode.ChildNodes)
            {
                if (!keepOnlyMainRoute || DoesGateBelongToLinksInterval(gateNode, linksNodes[0].ChildNodes, minLinkId, maxLinkId))
                {
                    RoadNode newNode = new RoadNode();
                    roadNodes.Add(newNode);
                    
                    usedGatesIndicesPerId.Add(Convert.ToInt32(gateNode.Attributes["id"].Value), roadNodes.Count - 1);
                    foreach (System.Xml.XmlNode width in gateNode["waypoints"].ChildNodes)
                    {
                        switch (width.Attributes["type"].Value)
                        {
                            case "left_racing_limit":
                                newNode.LeftRoadWidth = -Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture);
                                break;
                            case "right_racing_limit":
                                newNode.RightRoadWidth = Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture);
                                break;
                            case "left_track_limit":
                                // Same sign rule as the racing line loader: a left racing length
                                // of 4 and a left track length of 6 give LeftRoadWidth -4 and
                                // LeftRoadSideWidth -2, which relies on the racing limit being
                                // read first.
                                newNode.LeftRoadSideWidth = -Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture) - newNode.LeftRoadWidth;
                                break;
                            case "right_track_limit":
                                newNode.RightRoadSideWidth = Convert.ToSingle(width.Attributes["length"].Value, CultureInfo.InvariantCulture) - newNode.RightRoadWidth;
                                break;
                        }
                    }

                    if (createRacingLineRoadGraph)
                    {
                        Vector3 position = GetVectorFromAiSplineFile(gateNode["position"]);
                        Vector3 normal = GetVectorFromAiSplineFile(gateNode["normal"]);
                        newNode.Position = position;
                        // Roll is the arcsine of the normal's vertical part: y = 0 gives 0 rad and
                        // y = 0.5 gives about 0.524 rad (30°); a y outside [-1, 1] gives NaN.
                        newNode.RollAngle = Mathf.Asin(normal.y);
                        loadedGatesNormals.Add(normal);
                    }
                    else
                    {
                        Vector3 normal = GetVectorFromAiSplineFile(gateNode["normal"]);
                        // Shifts the node off the gate position along the normal: with
                        // LeftRoadWidth -4 and RightRoadWidth 3, the average is -0.5 and the
                        // offset is -4 - (-0.5) = -3.5, so the node lies at position - 3.5 *
                        // normal.
                        float averageWidths = .5f * (newNode.LeftRoadWidth + newNode.RightRoadWidth);
                        newNode.Position = GetVectorFromAiSplineFile(gateNode["position"]) + normal * (newNode.LeftRoadWidth - averageWidths);
                        newNode.RollAngle = Mathf.Asin(normal.y);
                        loadedGatesNormals.Add(normal);
                    }

                    roadGraph.AddNode(newNode);
                }
            }

            System.Xml.XmlNode linksNode = linksNodes[0];
            List<RoadArc> roadArcs = new List<RoadArc>();
            foreach (System.Xml.XmlNode linkNode in linksNode.ChildNodes)
            {
                int fromGateId = Convert.ToInt32(linkNode.Attributes["from_gate"].Value, CultureInfo.InvariantCulture);
                int toGateId = Convert.ToInt32(linkNode.Attributes["to_gate"].Value, CultureInfo.InvariantCulture);
                if (!keepOnlyMainRoute || (usedGatesIndicesPerId.ContainsKey(fromGateId) && usedGatesIndicesPerId.ContainsKey(toGateId)))
                {
                    int fromNodeIndex = usedGatesIndicesPerId[fromGateId];
                    int toNodeIndex = usedGatesIndicesPerId[toGateId];
                    RoadNode fromNode = roadNodes[fromNodeIndex];
                    RoadNode toNode = roadNodes[toNodeIndex];
                    RoadArc roadArc = new RoadArc(fromNode, toNode, null);
                    roadArcs.Add(roadArc);
                    roadGraph.AddArc(roadArc);

                    // The initial tangent is perpendicular to the from gate's normal and to world
                    // up, scaled by the chord length over pi: nodes 10 m apart get an amplitude of
                    // about 3.18. The in tangent points along it and the out tangent against it.
                    Vector3 biNormal = toNode.Position - fromNode.Position;
                    Vector3 tangent = Vector3.Cross(loadedGatesNormals[fromNodeIndex], Vector3.up);
                    float tangentAmplitude = biNormal.magnitude / Constants.Pi;
                    roadArc.SetTangentIn(tangentAmplitude * tangent);
                    roadArc.SetTangentOut(-tangentAmplitude * tangent);
                }
            }

            // Runs as a separate pass after every arc has been added and given its initial
            // tangents, updating both ends of each arc.
            foreach (RoadArc roadArc in roadArcs)
            {
                roadArc.TryUpdateTangents(true);
                roadArc.TryUpdateTangents(false);
            }

            // Indexed like usedGatesIndicesPerId, so gate ids from the corner and brake sections
            // resolve to node positions.
            Vector3[] nodesPositions = new Vector3[roadNodes.Count];
            for (int i = 0; i < roadNodes.Count; i++)
            {
                nodesPositions[i] = roadNodes[i].Position;
            }
            TryGetTurns(xmlDocument, nodesPositions, out turns, keepOnlyMainRoute, minLinkId, maxLinkId, usedGatesIndicesPerId);
            TryGetBrakingPoints(xmlDocument, nodesPositions, out brakingPoints, keepOnlyMainRoute, minLinkId, maxLinkId, usedGatesIndicesPerId);

            return true;
        }

        /// <summary>
        /// Scans every link whose from_gate equals this gate and returns true when any of their ids
        /// lies in the range. A gate that appears only as a to_gate is not kept, and each call
        /// walks all links, so filtering costs gates times links.
        /// </summary>
        private static bool DoesGateBelongToLinksInterval(System.Xml.XmlNode gateNode, System.Xml.XmlNodeList linksNodes, int minLinkId, int maxLinkId)
        {
            int gateId = Convert.ToInt32(gateNode.Attributes["id"].Value);
            bool doesGateBelongToMainRoute = false;
            foreach (System.Xml.XmlNode linkNode in linksNodes)
            {
                if (Convert.ToInt32(linkNode.Attributes["from_gate"].Value, CultureInfo.InvariantCulture) == gateId)
                {
                    doesGateBelongToMainRoute |= DoesLinkBelongToLinksInterval(linkNode, minLinkId, maxLinkId);
                }
            }
            return doesGateBelongToMainRoute;
        }

        /// <summary>
        /// Both bounds are inclusive: a range of 5 to 9 accepts links 5 and 9.
        /// </summary>
        private static bool DoesLinkBelongToLinksInterval(System.Xml.XmlNode linkNode, int minLinkId, int maxLinkId)
        {
            int linkId = Convert.ToInt32(linkNode.Attributes["id"].Value);
            return linkId >= minLinkId && linkId <= maxLinkId;
        }

        /// <summary>
        /// For each turn whose start position matches a real item, flags that item and then each
        /// following item through NextItem as in the turn, stopping at the first item whose
        /// Contains reports the end position, which is flagged too. Turns whose start matches no
        /// item are skipped, and a null array does nothing.
        /// </summary>
        public static void AddTurns(RacingLine racingLine, KeyValuePair<Vector3, Vector3>[] turns)
        {
            if (turns != null)
            {
                foreach (KeyValuePair<Vector3, Vector3> turn in turns)
                {
                    Vector3 startPosition = turn.Key;
                    RacingLineItem startItem;
                    if (racingLine.TryFindRealItem(startPosition, out startItem))
                    {
                        startItem.IsInTurn = true;
                        Vector3 endPosition = turn.Value;
                        bool finished;
                        float lerpCoefficient;
                        Vector3 turnLeftPosition;
                        float distanceToLeft;
                        RacingLineItem turnItem;
                        Vector3 turnRightPosition;
                        float leftLocalRadius;
                        float rightLocalRadius;
                        float previousLeftLocalRadius;
                        float previousRightLocalRadius;
                        // The do-while advances before testing, so at least the item after the
                        // start is flagged even when the start item itself contains the end
                        // position.
                        do
                        {
                            startItem = startItem.NextItem;
                            startItem.IsInTurn = true;
                        }
                        while (!startItem.Contains(endPosition, Vector3.zero, false, true, out finished, out lerpCoefficient, out turnLeftPosition, out distanceToLeft, out turnItem, out turnRightPosition,
                            out leftLocalRadius, out rightLocalRadius, out previousLeftLocalRadius, out previousRightLocalRadius, true, true));
                    }
                }
            }
        }

        /// <summary>
        /// Flags the real item found at each braking point position; null arrays and positions that
        /// match no item are skipped.
        /// </summary>
        public static void AddBrakingPoints(RacingLine racingLine, Vector3[] brakingPoints)
        {
            if (brakingPoints != null)
            {
                foreach (Vector3 brakingPoint in brakingPoints)
                {
                    RacingLineItem item;
                    if (racingLine.TryFindRealItem(brakingPoint, out item))
                    {
                        // A second braking point that resolves to an item already flagged is
                        // recorded on the first co-item of that item, viewed as a
                        // RacingLineItemCollection.
                        if (item.IsBrakingPoint)
                        {
                            ((RacingLineItemCollection)item).CoItems[0].IsBrakingPoint = true;
                        }
                        else
                        {
                            item.IsBrakingPoint = true;
                        }
                    }
                }
            }
        }

        #region Racing line construction.

        #region Event Handling.
        /// <summary>
        /// StartComputing clears both the published forward line and the hand-off field;
        /// ComputationCompleted stores the builder's line in both and refreshes the loop flag,
        /// which ends the polling loop in ComputeRacingLineCoroutine.
        /// </summary>
        private void HandleRacingLineBuilderEvent(object sender, BaseEventArgs<RacingLineBuilderEventType> eventArgs)
        {
            switch (eventArgs.Type)
            {
                case RacingLineBuilderEventType.StartComputing:
                    {
                        _racingLine = null;
                        _computedRacingLine = null;
                        break;
                    }
                case RacingLineBuilderEventType.ComputationCompleted:
                    {
                        _computedRacingLine = _racingLineBuilder.RacingLine;
                        _racingLine = _computedRacingLine;

                        _isLooping = CurrentTrack.IsLooping;
                        break;
                    }
            }
        }

        /// <summary>
        /// Mirror of the forward handler for the reversed builder, feeding the second polling loop
        /// in ComputeRacingLineCoroutine.
        /// </summary>
        private void HandleReversedRacingLineBuilderEvent(object sender, BaseEventArgs<RacingLineBuilderEventType> eventArgs)
        {
            switch (eventArgs.Type)
            {
                case RacingLineBuilderEventType.StartComputing:
                    {
                        _reversedRacingLine = null;
                        _computedReversedRacingLine = null;
                        break;
                    }
                case RacingLineBuilderEventType.ComputationCompleted:
                    {
                        _computedReversedRacingLine = _reversedRacingLineBuilder.RacingLine;
                        _reversedRacingLine = _computedReversedRacingLine;

                        _isLooping = CurrentTrack.IsLooping;
                        break;
                    }
            }
        }

        #endregion //Event Handling.

        #region Initialization.

        /// <summary>
        /// Unsubscribes and stops both builder tasks before dropping the builders, then destroys
        /// whichever lines exist; after this the builders are null.
        /// </summary>
        public virtual void OnDestroy()
        {
            _racingLineBuilder.EventHandler -= HandleRacingLineBuilderEvent;
            _racingLineBuilder.TryStopTask();
            _racingLineBuilder = null;
            _reversedRacingLineBuilder.EventHandler -= HandleReversedRacingLineBuilderEvent;
            _reversedRacingLineBuilder.TryStopTask();
            _reversedRacingLineBuilder = null;

            if (_racingLine != null)
            {
                _racingLine.Destroy();
                _racingLine = null;
            }

            if (_reversedRacingLine != null)
            {
                _reversedRacingLine.Destroy();
                _reversedRacingLine = null;
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the inspector; it installs
        /// fresh builders with their handlers and clears the lines and most state flags.
        /// </summary>
        public virtual void Reset()
        {
            _racingLine = null;
            _reversedRacingLine = null;
            _isLooping = false;
            _racingLineBuilder = new RacingLineBuilder();
            _racingLineBuilder.EventHandler += HandleRacingLineBuilderEvent;
            _reversedRacingLineBuilder = new RacingLineBuilder();
            _reversedRacingLineBuilder.EventHandler += HandleReversedRacingLineBuilderEvent;
            _isRacingLineDisplayed = false;
            _isReverseRacingLineDisplayed = false;
            _isRacingLineInitialized = false;
            _isComputingRacingLine = false;
            _computedRacingLine = null;
            _computedReversedRacingLine = null;

            _isRacingLineSimulated = false;
        }

        /// <summary>
        /// Subscribes the handlers on the serialized-constructed builders; without this, completion
        /// events would never fill the _computed fields.
        /// </summary>
        public virtual void Awake()
        {
            _racingLineBuilder.EventHandler += HandleRacingLineBuilderEvent;
            _reversedRacingLineBuilder.EventHandler += HandleReversedRacingLineBuilderEvent;

            if (_selfInitialize)
            {
                InitializeOrComputeRacingLine();
            }
        }

        public virtual void FixedUpdate()
        {
            // When the flag is set, _racingLine is used with no null check.
            if (_isRacingLineSimulated) //Else, it can be because a building is in progress.
            {
                _racingLine.TrySimulatePosition(false, _racingLineBuilderParams);
            }
        }

        /// <summary>
        /// In the editor, removing before adding leaves exactly one subscription per handler even
        /// when Awake already subscribed, because removing a handler that is not subscribed does
        /// nothing. Clearing the flags makes the next InitializeOrComputeRacingLine do its work
        /// again.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (TrackTools.EditorMode)
            {
                if (!_selfInitialize)
                {
                    _racingLineBuilder.EventHandler -= HandleRacingLineBuilderEvent;
                    _racingLineBuilder.EventHandler += HandleRacingLineBuilderEvent;
                    _reversedRacingLineBuilder.EventHandler -= HandleReversedRacingLineBuilderEvent;
                    _reversedRacingLineBuilder.EventHandler += HandleReversedRacingLineBuilderEvent;

                    _isRacingLineInitialized = false;
                    _isComputingRacingLine = false;
                    _isComputingReverseRacingLine = false;
                }
            }
        }

        protected virtual void OnDisable()
        {
        }

        /// <summary>
        /// Gives each item a Distance measured from firstCheckpointItem, which gets 0, by adding
        /// for each step the dot product of the step with the newer item's Forward. For an open
        /// line a backward pass runs first, so with items 5 m apart the items behind the checkpoint
        /// get -5, -10 and so on; the forward pass then sets 0, 5, 10. Each pass stops at a null
        /// neighbour or on returning to the checkpoint; a closed line skips the backward pass and
        /// the forward pass goes round once.
        /// </summary>
        public void Initialise(RacingLineItem firstCheckpointItem)
        {
            //Check whether the racing line is looped or not
            float dist = 0f;
            if (!_racingLine.IsClosed)
            {
                RacingLineItem start = firstCheckpointItem;
                RacingLineItem previous = null;
                do
                {
                    start.Distance = dist;
                    previous = start;
                    start = start.PreviousItem;
                    if (start == null)
                    {
                        break;
                    }
                    dist += Vector3Extensions.DotProduct(start.Position - previous.Position, start.Forward);
                }
                while (start != firstCheckpointItem);
            }

            dist = 0f;
            RacingLineItem curItem = null;
            RacingLineItem racStart = firstCheckpointItem;
            do
            {
                racStart.Distance = dist;
                curItem = racStart;
                racStart = racStart.NextItem;
                if (racStart == null)
                {
                    break;
                }
                dist += Vector3Extensions.DotProduct(racStart.Position - curItem.Position, racStart.Forward);
            }
            while (racStart != firstCheckpointItem);
        }

        /// <summary>
        /// Has three outcomes: serialized items are initialized in place with no builder; a
        /// computation already running is waited on until the forward line has items, without
        /// setting the initialized flag; otherwise a full computation is run with
        /// noRacingLineOptimization set to true.
        /// </summary>
        public IEnumerator InitializeOrComputeRacingLineCoroutine()
        {
            if (_isRacingLineInitialized)
            {
                yield break;
            }

            if (_racingLine != null && _racingLine.HasSerializedItems)
            {
                _racingLine.Initialize(_isLooping);

                if (_reversedRacingLine != null)
                {
                    _reversedRacingLine.Initialize(_isLooping);
                }
                _isRacingLineInitialized = true;
            }
            else
            {
                if (_isComputingRacingLine || _isComputingReverseRacingLine)
                {
                    while (_racingLine == null || _racingLine.ItemCount == 0) yield return null;
                    yield break;
                }
                yield return ComputeRacingLineCoroutine(true);
            }
        }

        /// <summary>
        /// Hands the coroutine to CoroutineManager, so the work also runs when called from a static
        /// event handler or from Awake.
        /// </summary>
        public void InitializeOrComputeRacingLine()
        {
            CoroutineManager.Start(InitializeOrComputeRacingLineCoroutine());
        }
        #endregion //Initialization.

        #region Builders initialization.

        /// <summary>
        /// Samples every path of the block at count evenly spaced curvilinear coordinates in [0,
        /// 1), count being Ceil(path 0 length × density), with the density chosen by the block's
        /// Deformable flag. A 12.3 m path at 1 item per metre gives 13 items at 0, 1/13, … 12/13,
        /// so coordinate 1 is never sampled. Reversed blocks walk the coordinates downward, swap
        /// the left and right sides, negate the widths and pass true for reversal.
        /// </summary>
        private void AddBlockToRacingLineBuilder(RacingLineBuilder racingLineBuilder, Block block, int blockIndex, bool reverse, bool roadSidesAsRoad, bool forbiddenRoadSides)
        {
            BlockRoadGraphTools blockRoadGraphTools = new BlockRoadGraphTools(block);
            int pathCount = blockRoadGraphTools.Paths.Length;

            float racingLineItemsPerMeter = block.Deformable ? _racingLineItemsPerMeter : _racingLineItemsPerMeterInIndeformableBlock;

            // Every path of the block uses the item count of path 0.
            int racingLineItemPerNodeCount = Convert.ToInt32(Mathf.Ceil(blockRoadGraphTools.GetLinearPath(0).Length * racingLineItemsPerMeter), CultureInfo.InvariantCulture);
            float prc = 1f / racingLineItemPerNodeCount;
            bool isRoundabout = false;
            // A block counts as a roundabout here when it has exactly two paths that share their
            // start node or their end node.
            if (pathCount == 2)
            {
                Path<RoadNode, RoadArc>[] linearPathes = blockRoadGraphTools.Paths;
                isRoundabout = linearPathes[0].StartNode == linearPathes[1].StartNode || linearPathes[0].EndNode == linearPathes[1].EndNode;
            }
            if (!reverse)
            {
                for (int pathIndex = 0; pathIndex < pathCount; pathIndex++)
                {
                    for (int i = 0; i < racingLineItemPerNodeCount; i++)
                    {
                        float curvilinearCoordinate = i * prc;

                        Vector3 leftPosition = Vector3.zero;
                        float leftRoadWidth = 0f;
                        Vector3 rightPosition = Vector3.zero;
                        float rightRoadWidth = 0f;
                        blockRoadGraphTools.GetWidthData(pathIndex, curvilinearCoordinate, out leftPosition, out leftRoadWidth, out rightPosition, out rightRoadWidth);

                        racingLineBuilder.AddItem(blockIndex, curvilinearCoordinate, pathCount, false, isRoundabout, pathIndex, leftPosition, leftRoadWidth, rightPosition, rightRoadWidth, false, roadSidesAsRoad, forbiddenRoadSides);
                    }
                }
            }
            else //This path is the same but reversed.
            {
                for (int pathIndex = 0; pathIndex < pathCount; pathIndex++)
                {
                    for (int i = racingLineItemPerNodeCount - 1; i >= 0; i--)
                    {
                        float curvilinearCoordinate = i * prc;

                        Vector3 leftPosition = Vector3.zero;
                        float leftRoadWidth = 0f;
                        Vector3 rightPosition = Vector3.zero;
                        float rightRoadWidth = 0f;
                        blockRoadGraphTools.GetWidthData(pathIndex, curvilinearCoordinate, out leftPosition, out leftRoadWidth, out rightPosition, out rightRoadWidth);

                        racingLineBuilder.AddItem(blockIndex, curvilinearCoordinate, pathCount, false, isRoundabout, pathIndex, rightPosition, -rightRoadWidth, leftPosition, -leftRoadWidth, true, roadSidesAsRoad, forbiddenRoadSides);
                    }
                }
            }
        }

        /// <summary>
        /// Always feeds the forward builder and samples only path 0, recording it twice under
        /// pathIndex 0 and 1 with pathCount 2. With a count of 5, the forward case gives path 0 at
        /// 0, 0.2 … 1.0 and path 1 at 1.0 … 0 with the sides swapped, six items each; the reverse
        /// case drops both ends, giving path 0 at 0.8 … 0.2 with the sides swapped and path 1 at
        /// 0.2 … 0.8, four items each.
        /// </summary>
        private void AddRoundaboutBlockToRacingLineBuilder(Block block, int blockIndex, bool reverse, bool roadSidesAsRoad, bool forbiddenRoadSides)
        {
            BlockRoadGraphTools blockRoadGraphTools = new BlockRoadGraphTools(block);
            int pathCount = 2;
            // At the default 0.2 items per metre, a 30 m path gives 6 items.
            int racingLineItemPerNodeCount = Convert.ToInt32(Mathf.Ceil(blockRoadGraphTools.GetLinearPath(0).Length * _racingLineItemsPerMeterInRoundabout), CultureInfo.InvariantCulture);
            float prc = 1f / racingLineItemPerNodeCount;
            if (!reverse)
            {
                int pathIndex = 0;
                for (int i = 0; i <= racingLineItemPerNodeCount; i++)
                {
                    float curvilinearCoordinate = i * prc;
                    Vector3 leftPosition = Vector3.zero;
                    float leftRoadWidth = 0f;
                    Vector3 rightPosition = Vector3.zero;
                    float rightRoadWidth = 0f;
                    blockRoadGraphTools.GetWidthData(0, curvilinearCoordinate, out leftPosition, out leftRoadWidth, out rightPosition, out rightRoadWidth);
                    _racingLineBuilder.AddItem(blockIndex, curvilinearCoordinate, pathCount, true, false, pathIndex, leftPosition, leftRoadWidth, rightPosition, rightRoadWidth, false, roadSidesAsRoad, forbiddenRoadSides);
                }
                pathIndex = 1;
                for (int i = racingLineItemPerNodeCount; i >= 0; i--)
                {
                    float curvilinearCoordinate = i * prc;
                    Vector3 leftPosition = Vector3.zero;
                    float leftRoadWidth = 0f;
                    Vector3 rightPosition = Vector3.zero;
                    float rightRoadWidth = 0f;
                    blockRoadGraphTools.GetWidthData(0, curvilinearCoordinate, out leftPosition, out leftRoadWidth, out rightPosition, out rightRoadWidth);
                    _racingLineBuilder.AddItem(blockIndex, curvilinearCoordinate, pathCount, true, false, pathIndex, rightPosition, -rightRoadWidth, leftPosition, -leftRoadWidth, false, roadSidesAsRoad, forbiddenRoadSides);
                }
            }
            else //This path is the same but reversed (because the links of the block "dir" are reversed).
            {
                int pathIndex = 0;
                for (int i = racingLineItemPerNodeCount - 1; i > 0; i--)
                {
                    float curvilinearCoordinate = i * prc;
                    Vector3 leftPosition = Vector3.zero;
                    float leftRoadWidth = 0f;
                    Vector3 rightPosition = Vector3.zero;
                    float rightRoadWidth = 0f;
                    blockRoadGraphTools.GetWidthData(0, curvilinearCoordinate, out leftPosition, out leftRoadWidth, out rightPosition, out rightRoadWidth);
                    _racingLineBuilder.AddItem(blockIndex, curvilinearCoordinate, pathCount, true, false, pathIndex, rightPosition, -rightRoadWidth, leftPosition, -leftRoadWidth, true, roadSidesAsRoad, forbiddenRoadSides);
                }
                pathIndex = 1;
                for (int i = 1; i < racingLineItemPerNodeCount; i++)
                {
                    float curvilinearCoordinate = i * prc;
                    Vector3 leftPosition = Vector3.zero;
                    float leftRoadWidth = 0f;
                    Vector3 rightPosition = Vector3.zero;
                    float rightRoadWidth = 0f;
                    blockRoadGraphTools.GetWidthData(0, curvilinearCoordinate, out leftPosition, out leftRoadWidth, out rightPosition, out rightRoadWidth);
                    _racingLineBuilder.AddItem(blockIndex, curvilinearCoordinate, pathCount, true, false, pathIndex, leftPosition, leftRoadWidth, rightPosition, rightRoadWidth, true, roadSidesAsRoad, forbiddenRoadSides);
                }
            }
        }

        /// <summary>
        /// Clears and stops both builders, finds the track's end blocks and fills the builders with
        /// blocks in one of four layouts. It returns false on an empty or oversized track. Only the
        /// layout with no roundabout at either end feeds the reversed builder; in the roundabout
        /// layouts the forward builder alone gets an out-and-back sequence and the reversed builder
        /// stays empty.
        /// </summary>
        private bool TryInitializeRacingLineBuilders()
        {
            Track track = Track.Current;
            if (track.Blocks.Count == 0 || track.Blocks.Count > MaxBlockCount)
            {
                return false;
            }
            // Marks the track dirty.
            track.SetDirty();

            _racingLineBuilder.TryStopTask();
            _racingLineBuilder.Clear();
            _racingLineBuilder.IsClosed = false;

            _reversedRacingLineBuilder.TryStopTask();
            _reversedRacingLineBuilder.Clear();
            _reversedRacingLineBuilder.IsClosed = false;

            // For an open track, walks previous and next links to the real ends; for a looping
            // track, the first and last list entries are used as they are.
            Block frontBlock = track.Blocks[0];
            Block previousBlock = frontBlock.GetPreviousBlock();
            if (!track.IsLooping)
            {
                while (previousBlock != null)
                {
                    frontBlock = previousBlock;
                    previousBlock = frontBlock.GetPreviousBlock();
                }
            }

            int lastBlockIndex = track.Blocks.Count - 1;
            Block backBlock = track.Blocks[lastBlockIndex];
            Block nextBlock = backBlock.GetNextBlock();
            if (!track.IsLooping)
            {
                while (nextBlock != null)
                {
                    backBlock = nextBlock;
                    nextBlock = backBlock.GetNextBlock();
                }
            }
            RoadInfo currentRoadInfo = RoadInfoHelper.GetCurrentTrackRoadInfo();
            bool roadSidesAsRoad = currentRoadInfo.RoadSidesAsRoad;
            bool forbiddenRoadSides = currentRoadInfo.ForbiddenRoadSides;

            // With roundabouts at both ends the forward builder gets one full tour; with blocks 0
            // to 4 the order is 1, 2, 3 forward, roundabout 4, then 3, 2, 1 reversed, then
            // roundabout 0 reversed.
            if (frontBlock.IsRoundAbout) //Roundabout block detected on the first node.
            {
                if (backBlock.IsRoundAbout) //Roundabout block detected on the last node.
                {
                    for (int blockIndex = 1; blockIndex < lastBlockIndex; blockIndex++)
                    {
                        Block block = track.Blocks[blockIndex];
                        AddBlockToRacingLineBuilder(_racingLineBuilder, block, block.Index, false, roadSidesAsRoad, forbiddenRoadSides);
                    }
                    AddRoundaboutBlockToRacingLineBuilder(backBlock, lastBlockIndex, false, roadSidesAsRoad, forbiddenRoadSides);
                    for (int blockIndex = lastBlockIndex - 1; blockIndex > 0; blockIndex--)
                    {
                        Block block = track.Blocks[blockIndex];
                        AddBlockToRacingLineBuilder(_racingLineBuilder, block, block.Index, true, roadSidesAsRoad, forbiddenRoadSides);
                    }
                    AddRoundaboutBlockToRacingLineBuilder(frontBlock, 0, true, roadSidesAsRoad, forbiddenRoadSides);
                }
                else
                {
                    // With blocks 0 to 3 the order is 3, 2, 1 reversed, roundabout 0 reversed,
                    // then 1, 2, 3 forward.
                    for (int blockIndex = lastBlockIndex; blockIndex > 0; blockIndex--)
                    {
                        Block block = track.Blocks[blockIndex];
                        AddBlockToRacingLineBuilder(_racingLineBuilder, block, block.Index, true, roadSidesAsRoad, forbiddenRoadSides);
                    }
                    AddRoundaboutBlockToRacingLineBuilder(frontBlock, 0, true, roadSidesAsRoad, forbiddenRoadSides);
                    for (int i = 1; i < track.Blocks.Count; i++)
                    {
                        Block block = track.Blocks[i];
                        AddBlockToRacingLineBuilder(_racingLineBuilder, block, block.Index, false, roadSidesAsRoad, forbiddenRoadSides);
                    }
                }
            }
            else
            {
                if (backBlock.IsRoundAbout) //Roundabout block detected on the last node.
                {
                    // With blocks 0 to 3 the order is 0, 1, 2 forward, roundabout 3, then 2, 1, 0
                    // reversed.
                    for (int blockIndex = 0; blockIndex < lastBlockIndex; blockIndex++)
                    {
                        Block block = track.Blocks[blockIndex];
                        AddBlockToRacingLineBuilder(_racingLineBuilder, block, block.Index, false, roadSidesAsRoad, forbiddenRoadSides);
                    }
                    AddRoundaboutBlockToRacingLineBuilder(backBlock, lastBlockIndex, false, roadSidesAsRoad, forbiddenRoadSides);
                    for (int blockIndex = lastBlockIndex - 1; blockIndex >= 0; blockIndex--)
                    {
                        Block block = track.Blocks[blockIndex];
                        AddBlockToRacingLineBuilder(_racingLineBuilder, block, block.Index, true, roadSidesAsRoad, forbiddenRoadSides);
                    }
                }
                else
                {
                    // Walks as many steps as there are blocks, feeding each builder from its own
                    // end. For an open track of blocks A, B, C without _reverseRacingLineBuild,
                    // the forward builder gets A, B, C unreversed and the reversed builder gets C,
                    // B, A reversed; a looping track starts both walks at the front block and the
                    // two builders go in opposite directions.
                    Block previousStartBlock = null;
                    Block previousEndBlock = null;
                    if (track.IsLooping)
                    {
                        previousStartBlock = frontBlock;
                        previousEndBlock = frontBlock;
                    }
                    else
                    {
                        if (_reverseRacingLineBuild)
                        {
                            previousStartBlock = backBlock;
                            previousEndBlock = frontBlock;
                        }
                        else
                        {
                            previousStartBlock = frontBlock;
                            previousEndBlock = backBlock;
                        }
                    }

                    for (int blockIndex = track.Blocks.Count, i = 0; i < blockIndex; i++)
                    {
                        AddBlockToRacingLineBuilder(_racingLineBuilder, previousStartBlock, previousStartBlock.Index, _reverseRacingLineBuild, roadSidesAsRoad, forbiddenRoadSides);
                        previousStartBlock = _reverseRacingLineBuild ? previousStartBlock.GetPreviousBlock() : previousStartBlock.GetNextBlock();
                        AddBlockToRacingLineBuilder(_reversedRacingLineBuilder, previousEndBlock, previousEndBlock.Index, !_reverseRacingLineBuild, roadSidesAsRoad, forbiddenRoadSides);
                        previousEndBlock = _reverseRacingLineBuild ? previousEndBlock.GetNextBlock() : previousEndBlock.GetPreviousBlock();
                    }
                    _reversedRacingLineBuilder.IsClosed = track.IsLooping;
                }
            }
            // Set for the forward builder in every layout; the reversed builder keeps the false
            // set above except in the layout with no roundabouts.
            _racingLineBuilder.IsClosed = track.IsLooping;

            return true;
        }

        /// <summary>
        /// Runs the two builders one after the other: it clears all outputs, stops and waits out
        /// any running forward task, initializes and starts the builders, polls for the forward
        /// result, publishes and initializes it, then does the same for the reversed builder. The
        /// initialized flag is set at the end even when the reversed builder could not start, in
        /// which case the reversed line stays null.
        /// </summary>
        public IEnumerator ComputeRacingLineCoroutine(bool noRacingLineOptimization = false, bool onlyComputeShortestPath = false)
        {
            _racingLine = null;
            _reversedRacingLine = null;
            _computedRacingLine = null;
            _computedReversedRacingLine = null;

            _isComputingRacingLine = true;

            // When a task had to be stopped, waits frame by frame until the builder reports it is
            // no longer started, so the builder is not cleared while it still runs.
            if (_racingLineBuilder.TryStopTask())
            {
                while (_racingLineBuilder.IsTaskStarted)
                {
                    yield return null;
                }
            }

            // Short-circuits, so the builder is not started when initialization failed; the early
            // exit leaves the initialized flag false.
            if (!TryInitializeRacingLineBuilders() || !_racingLineBuilder.TryStartTask(_racingLineBuilderParams, noRacingLineOptimization, onlyComputeShortestPath))
            {
                _isComputingRacingLine = false;
                yield break;
            }

            // Ends only once HandleRacingLineBuilderEvent stores the completed line.
            while (_computedRacingLine == null)
            {
                yield return null;
            }

            _isComputingRacingLine = false;

            _racingLineBuilder.TryStopTask();
            _racingLine = _computedRacingLine;
            // Uses the loop flag that the completion handler has just copied from CurrentTrack.
            _racingLine.Initialize(_isLooping);

            // Unity's GetComponentInChildren searches this GameObject as well as its children;
            // curve data is added only when such a component exists.
            RacingLineCurvesInfo racingLineCurvesInfo = gameObject.GetComponentInChildren<RacingLineCurvesInfo>();
            if (racingLineCurvesInfo != null)
            {
                racingLineCurvesInfo.AddCurvesData(_racingLine);
            }

            _isComputingReverseRacingLine = true;

            if (_reversedRacingLineBuilder.TryStopTask())
            {
                while (_reversedRacingLineBuilder.IsTaskStarted)
                {
                    yield return null;
                }
            }

            // When the reversed task does not start, as in the roundabout layouts where that
            // builder is empty, this step is skipped and the reversed line stays null from the
            // clearing at the top.
            if (_reversedRacingLineBuilder.TryStartTask(_racingLineBuilderParams, noRacingLineOptimization, onlyComputeShortestPath))
            {
                while (_computedReversedRacingLine == null)
                {
                    yield return null;
                }

                _isComputingReverseRacingLine = false;

                _reversedRacingLineBuilder.TryStopTask();
                _reversedRacingLine = _computedReversedRacingLine;
                _reversedRacingLine.Initialize(_isLooping);
            }

            // Runs whether or not the reversed line was built, so it can receive null.
            if (racingLineCurvesInfo != null)
            {
                racingLineCurvesInfo.AddReversedCurvesData(_reversedRacingLine);
            }

            _isRacingLineInitialized = true;
            _isComputingRacingLine = false;
            _isComputingReverseRacingLine = false;

            IDrasarioLogger.Log<RacingLineLegacyLoggerTag>("Building both racing lines completed.");
        }
        #endregion //Builders initialization.
        #endregion

        #region IRacingLineComponent implementation

        /// <summary>
        /// Builds a new analyzer over both lines on every call; the result of TryInitialize is not
        /// checked, so the analyzer is returned either way.
        /// </summary>
        public RacingLineAnalyzer CreateRacingLineAnalyzer(Vector3 initialPosition, Vector3 initialDirection)
        {
            RacingLineAnalyzer racingLineAnalyzer = new RacingLineAnalyzer(_racingLine, reversedRacingLine: _reversedRacingLine);
            racingLineAnalyzer.TryInitialize(initialPosition, initialDirection);
            return racingLineAnalyzer;
        }

        /// <summary>
        /// Each call builds and initializes a fresh analyzer at the given pose, then asks for data
        /// extrapolationTime ahead; racingLineDistance and lerpCoefficient are read and updated by
        /// the analyzer.
        /// </summary>
        public bool TryGetItem(float extrapolationTime, Vector3 initialPosition, Vector3 initialDirection, ref float racingLineDistance,
            out RacingLineItem item, ref float lerpCoefficient)
        {
            RacingLineAnalyzer racingLineAnalyzer = CreateRacingLineAnalyzer(initialPosition, initialDirection);
            Vector3 position;
            RacingLineItem posistionItem;
            bool success = racingLineAnalyzer.TryGetData(extrapolationTime, ref racingLineDistance, float.MaxValue, 0f, out position, out item, ref lerpCoefficient, out posistionItem);
            return success;
        }

        /// <summary>
        /// Finds the item nearest the pose and then steps along the line by
        /// deltaRacingLineDistance, collecting the item reached at each step; it returns false only
        /// when the first lookup fails.
        /// </summary>
        public bool TryGetItems(Vector3 initialPosition, Vector3 initialDirection, float deltaRacingLineDistance, out RacingLineItem[] items)
        {
            RacingLineAnalyzer racingLineAnalyzer = CreateRacingLineAnalyzer(initialPosition, initialDirection);
            float racingLineDistance = 0.0f;
            Vector3 nearestPosition;
            RacingLineItem nearestItem;
            float lerpCoefficient = racingLineAnalyzer.NearestPositionLerpCoefficient;
            RacingLineItem nearestPositionItem;
            if (!racingLineAnalyzer.TryGetData(0f, ref racingLineDistance, float.MaxValue, 0f, out nearestPosition, out nearestItem, ref lerpCoefficient, out nearestPositionItem))
            {
                items = null;
                return false;
            }
    
            List<RacingLineItem> itemList = new List<RacingLineItem>();
            itemList.Add(nearestItem);
            HashSet<RacingLineItem> visitedItems = new HashSet<RacingLineItem>();
            visitedItems.Add(nearestItem);

            while (true)
            {
                Vector3 previousPosition = nearestPosition;
                nearestPosition = nearestItem.GetPosition(nearestPosition, deltaRacingLineDistance, float.MaxValue, 0f, out nearestItem, ref lerpCoefficient, out nearestPositionItem);
                // The walk ends when a step no longer moves the position, such as at the end of an
                // open line. A closed line ends once it comes back to an item it already left.
                if (nearestPosition.Equals(previousPosition))
                {
                    break;
                }
                // On a closed line a step that stays on the previous item is not treated as a
                // return, so with steps of 0.5 m and items 1 m apart most items appear twice in a
                // row. Only reaching an earlier, different item ends the walk; an open line has no
                // such check and relies on the position no longer changing.
                if (_racingLine.IsClosed && nearestItem != itemList[itemList.Count - 1] && !visitedItems.Add(nearestItem))
                {
                    break;
                }
                itemList.Add(nearestItem);
            }

            items = itemList.ToArray();

            return true;
        }
        #endregion //IRacingLineComponent implementation
    }
}
