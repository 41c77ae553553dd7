/*
 * Builds a racing line for a road either from a road graph or from a single oriented path, and can
 * optionally refine it with background optimization. Sampled items are grouped into sections by
 * way count. Each way of a section forks every candidate line built so far, so the candidates are
 * every combination of ways. Each candidate gets a RacingLineOptimizer. A worker task runs a
 * shortest-path pass and then, optionally, a second pass. The candidates are then folded into one
 * line, starting from the one with the lowest curvature, and progress is reported through
 * EventHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using UnityEngine;

using Drasario.Common;
using Drasario.RoadGraph;

namespace Drasario.RacingLine
{
	#region Class RacingLineBuilder

	/// <summary>
	/// Carries the sampled sections, the optimizers and the task state shared by the caller thread
	/// and the worker task; RacingLineBuilderParams supplies vehicle width, wall offset and the
	/// simulation tuning for both passes.
	/// </summary>
	public class RacingLineBuilder<TNode, TArc> where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
	{
		#region Fields

		private bool			_isClosed;
		private bool			_noRacingLineOptimization;
		private bool			_computeOnlyShortestPath;
		/// <summary>
		/// Set by TryStartTask and cleared only by StopTask or Clear, so it stays true after the
		/// worker finishes until someone stops the task.
		/// </summary>
		private bool			_isTaskStarted;
		private bool			_isTaskCompleted;
		/// <summary>
		/// Distance threshold handed to RacingLine.MergeWith when folding candidate lines together.
		/// </summary>
		private float			_maxDistanceOffsetForMerging		=	0.1f;
		private float			_minForwardDotProductForMerging		=	0.9f;

		private RacingLineSection					_lastSection;
		private List<RacingLineSection>				_sections			=	new List<RacingLineSection>();
		/// <summary>
		/// Counts items across all sections and ways, so a three-way section of 10 items per way
		/// adds 30.
		/// </summary>
		private int									_itemCount;
		private CancellationTokenSource				_taskCancellationTokenSource;
		private Task								_task;
		/// <summary>
		/// One optimizer per candidate line; non-null means a run is pending or in progress, and
		/// TryStartTask refuses to start again until it is cleared.
		/// </summary>
		private RacingLineOptimizer[]				_racingLineOptimizers;
		private RacingLine							_racingLine;
		/// <summary>
		/// Sticky flag set once any roundabout section is added; it disables curvature-based
		/// selection of the base line when merging.
		/// </summary>
		private bool								_hasRoundabout;

		#endregion

		#region Events
		public event EventHandler<BaseEventArgs<RacingLineBuilderEventType>>	EventHandler;
		#endregion

		#region Properties

		public int						SectionCount				=>	_sections.Count;
		/// <summary>
		/// A line needs at least two sampled items to be usable.
		/// </summary>
		public bool						IsValid                     =>  _itemCount > 1;
		public bool						IsClosed					{ get { return _isClosed; } set { _isClosed = value; } }
		/// <summary>
		/// Negative offsets are clamped to zero.
		/// </summary>
		public float					MaxDistanceOffsetForMerging	{ get { return _maxDistanceOffsetForMerging; } set { _maxDistanceOffsetForMerging = Mathf.Max(0f, value); } }
		/// <summary>
		/// Clamped to the 0..1 range of a dot product between unit forward vectors.
		/// </summary>
		public float					MinForwardDotProductForMerging															{ get { return _minForwardDotProductForMerging; } set { _minForwardDotProductForMerging = Mathf.Clamp01(value); } }
        public bool						NoRacingLineOptimization    =>  _noRacingLineOptimization;
        public bool						ComputeOnlyShortestPath     =>  _computeOnlyShortestPath;
        public bool						IsTaskStarted               =>  _isTaskStarted;
        public bool						IsCompleted                 =>  _isTaskCompleted;
        /// <summary>
        /// True only before a start or after StopTask; a finished but unstopped task still counts
        /// as started.
        /// </summary>
        public bool						IsTaskStopped               =>  !_isTaskStarted;
        public int						ItemCount                   =>  _itemCount;
        public RacingLineOptimizer[]	RacingLineOptimizers        =>  _racingLineOptimizers;

        [ShowSubObjects]
        public RacingLine				RacingLine                  =>  _racingLine;
		#endregion

		#region Internal methods

		private void RaiseEvent(in BaseEventArgs<RacingLineBuilderEventType> eventArgs)
		{
			EventHandler?.Invoke(this, eventArgs);
		}

		/// <summary>
		/// Runs on the worker thread. It either merges the raw candidate lines or runs both
		/// optimization passes, then disposes every optimizer and clears the array so a new run can
		/// start. The final event is raised from this worker thread, so handlers must not assume
		/// they run on Unity's main thread.
		/// </summary>
		private void ComputeRacingLineTaskDelegate(RacingLineBuilderParams racingLineBuilderParams)
		{
			if (_noRacingLineOptimization)
			{
				_racingLine				=	MergeRacingLines();
				_isTaskCompleted		=	true;
			}
			else
			{
				_isTaskCompleted				=	TryComputeRacingLine(racingLineBuilderParams);
			}

			if (_racingLineOptimizers != null)
			{
				foreach (RacingLineOptimizer racingLineOptimizer in _racingLineOptimizers)
				{
					racingLineOptimizer.Dispose();
				}
				_racingLineOptimizers		=	null;
			}

			var eventArgs = new BaseEventArgs<RacingLineBuilderEventType>(_isTaskCompleted ? RacingLineBuilderEventType.ComputationCompleted : RacingLineBuilderEventType.StopComputing);
			RaiseEvent(eventArgs);
		}

		/// <summary>
		/// Resets sampled data and results but does not stop a running task or touch the
		/// cancellation source; callers stop the task first.
		/// </summary>
		public void Clear()
		{
			_isTaskStarted				=	false;
			_isTaskCompleted			=	false;
			_lastSection				=	null;
			_sections.Clear();
			_itemCount					=	0;
			_racingLineOptimizers		=	null;
			_racingLine					=	null;
		}

		/// <summary>
		/// The roundabout flag belongs to the whole section and is taken from the first item that
		/// opens it.
		/// </summary>
		private void AddSection(int wayCount, bool isOnRoundabout)
		{
			var section		=	new RacingLineSection(wayCount, isOnRoundabout);

			_lastSection	=	section;
			_sections.Add(section);

			_hasRoundabout		|=	isOnRoundabout;
		}

		/// <summary>
		/// A new section opens whenever the way count changes. Consecutive items with equal way
		/// counts therefore land in the same section even if they come from different road
		/// sections, and a later item's isOnRoundabout value is then ignored. The item is stored
		/// under wayIndex in that section and returned so callers can adjust it, for example by
		/// setting its position.
		/// </summary>
		public RacingLineItem AddItem(int blockIndex, float blockTime, int wayCount, bool isOnRoundabout, bool isInJunctionSection, int wayIndex, Vector3 leftPosition, float leftRoadSideWidth, Vector3 rightPosition, float rightRoadSideWidth, bool isReversed, bool roadSidesAsRoad, bool forbiddenRoadSides)
		{
			if (_lastSection == null || _lastSection.WayCount != wayCount)
			{
				AddSection(wayCount, isOnRoundabout);
			}

			var item		=	new RacingLineItem(blockIndex, blockTime, isInJunctionSection, leftPosition, leftRoadSideWidth, rightPosition, rightRoadSideWidth, isReversed, roadSidesAsRoad, forbiddenRoadSides);

			_lastSection.AddItem(wayIndex, item);
			_itemCount				++;

			return item;
		}

		/// <summary>
		/// Candidate lines and their optimizers are built synchronously on the caller thread,
		/// before StartComputing is raised. This returns false if optimizers still exist from an
		/// earlier run or if no candidate line could be built. The token only prevents a task that
		/// has not begun from running; once the delegate runs, it is not checked.
		/// </summary>
		public bool TryStartTask(RacingLineBuilderParams racingLineBuilderParams, bool noRacingLineOptimization = false, bool computeOnlyShortestPath = false)
		{
			if (!TryCreateRacingLineOptimizers(racingLineBuilderParams))
			{
				return false;
			}

			_noRacingLineOptimization		=	noRacingLineOptimization;
			_computeOnlyShortestPath		=	computeOnlyShortestPath;

			_isTaskStarted				=	true;
			_isTaskCompleted			=	false;
			_racingLine					=	null;

			var eventArgs = new BaseEventArgs<RacingLineBuilderEventType>(RacingLineBuilderEventType.StartComputing);
			RaiseEvent(eventArgs);

			_taskCancellationTokenSource			=	new CancellationTokenSource();
			_task									=	Task.Factory.StartNew(() => { ComputeRacingLineTaskDelegate(racingLineBuilderParams); }, _taskCancellationTokenSource.Token);

			return true;
		}

		/// <summary>
		/// Appends clones of the way's items, so the section's own items are never shared between
		/// candidate lines, and links each new item to the line's previous last item.
		/// </summary>
		private void AddWayToRacingLine(RacingLineItem[] way, ref RacingLine racingLine)
		{
            foreach (RacingLineItem item in way)
			{
				var prevItem		=	racingLine.LastItem;

				racingLine.Add(item.Clone());

				racingLine.BindItems(prevItem, racingLine.LastItem);
			}
		}
		
		/// <summary>
		/// Forks every line that reached this section. For each way from index 1 up, every
		/// approaching line is cloned and extended with that way. Only afterwards are the originals
		/// extended with way 0, because the clones must copy the prefix before way 0 is appended.
		/// Example: 2 approaching lines and 3 ways give the order [L0+w0, L1+w0, L0+w1, L1+w1,
		/// L0+w2, L1+w2].
		/// </summary>
		private void CreateRacingLines(RacingLineSection section, ref List<RacingLine> racingLines)
        {
			var numApproachedRacingLines			=	racingLines.Count;

            for (var wayIndex = 1 ; wayIndex < section.WayCount ; wayIndex++)
			{
				var way				=	section[wayIndex];

				for (var rlIndex = 0 ; rlIndex < numApproachedRacingLines ; rlIndex++)
				{
					var rl			=	racingLines[rlIndex].Clone();

            		AddWayToRacingLine(way, ref rl);
					racingLines.Add(rl);
				}
			}

			var firstWay		=	section[0];
			for (var rlIndex = 0 ; rlIndex < numApproachedRacingLines ; rlIndex++)
			{
				var rl			=	racingLines[rlIndex];
			
				AddWayToRacingLine(firstWay, ref rl);
			}
        }

		/// <summary>
		/// Starts from one empty line and forks it through all sections in order, so the count is
		/// the product of way counts. For example, sections with 1, 2 and 3 ways yield 6
		/// candidates.
		/// </summary>
		private bool TryCreateRacingLines(out RacingLine[] racingLines, float vehicleHalfWidth, float wallOffset)
		{
			if (_sections.Count == 0)
			{
				racingLines			=	null;
				return false;
			}

			var initialRacingLine	=	new RacingLine();
			var rlList				=	new List<RacingLine>() { initialRacingLine };
			var numRoundabouts		=	0;

			foreach (var section in _sections)
			{
				CreateRacingLines(section, ref rlList);
				if (section.IsOnRoundabout)
				    numRoundabouts++;
			}

			// Walks backward so Remove does not shift entries that have not been visited yet. A
			// line is kept and marked closed if it can close itself or if exactly two roundabout
			// sections were seen; otherwise it is dropped.
			if (_isClosed)
			{
				for (var rlIndex = rlList.Count - 1 ; rlIndex>= 0 ; rlIndex--)
				{
					var rl				=	rlList[rlIndex];

					if (rl.CanBeClosed() || numRoundabouts == 2)
						rl.IsClosed		=	true;
					else
						rlList.Remove(rl);
				}
			}

			foreach (var racingLine in rlList)
			{
				racingLine.SetVehicleHalfWidth(vehicleHalfWidth);
				racingLine.SetWallOffset(wallOffset);
			}

			racingLines		=	rlList.ToArray();

			// Fails when closing removed every candidate.
			return racingLines.Length > 0;
		}

		private bool TryCreateRacingLineOptimizers(RacingLineBuilderParams racingLineBuilderParams)
		{
			if (_racingLineOptimizers != null)
			{
				return false;
			}
			
			if (!TryCreateRacingLines(out var racingLines, racingLineBuilderParams.VehicleHalfWidth, racingLineBuilderParams.WallOffset))
			{
				return false;
			}

			var racingLineOptimizers				=	new List<RacingLineOptimizer>();


			foreach (var racingLine in racingLines)
			{
			    var racingLineOptimizer				=	new RacingLineOptimizer(racingLine);
				racingLineOptimizers.Add(racingLineOptimizer);
			}

			_racingLineOptimizers				=	racingLineOptimizers.ToArray();

			return true;
		}

		/// <summary>
		/// Both passes run every optimizer's task concurrently and then wait for each in turn. The
		/// first pass, with true, is the shortest-path pass and is preceded by PreStart. If any
		/// optimizer in it fails to complete, the second pass is skipped. The second pass, with
		/// false, runs only when more than the shortest path is wanted.
		/// </summary>
		private bool TryOptimizeRacingLines(RacingLineBuilderParams racingLineBuilderParams)
		{
			foreach (var optimizer in _racingLineOptimizers)
			{
				optimizer.PreStart();
				optimizer.StartSimulationTask(true, racingLineBuilderParams);
			}

			var	allComplete		=	true;
			foreach (var optimizer in _racingLineOptimizers)
			{
				optimizer.Wait();
				if (!optimizer.IsTaskCompleted)
					allComplete	=	false;
				// Each optimizer's task is stopped after the wait whether or not it completed, so
				// no simulation keeps running past the pass.
				optimizer.TryStopTask();
			}

			if (!allComplete)
			    return false;

			if (!_computeOnlyShortestPath)
			{
				foreach (var optimizer in _racingLineOptimizers)
				{
					optimizer.StartSimulationTask(false, racingLineBuilderParams);
				}
				
				allComplete		=	true;
				foreach (var optimizer in _racingLineOptimizers)
				{
					optimizer.Wait();
					if (!optimizer.IsTaskCompleted)
						allComplete	=	false;
					optimizer.TryStopTask();
				}

				return allComplete;
			}

			return true;
		}

		/// <summary>
		/// Folds every other candidate into the chosen base line using the merge thresholds. It
		/// then walks the sections in order, counting way 0's items per section, to number the
		/// merged items and set their junction flag. This relies on the merged line having at least
		/// as many items as the total of the way 0 counts.
		/// </summary>
		private RacingLine MergeRacingLines(RacingLine[] racingLines, int bestRacingLineIndex)
		{
            var result          =   racingLines[bestRacingLineIndex];

            for (int index = 0; index < racingLines.Length; index++)
			{
				if (index == bestRacingLineIndex)
					continue;

				var rl			=	racingLines[index];
				result			=	result.MergeWith(rl, _maxDistanceOffsetForMerging, _minForwardDotProductForMerging);
			}

			var	mergedResultItemIndex			=	0;
			var mergedResultItems				=	result.Items;

			foreach (var section in _sections)
			{
				var numItems					=	section.GetItemCount(0);

                if (section.IsOnRoundabout)
                {
                    // Integer division: with 10 items, index25 is 2 and index75 is 7, so items 0
                    // to 2 and 7 to 9 are flagged as junction and items 3 to 6 are not.
                    var index25     =   numItems / 4;
                    var index75     =   3 * numItems / 4;
                    for (var itemIndex = 0 ; itemIndex < numItems ; itemIndex++)
                    {
                        var isInJunctionSection     =   itemIndex <= index25 || itemIndex >= index75;

                        mergedResultItems[mergedResultItemIndex].InitializeSerializedData(mergedResultItemIndex, isInJunctionSection);
                        mergedResultItemIndex	++;
                    }
                }
                else
                {
                    for (var itemIndex = 0 ; itemIndex < numItems ; itemIndex++)
                    {
						var item					=	mergedResultItems[mergedResultItemIndex];
						// Outside roundabouts the item keeps the junction flag it already carries.
						item.InitializeSerializedData(mergedResultItemIndex, item.IsJunctionItem);

                        mergedResultItemIndex++;
                    }
                }
			}

			return result;
		}

		/// <summary>
		/// Picks the candidate with the lowest curvature as the merge base. The strict comparison
		/// keeps the earlier index on ties. When any roundabout exists, curvature is not computed
		/// and index 0 is used.
		/// </summary>
		private RacingLine MergeRacingLines()
		{
			var racingLines			=	new List<RacingLine>();
			var lowestCurvature		=	float.MaxValue;
			var bestRLIndex			=	0;

			for (int rlIndex = 0 ; rlIndex < _racingLineOptimizers.Length ; rlIndex++)
			{
				var optimizer			=	_racingLineOptimizers[rlIndex];
				if (!_hasRoundabout)
				{
					var curvature			=	optimizer.ComputeCurvature();
					if (curvature < lowestCurvature)
					{
						lowestCurvature		=	curvature;
						bestRLIndex			=	rlIndex;
					}
				}

				racingLines.Add(optimizer.RacingLine);
			}

			return MergeRacingLines(racingLines.ToArray(), bestRLIndex);
		}

		/// <summary>
		/// A failed optimization leaves no racing line, and the worker then reports StopComputing.
		/// </summary>
		private bool TryComputeRacingLine(RacingLineBuilderParams racingLineBuilderParams)
		{
			if (!TryOptimizeRacingLines(racingLineBuilderParams))
			{
				_racingLine		=	null;
				return (false);
			}

			_racingLine			=	MergeRacingLines();

			return	true;
		}

		/// <summary>
		/// Optimizers are asked to stop first so that the worker's waits return, then the task is
		/// waited on.
		/// </summary>
		private void StopTask()
		{
			var racingLineOptimizers			=	_racingLineOptimizers;
			if (racingLineOptimizers != null)
			{
				foreach (var optimizer in racingLineOptimizers)
				{
					optimizer.TryStopTask();
				}
			}

			_taskCancellationTokenSource.Cancel();

			try
			{
				_task.Wait();
			}
			catch (AggregateException e) when (e.InnerExceptions.All(x => x is OperationCanceledException))
			{
				// A task cancelled before it began never ran its delegate.
			}
			_racingLineOptimizers				=	null;
			_taskCancellationTokenSource.Dispose();
			_taskCancellationTokenSource		=	null;

			_task.Dispose();
			_task								=	null;

			// _isTaskCompleted is left as it was, so IsCompleted still reports the outcome of the
			// stopped run.
			_isTaskStarted						=	false;
		}

		#endregion

		#region Public methods

		public bool TryStopTask()
		{
			if (IsTaskStopped)
			{
				return (false);
			}

			StopTask();

			return	true;
		}

		/// <summary>
		/// Builds a line without optimization, starting the graph walk at the given node. The
		/// running task is stopped and state cleared only after the section list and its way counts
		/// pass validation, so an unusable start node leaves earlier results intact. On success the
		/// sampled sections remain in the builder.
		/// </summary>
		private bool _TryCreateRacingLine(Drasario.RoadGraph.RoadGraph roadGraph, int roadGraphFirstNodeIndex, float itemsPerMeter, bool roadSidesAsRoad, bool forbiddenRoadSides, float vehicleHalfWidth, float wallOffset)
		{
			if (!RoadGraphTools<TNode, TArc>.TryComputeSections(roadGraph, roadGraphFirstNodeIndex, out var roadSections) || roadSections.Length < 1)
			{
				return false;
			}
            
			var	maxWayCount				=	0;
			foreach (var section in roadSections)
			{
				var numWays		=	section.Paths.Length;
				maxWayCount				=	Math.Max(maxWayCount, numWays);
			}

			if (maxWayCount < 1)
			{
				return false;
			}

			TryStopTask();
			Clear();
			
			foreach (var section in roadSections)
			{
				var numWays					=	section.Paths.Length;
				var averageSectionLength	=	0f;
				foreach (var linearPath in section.LinearPaths)
				{
					averageSectionLength	+=	linearPath.Length;
				}
				// The summed linear path lengths are divided by the number of paths, giving the
				// mean length of one way.
				averageSectionLength		/=	numWays;
				// Example: a mean of 12.3 m at 2 items per meter gives ceil(24.6) = 25 blocks,
				// with t stepping by 0.04 from 0 to 0.96; t never reaches 1.
				var numBlocks				=	Convert.ToInt32(Mathf.Ceil(averageSectionLength * itemsPerMeter));
				var blockIndexStep			=	1f / numBlocks;
				var isOnBottleneck			=	numWays > 1;

				for (var wayIndex = 0 ; wayIndex < numWays ; wayIndex++)
				{
					for (var blockIndex = 0 ; blockIndex < numBlocks ; blockIndex++)
					{
						var stepT			=	blockIndex * blockIndexStep;
						section.GetWidthData(wayIndex, stepT, out var position, out var leftPosition, out var leftWidth, out var rightPosition, out var rightWidth);

						// In sections with several ways, items in the first half (t at most 0.5)
						// are flagged as junction items; the sampled center position is applied to
						// each item immediately.
						AddItem(0, stepT, numWays, false, isOnBottleneck && stepT <= .5f, wayIndex, leftPosition, leftWidth, rightPosition, rightWidth, false, roadSidesAsRoad, forbiddenRoadSides).SetPosition(position, true);
					}
				}
			}
			
			if (!TryCreateRacingLines(out var racingLines, vehicleHalfWidth, wallOffset))
			{
				return false;
			}

			// Candidates are merged in creation order with index 0 as the base, without curvature
			// selection.
			var racingLine		=	MergeRacingLines(racingLines, 0);

			if (racingLine.IsValid)
			{
				_racingLine		=	racingLine;

				return true;
			}

			return false;
		}
		
		/// <summary>
		/// Tries each node as a start in index order and stops at the first that yields a valid
		/// line; false if none does, including an empty graph.
		/// </summary>
		private bool TryCreateRacingLine(Drasario.RoadGraph.RoadGraph roadGraph, float itemsPerMeter, bool roadSidesAsRoad, bool forbiddenRoadSides, float vehicleHalfWidth, float wallOffset)
		{
			var numNodes	=	roadGraph.Nodes.Count;

			for (var nodeIndex = 0 ; nodeIndex < numNodes ; nodeIndex++)
			{
				if (_TryCreateRacingLine(roadGraph, nodeIndex, itemsPerMeter, roadSidesAsRoad, forbiddenRoadSides, vehicleHalfWidth, wallOffset))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Takes only the vehicle half width and wall offset from the params; no optimization task
		/// is started.
		/// </summary>
		public bool TryCreateRacingLine(Drasario.RoadGraph.RoadGraph roadGraph, float itemsPerMeter, bool roadSidesAsRoad, bool forbiddenRoadSides, RacingLineBuilderParams racingLineBuilderParams)
		{
			return TryCreateRacingLine(roadGraph, itemsPerMeter, roadSidesAsRoad, forbiddenRoadSides, racingLineBuilderParams.VehicleHalfWidth, racingLineBuilderParams.WallOffset);
		}
		
		/// <summary>
		/// Produces a single-way line from an oriented path for later optimization via
		/// TryStartTask. When the first and last oriented arcs are equal, the path loops, so the
		/// repeated last arc is skipped and the line is marked closed at the end. IsClosed stays
		/// false while items are added.
		/// </summary>
		public void CreateRacingLine(OrientedPath<TNode, TArc> orientedRoadPath, float itemsPerMeter, bool roadSidesAsRoad, bool forbiddenRoadSides)
		{
			TryStopTask();
			Clear();

			IsClosed		=	false;

			var isClosed	=	false;
			var numArcs		=	orientedRoadPath.ArcCount;

			if (orientedRoadPath.FirstOrientedArc.Equals(orientedRoadPath.LastOrientedArc))
			{
				numArcs--;
				isClosed	=	true;
			}

			var foundArcs			=	new HashSet<TArc>();
			for (var i = 0; i < numArcs; i++)
			{
				var fragment		=	orientedRoadPath.GetOrientedArc(i);
				// An arc seen earlier is logged and skipped, so the first occurrence wins; block
				// indices still follow the arc's position in the path.
				if (foundArcs.Contains(fragment.Arc))
				{
					Debug.LogError($"[RacingLineBuilder.CreateRacingLine] The same Arc is present several times in the OrientedPath");
					continue;
				}

				foundArcs.Add(fragment.Arc);

				// Truncation with a floor of 1: a 7.8 m arc at 2 items per meter gives 15 items at
				// t = 0, 1/15, up to 14/15.
				var numNodes	=	Math.Max(1, (int)(itemsPerMeter * fragment.Arc.Length));
				var tStep		=	1f / numNodes;
				for (var j = 0 ; j < numNodes ; j++)
				{
					var t		=	j * tStep;
					fragment.GetWidthData(t, out var leftPosition, out var leftRoadSideWidth, out var rightPosition, out var rightRoadSideWidth);
					AddItem(i, t, 1, false, false, 0, leftPosition, leftRoadSideWidth, rightPosition, rightRoadSideWidth, false, roadSidesAsRoad, forbiddenRoadSides);
				}
			}
			
			IsClosed		=	isClosed;
        }

		/// <summary>
		/// Walks arcs from last to first and t from high to low, so items run against the path
		/// direction. Here a repeated arc keeps its last occurrence in the path.
		/// </summary>
		public void CreateReversedRacingLine(OrientedPath<TNode, TArc> orientedRoadPath, float itemsPerMeter, bool roadSidesAsRoad, bool forbiddenRoadSides)
		{
			TryStopTask();
			Clear();

			IsClosed		=	false;
			var	isClosed	=	false;
			var numArcs		=	orientedRoadPath.ArcCount;
			if (orientedRoadPath.FirstOrientedArc.Equals(orientedRoadPath.LastOrientedArc))
			{
				numArcs--;
				isClosed	=	true;
			}

			var foundArcs			=	new HashSet<TArc>();
			for (var i = numArcs - 1; i >= 0; i--)
			{
				var fragment		=	orientedRoadPath.GetOrientedArc(i);
				if (foundArcs.Contains(fragment.Arc))
				{
					Debug.LogError($"[RacingLineBuilder.CreateRacingLine] The same Arc is present several times in the OrientedPath");
					continue;
				}
				
				foundArcs.Add(fragment.Arc);
				
				var numNodes	=	Math.Max(1, (int)(itemsPerMeter * fragment.Arc.Length));
				var tStep		=	1f / numNodes;
				for (var j = numNodes - 1; j >= 0 ; j--)
				{
					var t		=	j * tStep;
					fragment.GetWidthData(t, out var leftPosition, out var leftRoadSideWidth, out var rightPosition, out var rightRoadSideWidth);

					// Left and right data are swapped and the item is flagged reversed, because
					// the left of the driving direction is the path's right side.
					AddItem(i, t, 1, false, false, 0, rightPosition, rightRoadSideWidth, leftPosition, leftRoadSideWidth, true, roadSidesAsRoad, forbiddenRoadSides);
				}
			}
			
			IsClosed		=	isClosed;
        }
		#endregion
	}
	#endregion

	#region Class RacingLineBuilder

	/// <summary>
	/// Concrete builder for the base RoadNode and RoadArc types.
	/// </summary>
	public class RacingLineBuilder : RacingLineBuilder<RoadNode, RoadArc>
	{ }
	#endregion

	#region Class RacingLineBuilderParams

	/// <summary>
	/// Serialized tuning values. Each simulation setting has a shortest-path variant and a regular
	/// variant, and the internal getters choose between them by pass.
	/// </summary>
	[Serializable]
	public class RacingLineBuilderParams
	{
		#region Fields
		
		/// <summary>
		/// The Min attribute keeps the inspector value at 2 or more, so VehicleHalfWidth is at
		/// least 1 when set through the inspector.
		/// </summary>
		[SerializeField]
		[Min(2f)]
		private float				_vehicleWidth						=	2f;

		[SerializeField]
		private float				_wallOffset							=	.5f;

		[SerializeField]
        private float				_simulationTimeStep					=	0.005f;

		[SerializeField]
		private float				_maxImpulseMagnitude				=	0.1f;

		[SerializeField]
		private float				_turnMinLength						=	5f;

		[SerializeField]
		private float				_turnAbsMinAngleInDeg				=	5f;

		[SerializeField]
		private float				_turnAbsMaxCurvatureRadius			=	150f;

		[SerializeField]
        private float				_stiffnessForShortestPath			=	1000f;

		[SerializeField]
        private float				_dampingForShortestPath				=	1f;

		[SerializeField]
        private float				_angularStiffnessForShortestPath	=	0f;

		[SerializeField]
        private float				_angularStiffnessBiasForShortestPath=	0f;

		[SerializeField]
        private float				_angularDampingForShortestPath		=	0f;

		[SerializeField]
		private int					_maxOperationCountForShortestPath	=	500;

		/// <summary>
		/// Left at the default of zero unless serialized otherwise.
		/// </summary>
		[SerializeField]
		private float				_maxWeightVariationForShortestPath;
		

		[SerializeField]
        private float				_stiffness							=	.1f;

		[SerializeField]
        private float				_damping							=	1f;

		[SerializeField]
        private float				_angularStiffness					=	200f;

		[SerializeField]
        private float				_angularStiffnessBias				=	100f;

		[SerializeField]
        private float				_angularDamping						=	10f;

		[SerializeField]
		private int					_maxOperationCount					=	2000;

		[SerializeField]
		private float				_maxWeightVariation;
		#endregion 

		#region Properties
		public float				VehicleWidth						=>	_vehicleWidth;
		public float				VehicleHalfWidth					=>	VehicleWidth * .5f;

		public float				WallOffset							=>	_wallOffset;

		public float				SimulationTimeStep					=>	_simulationTimeStep;
		
		public float				MaxImpulseMagnitude					=>	_maxImpulseMagnitude;

		public float				TurnMinLength						=>	_turnMinLength;

		public float				TurnAbsMinAngleInDeg				=>	_turnAbsMinAngleInDeg;

		public float				TurnAbsMaxCurvatureRadius			=>	_turnAbsMaxCurvatureRadius;

		public float				StiffnessForShortestPath			=>	_stiffnessForShortestPath;

		public float				DampingForShortestPath				=>	_dampingForShortestPath;
		public float				AngularStiffnessForShortestPath		=>	_angularStiffnessForShortestPath;
		public float				AngularStiffnessBiasForShortestPath	=>	_angularStiffnessBiasForShortestPath;
		public float				AngularDampingForShortestPath		=>	_angularDampingForShortestPath;

		public int					MaxOperationCountForShortestPath	=>	_maxOperationCountForShortestPath;
		public float				MaxWeightVariationForShortestPath	=>	_maxWeightVariationForShortestPath;
		
		public float				Stiffness							=>	_stiffness;

		public float				Damping								=>	_damping;
		public float				AngularStiffness					=>	_angularStiffness;
		public float				AngularStiffnessBias				=>	_angularStiffnessBias;
		public float				AngularDamping						=>	_angularDamping;

		public int					MaxOperationCount					=>	_maxOperationCount;
		public float				MaxWeightVariation					=>	_maxWeightVariation;
		#endregion
		
		#region Public methods

		internal float GetStiffness(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _stiffnessForShortestPath : _stiffness;
		}

		/// <summary>
		/// relativePosition is not used; the result equals the single-argument overload.
		/// </summary>
		internal float GetStiffness(bool isComputingShortestPath, float relativePosition)
		{
			return GetStiffness(isComputingShortestPath);
		}

		internal float GetDamping(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _dampingForShortestPath : _damping;
		}

		internal float GetAngularStiffness(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _angularStiffnessForShortestPath : _angularStiffness;
		}

		internal float GetAngularStiffnessBias(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _angularStiffnessBiasForShortestPath : _angularStiffnessBias;
		}

		/// <summary>
		/// Scales the base stiffness by 1 + bias times the absolute angle and floors the result at
		/// zero. With the regular defaults and an angle of 0.1, this is 200 × (1 + 100 × 0.1) =
		/// 2200. The shortest-path defaults of zero give 0.
		/// </summary>
		internal float GetAngularStiffness(bool isComputingShortestPath, float relativeAngle)
		{
			var value = GetAngularStiffness(isComputingShortestPath) * (1f + GetAngularStiffnessBias(isComputingShortestPath) * Mathf.Abs(relativeAngle));
			return (Mathf.Max(0, value));
		}
		
		internal float GetAngularDamping(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _angularDampingForShortestPath : _angularDamping;
		}

		internal int GetMaxOperationCount(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _maxOperationCountForShortestPath : _maxOperationCount;
		}

		internal float GetMaxWeightVariation(bool isComputingShortestPath)
		{
			return isComputingShortestPath ? _maxWeightVariationForShortestPath : _maxWeightVariation;
		}
		#endregion
	}
	#endregion
}
