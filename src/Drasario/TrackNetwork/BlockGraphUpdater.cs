/*
 * Rebuilds a block's part of a track's two graphs whenever the block is placed, changed or
 * deleted. The block spline graph holds the connection nodes and spline arcs that join blocks, and
 * the road graph holds the detailed road arcs copied from the block's model. UpdateRoadGraph first
 * strips the block's old road arcs, then picks a source graph: the model's own graph, or a
 * generated two-node graph when there is no usable model. It then places that graph in world
 * space, rebuilds the block's connections and spline arcs from it, adds it to the track road graph
 * and welds it to the linked blocks. RemoveBlock undoes all of this.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario.RoadGraph;
using Drasario.Dtd;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// Binds one block to its track; each public instance method reads and rewrites the shared
	/// block and track state in place.
	/// </summary>
	public class BlockGraphUpdater
	{
		/// <summary>
		/// Block whose arcs, nodes and connection list are rebuilt by this instance.
		/// </summary>
		private Block _block;
		/// <summary>
		/// Track read once from the block at construction; its RoadGraph, BlockSplineGraph and
		/// BlockLinkGraph are the graphs this class edits.
		/// </summary>
		private Track _track;

		public BlockGraphUpdater(Block block)
		{
			_block = block;
			_track = block.Track;
		}

		/// <summary>
		/// Detaches the block from all three track graphs: first its road arcs, then its link-graph
		/// node, then its spline arcs and connections.
		/// </summary>
		public void RemoveBlock()
		{
			RemoveRoadGraph();
			_track.BlockLinkGraph.RemoveNode(_block);
			RemoveArcs();
		}

		/// <summary>
		/// Counts nodes flagged IsConnection; UpdateRoadGraph only uses a model graph directly when
		/// this is non-zero.
		/// </summary>
		private int GetConnectionCount(RoadGraph.RoadGraph graph)
		{
			int count = 0;
			for (int i = 0; i < graph.Nodes.Count; ++i)
			{
				if (graph.Nodes[i].IsConnection)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Flips a graph in place for a model placed backwards: every arc is reversed and each node
		/// swaps its left and right widths, side widths and side width ratios. RoadWidthRatio is a
		/// single value and is left as it is.
		/// </summary>
		public void ReverseGraph(RoadGraph.RoadGraph graph)
		{
			for (int i = 0; i < graph.Arcs.Count; ++i)
			{
				graph.Arcs[i].Reverse();
			}
			for (int i = 0; i < graph.Nodes.Count; ++i)
			{
				RoadNode node = graph.Nodes[i];
				float leftRoadWidth = node.LeftRoadWidth;
				node.LeftRoadWidth = node.RightRoadWidth;
				node.RightRoadWidth = leftRoadWidth;
				float leftRoadSideWidth = node.LeftRoadSideWidth;
				node.LeftRoadSideWidth = node.RightRoadSideWidth;
				node.RightRoadSideWidth = leftRoadSideWidth;
				float leftRoadSideWidthRatio = node.LeftRoadSideWidthRatio;
				node.LeftRoadSideWidthRatio = node.RightRoadSideWidthRatio;
				node.RightRoadSideWidthRatio = leftRoadSideWidthRatio;
			}
		}

		/// <summary>
		/// Removes the block's old road arcs and builds new ones.
		/// </summary>
		public void UpdateRoadGraph()
		{
			RemoveRoadGraph();

			RoadGraph.RoadGraph graph;

			// Rigid blocks whose model graph has connection nodes take the fast path. A clone is
			// used so that transforming and reversing never change the model's own graph.
			if (!_block.Deformable)
			{
				graph = _block.GetRoadGraphModel();

				if (graph != null)
				{
					if (GetConnectionCount(graph) != 0)
					{
						graph = graph.Clone();
						if (IsModelReversed(_block))
						{
							ReverseGraph(graph);
						}
						UpdateRoadGraphTransform(graph);
						UpdateRoadGraphConnections(graph);
						return;
					}
					// A model graph with no connection nodes cannot be matched to the block's
					// connections, so after logging, control falls through to the generic two-node
					// path below.
					Debug.LogError("Missing road graph node connections on the model: " + _block.Model, _block.Model);
				}
			}

			// Generic path: a graph with a single arc between two connection nodes, shaped after
			// the block's spline arc.
			graph = new RoadGraph.RoadGraph();
			RoadNode roadNode0 = new RoadNode();
			RoadNode roadNode1 = new RoadNode();
			roadNode0.IsConnection = true;
			roadNode1.IsConnection = true;
			graph.AddNode(roadNode0);
			graph.AddNode(roadNode1);

			RoadArc arc = new RoadArc(roadNode0, roadNode1, _block);

			graph.AddArc(arc);

			// Two connections are needed to define the start and end of the arc. With fewer,
			// nothing is added, and the block is left without road arcs because RemoveRoadGraph
			// already ran.
			if (_block.Connections.Count >= 2)
			{
				// Defaults to the block's SplineArc, but prefers an arc of this block that leaves
				// SplineArc.SourceNode and whose target node also carries an arc of another block.
				// Setting i to the count exits the outer loop once the inner break fires.
				RoadArc matchSplineArc = _block.SplineArc;
				ArcCollection<RoadArc> roadArcs = _block.SplineArc.SourceNode.Arcs;
				for (int i = 0; i < roadArcs.Count; ++i)
				{
					if (roadArcs[i].GetParent() == _block)
					{
						for (int j = 0; j < roadArcs[i].TargetNode.Arcs.Count; j++)
						{
							if (roadArcs[i].TargetNode.Arcs[j].GetParent() != _block)
							{
								matchSplineArc = roadArcs[i];
								i = roadArcs.Count;
								break;
							}
						}
					}
				}
				arc.SetTangentIn(matchSplineArc.TangentIn, update: false);
				arc.SetTangentOut(matchSplineArc.TangentOut, update: false);
				roadNode0.Position = matchSplineArc.SourceNode.Position;
				roadNode1.Position = matchSplineArc.TargetNode.Position;

				// This branch is reached by deformable blocks, and by rigid blocks whose model
				// graph has no connection nodes.
				RoadGraph.RoadGraph modelGraph = _block.GetRoadGraphModel();

				if (modelGraph != null)
				{
					// The two-node graph is used only to rebuild the block's spline arcs and
					// connections. Afterwards, the road arcs themselves come from a clone of the
					// model graph, placed at the block's entry.
					UpdateConnections(graph, IsModelReversed(_block));
					graph = modelGraph.Clone();
					UpdateRoadGraphTransform(graph);
					SetRoadArcs(graph);
					_track.RoadGraph.AddGraph(graph);
					WeldRoadNodes();
				}
				else
				{
					// No model at all: the two-node graph doubles as the road graph.
					UpdateRoadGraphConnections(graph);
				}
			}
			else
			{
				Debug.LogError("Inconsistency of block connections", _block.GameObject);
			}
		}

		/// <summary>
		/// Removes each of the block's road arcs from the track road graph, together with any node
		/// left with no arcs. The block's RoadArcs list is not cleared here; SetRoadArcs replaces
		/// it later.
		/// </summary>
		private void RemoveRoadGraph()
		{
			for (int i = 0; i < _block.RoadArcs.Count; ++i)
			{
				RoadArc arc = _block.RoadArcs[i];
				_track.RoadGraph.RemoveArcAndNodesWithNoArcs(arc);
			}
		}

		/// <summary>
		/// A roundabout that has a next block but no previous block is laid out from its exit, so
		/// its model is treated as running backwards.
		/// </summary>
		public static bool IsModelReversed(Block block)
		{
			return block.IsRoundAbout && block.GetPreviousBlock() == null && block.GetNextBlock() != null;
		}

		/// <summary>
		/// Builds a matrix with unit scale that places a model at the block's entry vertex, facing
		/// along the entry tangent. When the model is reversed, the exit vertex and exit tangent
		/// are used instead.
		/// </summary>
		public static Matrix4x4 GetModelLocalToWorld(Block block)
		{
			if (IsModelReversed(block))
			{
				Vector3 connectionPosition = block.VertexOut.Position;
				Quaternion arrowRotation = Quaternion.LookRotation(block.TangentOut.normalized);
				return Matrix4x4.TRS(connectionPosition, arrowRotation, Vector3.one);
			}
			else
			{
				Vector3 connectionPosition = block.VertexIn.Position;
				Quaternion arrowRotation = Quaternion.LookRotation(block.TangentIn.normalized);
				return Matrix4x4.TRS(connectionPosition, arrowRotation, Vector3.one);
			}
		}

		/// <summary>
		/// Moves the roadGraph insided the block into its parents coordinate space.  Assumes the orientation of the road graph is the same as the block.
		/// </summary>
		private void UpdateRoadGraphTransform(RoadGraph.RoadGraph roadGraph)
		{
			// Uses the same entry or exit choice as GetModelLocalToWorld, but takes its direction
			// from the SplineArc tangents.
			bool modelReversed = IsModelReversed(_block);
			Vector3 connectionPosition = modelReversed ? _block.VertexOut.Position : _block.VertexIn.Position;
			Vector3 direction = modelReversed ? _block.SplineArc.TangentOut : _block.SplineArc.TangentIn;

			if (!_block.Deformable)
			{
				// Rigid models are kept level by dropping the vertical part of the direction
				// before building the rotation.
				direction.y = 0.0f;
			}

			Quaternion orientation = Quaternion.LookRotation(direction.normalized);
			Matrix4x4 transform = Matrix4x4.TRS(connectionPosition, orientation, Vector3.one);
			roadGraph.Transform(transform);
		}

		/// <summary>
		/// Makes the block own exactly the arcs of the given graph. Setting the parent is what
		/// later lets GetParent() == _block tell this block's arcs apart from its neighbours' arcs.
		/// </summary>
		private void SetRoadArcs(RoadGraph.RoadGraph graph)
		{
			_block.RoadArcs.Clear();
			_block.RoadArcs.AddRange(graph.Arcs);
			for (int i = 0; i < _block.RoadArcs.Count; ++i)
			{
				_block.RoadArcs[i].SetParent(_block);
			}
		}

		/// <summary>
		/// Order matters here. SetRoadArcs must tag the arcs before the graph joins the track, and
		/// WeldRoadNodes runs last, when the block's nodes are in the track graph.
		/// </summary>
		private void UpdateRoadGraphConnections(RoadGraph.RoadGraph roadGraph)
		{
			bool modelReversed = IsModelReversed(_block);
			SetRoadArcs(roadGraph);
			UpdateConnections(roadGraph, modelReversed);
			_track.RoadGraph.AddGraph(roadGraph);
			WeldRoadNodes();
		}

		/// <summary>
		/// Brings the neighbours into line with this block's new state. Road arcs of other blocks
		/// that meet this block's spline ends are re-placed by UpdateArcTransform. Then every road
		/// node of this block is welded with any node of a linked block that lies within the 0.5
		/// radius passed to FindNearestNodes.
		/// </summary>
		private void WeldRoadNodes()
		{
			ArcCollection<RoadArc> roadArcs = _block.SplineArc.SourceNode.Arcs;
			for (int i = 0; i < roadArcs.Count; ++i)
			{
				if (roadArcs[i].GetParent() != _block)
				{
					UpdateArcTransform(roadArcs[i]);
				}
			}
			roadArcs = _block.SplineArc.TargetNode.Arcs;
			for (int i = 0; i < roadArcs.Count; ++i)
			{
				if (roadArcs[i].GetParent() != _block)
				{
					UpdateArcTransform(roadArcs[i]);
				}
			}
			var nodes = _block.RoadNodes;
			for (int i = 0; i < nodes.Count; ++i)
			{
				RoadNode node = nodes[i];
				for (int blockIndex = 0; blockIndex < _block.Links.Count; ++blockIndex)
				{
					var nearestLinkedNodes = SplineGraph<RoadNode, RoadArc>.FindNearestNodes(_block.Links[blockIndex].RoadNodes, node.Position, 0.5f);
					
					for (int j = 0; j < nearestLinkedNodes.Count; ++j)
					{
						RoadNode linkNode = nearestLinkedNodes[j];
						// The lookup can return the node itself, since linked nodes may already be
						// welded to it, so that node is skipped.
						if (linkNode != node)
						{
							if (linkNode.Graph == null)
							{
								Debug.Log("Missing Road graph model on block: " + _block.GameObject.name);
							}
							else
							{
								// The linked node is welded into this block's node through the
								// linked node's own graph.
								linkNode.Graph.Weld(linkNode, node, postWeld: false);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Strips only this block's arcs from a connection node and leaves other blocks' arcs in
		/// place. The loop walks backwards so the remaining indices stay valid if removing an arc
		/// also drops it from connection.Arcs.
		/// </summary>
		private void RemoveArcs(RoadNode connection)
		{
			for (int i = connection.Arcs.Count - 1; i >= 0; i--)
			{
				RoadArc arc = connection.Arcs[i];
				if (arc.GetParent() == _block)
				{
					_track.BlockSplineGraph.RemoveArc(arc);
				}
			}
		}

		/// <summary>
		/// Connection nodes that no other block uses become empty and are dropped from the spline
		/// graph. Shared nodes stay in place, and the block's list is then cleared.
		/// </summary>
		private void RemoveArcs()
		{
			for (int i = 0; i < _block.Connections.Count; i++)
			{
				RoadNode connection = _block.Connections[i];
				RemoveArcs(connection);
				if (connection.Arcs.Count == 0)
				{
					_track.BlockSplineGraph.RemoveNode(connection);
				}
			}
			_block.Connections.Clear();
		}

		/// <summary>
		/// Returns the graph's connection nodes in graph order; ExtractNearestNodes relies on this
		/// order to match by index.
		/// </summary>
		private List<RoadNode> GetConnections(RoadGraph.RoadGraph roadGraph)
		{
			List<RoadNode> connectionNodes = new List<RoadNode>();

			for (int i = 0; i < roadGraph.Nodes.Count; i++)
			{
				RoadNode node = roadGraph.Nodes[i];
				if (node.IsConnection)
				{
					connectionNodes.Add(node);
				}
			}
			return connectionNodes;
		}

		/// <summary>
		/// Maps each model connection node to the closest existing block connection, or to null
		/// when FindExclusive returns -1 for it. The result lets GetNode reuse nodes that
		/// neighbours may already share, instead of creating new ones.
		/// </summary>
		private Dictionary<RoadNode, RoadNode> ExtractNearestNodes(RoadGraph.RoadGraph modelRoadGraph)
		{
			Dictionary<RoadNode, RoadNode> nearestNodes = new Dictionary<RoadNode, RoadNode>();
			List<RoadNode> modelConnections = GetConnections(modelRoadGraph);
			List<Vector3> modelVectorConnections = new List<Vector3>();

			for (int i = 0; i < modelConnections.Count; i++)
			{
				modelVectorConnections.Add(modelConnections[i].Position);
			}

			List<Vector3> blockVectorConnections = new List<Vector3>();
			for (int i = 0; i < _block.Connections.Count; i++)
			{
				blockVectorConnections.Add(_block.Connections[i].Position);
			}

			List<int> nearestModelConnections = NearestNeighbours.FindExclusive(modelVectorConnections, blockVectorConnections);
			List<RoadNode> extractedNearestConnections = new List<RoadNode>();

			// nearestModelConnections is indexed like modelConnections, and each value is an index
			// into _block.Connections.
			for (int i = 0; i < nearestModelConnections.Count; i++)
			{
				if (nearestModelConnections[i] == -1)
				{
					nearestNodes.Add(modelConnections[i], null);
				}
				else
				{
					var nearestBlockConnection = _block.Connections[nearestModelConnections[i]];
					nearestNodes.Add(modelConnections[i], nearestBlockConnection);
					extractedNearestConnections.Add(nearestBlockConnection);
				}
			}

			// Important! This will force the model to set new arcs.
			for (int i = 0; i < extractedNearestConnections.Count; i++)
			{
				// Matched connections leave the list, so the RemoveArcs() at the end of
				// UpdateConnections only tears down the block connections that matched no model
				// connection.
				_block.Connections.Remove(extractedNearestConnections[i]);
			}
			return nearestNodes;
		}

		/// <summary>
		/// Gets a RoadNode that corresponds to the RoadNode in the source graph.
		/// </summary>
		private RoadNode GetNode(RoadNode roadNode, Dictionary<RoadNode, RoadNode> nodes, Dictionary<RoadNode, RoadNode> nearestNodes, List<RoadNode> connections)
		{
			// The nodes cache keeps this to one block spline node per model node, even when a node
			// is reached from several starts.
			RoadNode node;
			if (!nodes.TryGetValue(roadNode, out node))
			{
				node = nearestNodes.ContainsKey(roadNode) ? nearestNodes[roadNode] : null;
				if (node == null)
				{
					node = new RoadNode();
					_track.BlockSplineGraph.AddNode(node);
				}
				else
				{
					// A reused connection loses this block's old arcs, so that the new arcs
					// replace them rather than sit beside them.
					RemoveArcs(node);
				}

				nodes.Add(roadNode, node);
				connections.Add(node);
				// The position is set with update: false; the arcs created afterwards set their
				// own tangents.
				node.SetPosition(roadNode.Position, update: false);
			}

			return node;
		}

		/// <summary>
		/// Creates RoadArcConnections between RoadNodeConnections based on the roadGraph provided.
		/// </summary>
		private void UpdateConnections(RoadGraph.RoadGraph roadGraph, bool modelReversed)
		{
			// For each model connection node, a breadth-first search runs through the model graph.
			// Each node reached that is a connection, or any node at all on a roundabout, gets a
			// block spline arc from the start node. For example, with connections A and B joined
			// through an inner node M, the search from A skips M, reaches B along A-M-B, and
			// builds one arc A→B whose tangents come from arcs A-M and M-B.
			var nodes = new Dictionary<RoadNode, RoadNode>();
			var nearestNodes = ExtractNearestNodes(roadGraph); // Assumes that there are more connections on the block than on the model.
			var connections = new List<RoadNode>();

			for (int i = 0; i < roadGraph.Nodes.Count; ++i)
			{
				RoadNode startRoadNode = roadGraph.Nodes[i];
				if (startRoadNode.IsConnection)
				{
					RoadNode startBlockSplineNode = GetNode(startRoadNode, nodes, nearestNodes, connections);
					var bfs = new UndirectedBreadthFirstSearch<RoadNode, RoadArc>();
					// Declared inside the loop, so each start node gets its own flag. On a
					// roundabout, the flag stops the handler after the first node reached.
					bool finish = false;
					IUndirectedSearch<RoadNode, RoadArc> search = bfs;
					search.VisitNode += (endRoadNode, parameters) =>
					{
						if (!finish && startRoadNode != endRoadNode)
						{
							if (endRoadNode.IsConnection || _block.IsRoundAbout)
							{
								Path<RoadNode, RoadArc> path = new Path<RoadNode, RoadArc>();
								((IUndirectedSearch<RoadNode, RoadArc>)bfs).CompletePath(ref path, endRoadNode);

								RoadNode blockSplineNode = GetNode(endRoadNode, nodes, nearestNodes, connections);
								// No arc is built when GetFirstArc already finds one from the
								// start node to this node.
								if (startBlockSplineNode.GetFirstArc(blockSplineNode) == null)
								{
									RoadArc firstModelArc = path.Arcs[0];
									RoadArc lastModelArc = path.Arcs[path.Arcs.Count - 1];

									// The end tangents of the path are taken from whichever side
									// of the first and last model arc touches the start node and
									// the end node.
									Vector3 matchAITangentIn = firstModelArc.SourceNode == startRoadNode ? firstModelArc.TangentIn : firstModelArc.TangentOut;
									Vector3 matchAITangentOut = lastModelArc.SourceNode == endRoadNode ? lastModelArc.TangentIn : lastModelArc.TangentOut;
									if (!_block.Deformable)
									{
										startBlockSplineNode.RollAngle = 0.0f;
										blockSplineNode.RollAngle = 0.0f;
										// On rigid blocks, roll is cleared. If a neighbour's arc
										// starts at the shared end node, its TangentIn is turned
										// to point opposite the new arc's outgoing tangent,
										// keeping its original length.
										RoadArc otherArc = blockSplineNode.GetFirstArcInOtherParent(_block);
										if (otherArc != null && otherArc.SourceNode == blockSplineNode)
										{
											float tangentMagnitude = otherArc.TangentIn.magnitude;
											otherArc.SetTangentIn((-matchAITangentOut).normalized * tangentMagnitude, update: false);
										}
									}

									RoadArc arc;
									// A reversed model swaps the arc's direction and its two
									// tangents, so that the spline still runs the way the track
									// does.
									if (modelReversed)
									{
										arc = new RoadArc(blockSplineNode, startBlockSplineNode, _block);
									}
									else
									{
										arc = new RoadArc(startBlockSplineNode, blockSplineNode, _block);
									}
									_track.BlockSplineGraph.AddArc(arc);

									if (modelReversed)
									{
										arc.SetTangentIn(matchAITangentOut);
										arc.SetTangentOut(matchAITangentIn);
									}
									else
									{
										arc.SetTangentIn(matchAITangentIn);
										arc.SetTangentOut(matchAITangentOut);
									}
									UpdateWidths(arc, startRoadNode, endRoadNode, modelReversed);
								}
                                if (_block.IsRoundAbout)
                                {
                                    finish = true;
                                    if (modelReversed)
                                    {
                                        connections.Reverse();
                                    }
                                }
							}
						}
					};
					bfs.Visit(startRoadNode);
				}
			}
			// Remove extra connections.
			RemoveArcs();
			_block.Connections = connections;
		}

		/// <summary>
		/// Copies road widths onto the ends of a new block spline arc. Deformable blocks without a
		/// model measure widths from mesh bounds. Otherwise, the widths come from the model's first
		/// node, or from the path's end nodes when there is no model.
		/// </summary>
		private void UpdateWidths(RoadArc blockSplineArc, RoadNode startRoadNode, RoadNode endRoadNode, bool modelReversed)
		{
			RoadGraph.RoadGraph modelRoadGraph = _block.GetRoadGraphModel();
			if (_block.Deformable && modelRoadGraph == null)
			{
				// We need to update the nodes of the track base block here because of the deformability, we don't want to use the recursive function below.
				BlockBounds bounds = new BlockBounds();
				// Bounds are computed for the road sub-model's name, or for an empty string when
				// there is none.
				string partEnd = _block.SubBlockModels.Road == null ? string.Empty : _block.SubBlockModels.Road.name;
				bounds.ComputeBound(_block, partEnd);

				Bounds leftBounds = _block.SubBlocks.GetBounds(DeformPart.RoadSide, DeformLocation.Left);
				Bounds rightBounds = _block.SubBlocks.GetBounds(DeformPart.RoadSide, DeformLocation.Right);

				// min.x is negated so that the left width is a positive distance. For example,
				// road0 spanning x from -3 to 4 gives LeftRoadWidth 3 and RightRoadWidth 4.
				blockSplineArc.SourceNode.RightRoadWidth = bounds.road0.max.x;
				blockSplineArc.SourceNode.LeftRoadWidth = -bounds.road0.min.x;
				blockSplineArc.SourceNode.LeftRoadSideWidth = leftBounds.size.x;
				blockSplineArc.SourceNode.RightRoadSideWidth = rightBounds.size.x;

				startRoadNode.RightRoadWidth = blockSplineArc.SourceNode.RightRoadWidth;
				startRoadNode.LeftRoadWidth = blockSplineArc.SourceNode.LeftRoadWidth;
				startRoadNode.LeftRoadSideWidth = blockSplineArc.SourceNode.LeftRoadSideWidth;
				startRoadNode.RightRoadSideWidth = blockSplineArc.SourceNode.RightRoadSideWidth;

				bool hasArcs = false;
				for (int i = 0; i < blockSplineArc.TargetNode.Arcs.Count; i++)
				{
					if(blockSplineArc.TargetNode.Arcs[i].GetParent() != _block)
					{
						hasArcs = true;
						break;
					}
				}

				// The target node's widths are set only if no other block has an arc on it, so a
				// neighbour's widths on a shared node are kept.
				if(!hasArcs)
				{
					blockSplineArc.TargetNode.LeftRoadWidth = -bounds.road1.min.x;
					blockSplineArc.TargetNode.RightRoadWidth = bounds.road1.max.x;
					blockSplineArc.TargetNode.LeftRoadSideWidth = blockSplineArc.SourceNode.LeftRoadSideWidth;
					blockSplineArc.TargetNode.RightRoadSideWidth = blockSplineArc.SourceNode.RightRoadSideWidth;

					endRoadNode.RightRoadWidth = bounds.road1.max.x;
					endRoadNode.LeftRoadWidth = -bounds.road1.min.x;
					endRoadNode.LeftRoadSideWidth = leftBounds.size.x;
					endRoadNode.RightRoadSideWidth = rightBounds.size.x;
				}
			}
			else
			{
				if (modelRoadGraph != null && modelRoadGraph.Nodes.Count != 0)
				{
					// With a model graph, every arc takes the widths of the model's first node at
					// both ends.
					startRoadNode = endRoadNode = modelRoadGraph.Nodes[0];
				}
				// A reversed model mirrors the graph, so its left and right widths are swapped.
				if (modelReversed)
				{
					blockSplineArc.SourceNode.RightRoadWidth = startRoadNode.LeftRoadWidth;
					blockSplineArc.SourceNode.LeftRoadWidth = startRoadNode.RightRoadWidth;
					blockSplineArc.SourceNode.LeftRoadSideWidth = startRoadNode.RightRoadSideWidth;
					blockSplineArc.SourceNode.RightRoadSideWidth = startRoadNode.LeftRoadSideWidth;

					blockSplineArc.TargetNode.RightRoadWidth = endRoadNode.LeftRoadWidth;
					blockSplineArc.TargetNode.LeftRoadWidth = endRoadNode.RightRoadWidth;
					blockSplineArc.TargetNode.LeftRoadSideWidth = endRoadNode.RightRoadSideWidth;
					blockSplineArc.TargetNode.RightRoadSideWidth = endRoadNode.LeftRoadSideWidth;
				}
				else
				{
					blockSplineArc.SourceNode.RightRoadWidth = startRoadNode.RightRoadWidth;
					blockSplineArc.SourceNode.LeftRoadWidth = startRoadNode.LeftRoadWidth;
					blockSplineArc.SourceNode.LeftRoadSideWidth = startRoadNode.LeftRoadSideWidth;
					blockSplineArc.SourceNode.RightRoadSideWidth = startRoadNode.RightRoadSideWidth;

					blockSplineArc.TargetNode.RightRoadWidth = endRoadNode.RightRoadWidth;
					blockSplineArc.TargetNode.LeftRoadWidth = endRoadNode.LeftRoadWidth;
					blockSplineArc.TargetNode.LeftRoadSideWidth = endRoadNode.LeftRoadSideWidth;
					blockSplineArc.TargetNode.RightRoadSideWidth = endRoadNode.RightRoadSideWidth;
				}
			}
		}

		/// <summary>
		/// Bends a model graph along the spline arc's Bezier curve, using each model point's z as
		/// its distance along the block. Node z is divided by the largest model z; for example,
		/// with maxZ 10, a node at z 5 is mapped to curve parameter 0.5. Block arcs are paired with
		/// model arcs by index.
		/// </summary>
		public static void DeformRoadGraph(RoadArc blockSplineArc, RoadGraph.RoadGraph roadGraphModel)
		{
			ArcList<RoadArc> blockArcs = blockSplineArc.GetParent().RoadArcs;
			CubicBezier bezier = blockSplineArc.GetBezier();
			float maxZ = 0.0f;
			for (int i = 0; i < roadGraphModel.Nodes.Count; i++)
			{
				maxZ = Mathf.Max(maxZ, roadGraphModel.Nodes[i].Position.z);
			}
			for (int i = 0; i < blockArcs.Count; i++)
			{
				RoadArc arc = blockArcs[i];
				RoadArc modelArc = roadGraphModel.Arcs[i];
				Vector3 pA = modelArc.SourceNode.Position;
				Vector3 pB = modelArc.TargetNode.Position;
				Vector3 p0 = bezier.DeformPointZAxis(pA, maxZ);
				arc.SourceNode.SetPosition(p0);
				Vector3 p1 = bezier.DeformPointZAxis(pB, maxZ);
				arc.TargetNode.SetPosition(p1);
				// Each tangent end is deformed as a point, and its distance from the deformed node
				// gives the new tangent length. The tangent's direction comes from the curve's
				// frame at that node.
				Vector3 tIn = modelArc.TangentIn + pA;
				Vector3 tOut = modelArc.TangentOut + pB;
				float tangentMagnitudeIn = (bezier.DeformPointZAxis(tIn, maxZ) - p0).magnitude;
				float tangentMagnitudeOut = (bezier.DeformPointZAxis(tOut, maxZ) - p1).magnitude;
				// Clamp01 keeps the curve parameter within 0 to 1 for points outside the z range 0
				// to maxZ.
				Matrix4x4 matrix0 = bezier.GetTransform(Mathf.Clamp01(pA.z / maxZ));
				Vector3 dirIn = matrix0.MultiplyVector(modelArc.TangentIn);
				Matrix4x4 matrix1 = bezier.GetTransform(Mathf.Clamp01(pB.z / maxZ));
				Vector3 dirOut = matrix1.MultiplyVector(modelArc.TangentOut);
				arc.SetTangentIn(dirIn.normalized * tangentMagnitudeIn);
				arc.SetTangentOut(dirOut.normalized * tangentMagnitudeOut);
			}
		}

		/// <summary>
		/// Moves and adjusts the Road arcs into the block's parents space.
		/// </summary>
		public static void UpdateArcTransform(RoadArc blockSplineArc)
		{
			// Static because it works on any block, taken from the arc's parent. WeldRoadNodes
			// calls it for neighbours.
			Block parentBlock = blockSplineArc.GetParent();
			ArcList<RoadArc> blockArcs = parentBlock.RoadArcs;
			RoadGraph.RoadGraph modelRoadGraph = parentBlock.GetRoadGraphModel();

			if (modelRoadGraph != null)
			{
				if (parentBlock.Deformable)
				{
					DeformRoadGraph(blockSplineArc, modelRoadGraph);
				}
				else
				{
					bool modelReversed = IsModelReversed(parentBlock);

					// The error is only logged; the loop below then runs zero times, because
					// arcCount is 0.
					if (modelRoadGraph.Arcs.Count == 0)
					{
						Debug.LogError("[Track] Missing road graph nodes on model: " + parentBlock.Model, parentBlock.Model);
					}
					// The block arcs and model arcs are paired by index, up to the shorter of the
					// two lists.
					int arcCount = Mathf.Min(modelRoadGraph.Arcs.Count, blockArcs.Count);
					var localToWorld = GetModelLocalToWorld(parentBlock);
					for (int i = 0; i < arcCount; ++i)
					{
						RoadArc arc = blockArcs[i];
						RoadArc modelArc = modelRoadGraph.Arcs[i];

						// For a reversed model, each arc's source and target positions and its in
						// and out tangents are taken from opposite ends of the model arc.
						if (modelReversed)
						{
							arc.SetTangentIn(localToWorld.MultiplyVector(modelArc.TangentOut));
							arc.SetTangentOut(localToWorld.MultiplyVector(modelArc.TangentIn));
							arc.SourceNode.SetPosition(localToWorld.MultiplyPoint(modelArc.TargetNode.Position));
							arc.TargetNode.SetPosition(localToWorld.MultiplyPoint(modelArc.SourceNode.Position));
						}
						else
						{
							arc.SetTangentIn(localToWorld.MultiplyVector(modelArc.TangentIn));
							arc.SetTangentOut(localToWorld.MultiplyVector(modelArc.TangentOut));
							arc.SourceNode.SetPosition(localToWorld.MultiplyPoint(modelArc.SourceNode.Position));
							arc.TargetNode.SetPosition(localToWorld.MultiplyPoint(modelArc.TargetNode.Position));
						}
					}
				}
			}
			else if (blockArcs.Count != 0)
			{
				// Without a model, the block's single road arc mirrors the spline arc. It takes
				// the spline arc's positions and tangents and the end nodes' widths, ratios and
				// roll.
				RoadNode startBlockSplineNode = blockSplineArc.SourceNode;
				RoadNode endBlockSplineNode = blockSplineArc.TargetNode;
				RoadArc roadArc = blockArcs[0];

				roadArc.SourceNode.SetPosition(startBlockSplineNode.Position);
				roadArc.TargetNode.SetPosition(endBlockSplineNode.Position);
				roadArc.SetTangentIn(blockSplineArc.TangentIn);
				roadArc.SetTangentOut(blockSplineArc.TangentOut);
				roadArc.SourceNode.LeftRoadWidth = startBlockSplineNode.LeftRoadWidth;
				roadArc.SourceNode.RightRoadWidth = startBlockSplineNode.RightRoadWidth;
				roadArc.SourceNode.LeftRoadSideWidth = startBlockSplineNode.LeftRoadSideWidth;
				roadArc.SourceNode.RightRoadSideWidth = startBlockSplineNode.RightRoadSideWidth;
                roadArc.SourceNode.RoadWidthRatio = startBlockSplineNode.RoadWidthRatio;
                roadArc.SourceNode.LeftRoadSideWidthRatio = startBlockSplineNode.LeftRoadSideWidthRatio;
                roadArc.SourceNode.RightRoadSideWidthRatio = startBlockSplineNode.RightRoadSideWidthRatio;
			    roadArc.SourceNode.RollAngle = startBlockSplineNode.RollAngle;
				roadArc.TargetNode.LeftRoadWidth = endBlockSplineNode.LeftRoadWidth;
				roadArc.TargetNode.RightRoadWidth = endBlockSplineNode.RightRoadWidth;
				roadArc.TargetNode.LeftRoadSideWidth = endBlockSplineNode.LeftRoadSideWidth;
				roadArc.TargetNode.RightRoadSideWidth = endBlockSplineNode.RightRoadSideWidth;
                roadArc.TargetNode.RoadWidthRatio = endBlockSplineNode.RoadWidthRatio;
                roadArc.TargetNode.LeftRoadSideWidthRatio = endBlockSplineNode.LeftRoadSideWidthRatio;
                roadArc.TargetNode.RightRoadSideWidthRatio = endBlockSplineNode.RightRoadSideWidthRatio;
                roadArc.TargetNode.RollAngle = endBlockSplineNode.RollAngle;
			}
		}
	}
}
