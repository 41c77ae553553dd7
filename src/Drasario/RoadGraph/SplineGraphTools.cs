/*
 * Static helpers that order or group a subset of graph nodes by exploring the graph without regard
 * to arc direction. Each helper runs an undirected breadth-first search from every input node not
 * yet visited, reacts through the search's node and arc callbacks, and stops the search once all
 * input nodes have been seen. The sorting helpers place each node before or after the search root
 * depending on which side it was reached from. CompletePath adds the connecting nodes, and
 * GetDisjoints splits a sorted list into runs of adjacent nodes.
 */
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
  public class SplineGraphTools<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
  {
    /// <summary>
    /// Sort the nodes based on their position in the node graph
    /// </summary>
    /// <param name="nodes"></param>
    /// <returns></returns>
    public static List<TNode> SortNodes(List<TNode> nodes, bool forward = true)
    {
      var nodeSet = new HashSet<TNode>(nodes);

      var sortedNodes = new List<TNode>();
      var dfs = new UndirectedBreadthFirstSearch<TNode, TArc>();
      var forwardArcs = new HashSet<TArc>();

      dfs.VisitArc += (arc, reversed, parameters) =>
      {
        // Depth-zero arcs leave the root; those whose tangent at the root points in the requested
        // direction seed the forward set.
        if (parameters.Depth == 0)
        {
          // init forward arcs
          if (forward)
          {
            if (arc.IsTangentForwarded(!reversed))
              forwardArcs.Add(arc);
          }
          else
          {
            if (arc.IsTangentBackwarded(!reversed))
              forwardArcs.Add(arc);
          }
        }
        else
        {
          // This is the node the arc was entered from. The arc counts as forward when that node
          // was itself reached through a forward arc, so the mark spreads outward from the root.
          var starting = reversed ? arc.TargetNode : arc.SourceNode;
          var parent = dfs.GetParentArc(starting);
          if (forwardArcs.Contains(parent))
            forwardArcs.Add(arc);
        }
      };

      dfs.VisitNode += (node, parameters) =>
      {
        if (nodeSet.Contains(node))
        {
          var parentArc = dfs.GetParentArc(node);

          if (parentArc != null)
          {
            // Nodes reached from the forward side are appended and others are prepended. For
            // example, root B with A behind and C ahead yields [B], then [A, B], then [A, B, C].
            if (forwardArcs.Contains(parentArc))
              sortedNodes.Add(node);
            else
              sortedNodes.Insert(0, node);
          }
          else
          {
            sortedNodes.Add(node);
          }
        }

        // With duplicate entries in nodes, the deduplicated count never reaches nodes.Count, so
        // the search runs until its component is exhausted.
        if (sortedNodes.Count == nodes.Count)
          parameters.Stop();
      };

      foreach (var node in nodes)
      {
        if (!dfs.IsVisitedNode(node))
          dfs.Visit(node);
      }

      return sortedNodes;
    }

    public static List<OrientedNode<TNode, TArc>> SortNodesOriented(List<TNode> nodes, bool forward = true)
    {
      var nodeSet = new HashSet<TNode>(nodes);

      var sortedNodes = new List<OrientedNode<TNode, TArc>>();
      var dfs = new UndirectedBreadthFirstSearch<TNode, TArc>();
      var forwardArcs = new HashSet<TArc>();

      dfs.VisitArc += (arc, reversed, parameters) =>
      {
        if (parameters.Depth == 0)
        {
          // init forward arcs
          if (forward)
          {
            if (arc.IsTangentForwarded(!reversed))
              forwardArcs.Add(arc);
          }
          else
          {
            if (arc.IsTangentBackwarded(!reversed))
              forwardArcs.Add(arc);
          }
        }
        else
        {
          var starting = reversed ? arc.TargetNode : arc.SourceNode;
          var parent = dfs.GetParentArc(starting);
          if (forwardArcs.Contains(parent))
            forwardArcs.Add(arc);
        }
      };

      dfs.VisitNode += (node, parameters) =>
      {
        if (nodeSet.Contains(node))
        {
          var parentArc = dfs.GetParentArc(node);

          if (parentArc != null)
          {
            // orientation compares the parent arc's tangent test at this node with the requested
            // direction. Prepended nodes store its negation, and a root node stores !forward.
            var orientation = parentArc.IsTangentForwarded(parentArc.SourceNode == node) == forward;

            if (forwardArcs.Contains(parentArc))
              sortedNodes.Add(new OrientedNode<TNode, TArc>(node, orientation));
            else
              sortedNodes.Insert(0, new OrientedNode<TNode, TArc>(node, !orientation));
          }
          else
          {
            sortedNodes.Add(new OrientedNode<TNode, TArc>(node, !forward));
          }
        }

        if (sortedNodes.Count == nodes.Count)
          parameters.Stop();
      };

      foreach (var node in nodes)
      {
        if (!dfs.IsVisitedNode(node))
          dfs.Visit(node);
      }

      return sortedNodes;
    }

    /// <summary>
    /// Complete a set of nodes to from a contiguous path
    /// </summary>
    /// <param name="nodes"></param>
    /// <returns></returns>
    public static List<TNode> CompletePath(List<TNode> nodes)
    {
      var nodeSet = new HashSet<TNode>(nodes);
      var path = new List<TNode>();
      var dfs = new UndirectedBreadthFirstSearch<TNode, TArc>();

      dfs.VisitNode += (node, parameters) =>
      {
        // Each input node adds itself and its chain of search parents up to the root, skipping
        // nodes already listed. The result therefore holds the tree paths joining the input nodes
        // to the root, and the root, which is an input node visited first, comes first.
        if (nodes.Contains(node))
        {
          var cursor = node;

          while (cursor != null)
          {
            if (!path.Contains(cursor))
              path.Add(cursor);

            cursor = dfs.GetParentNode(cursor);
          }
        }

        // Remove has no effect for non-input nodes; the set counts how many input nodes remain
        // unseen.
        nodeSet.Remove(node);

        if (nodeSet.Count == 0)
          parameters.Stop();
      };

      foreach (var node in nodes)
      {
        if (!dfs.IsVisitedNode(node))
          dfs.Visit(node);
      }

      return path;
    }

    public static List<Pair<OrientedNode<TNode, TArc>>> GetDisjoints(List<TNode> nodes, bool splitReverse = false)
    {
      var output = new List<Pair<OrientedNode<TNode, TArc>>>();

      if (nodes.Count == 0)
        return output;

      // A single node forms one run whose two ends are that node.
      if (nodes.Count == 1)
      {
        var pair = new Pair<OrientedNode<TNode, TArc>>
        {
          Item1 = nodes[0],
          Item2 = nodes[0]
        };

        output.Add(pair);

        return output;
      }

      var sortedNodes = SortNodesOriented(nodes);

      var begin = sortedNodes[0];

      for (var i = 1; i < sortedNodes.Count; i++)
      {
        var target = sortedNodes[i];
        var former = sortedNodes[i - 1];

        // Consecutive sorted nodes joined by no arc end the current run. With splitReverse set, an
        // arc whose tangent test gives the same result at both ends also splits the run.
        var arc = target.Node.GetFirstArc(former);
        bool createDisjoint = false;

        if (arc == null)
          createDisjoint = true;
        else if (splitReverse)
        {
          bool targetOrientation = arc.IsTangentForwarded(arc.SourceNode == target);
          bool formerOrientation = arc.IsTangentForwarded(arc.SourceNode == former);
          if (targetOrientation == formerOrientation)
            createDisjoint = true;
        }

        if (createDisjoint)
        {
          var pair = new Pair<OrientedNode<TNode, TArc>>
          {
            Item1 = begin,
            Item2 = former
          };

          output.Add(pair);

          begin = target;
        }

        // The last iteration always closes the open run; for example, sorted [A, B, D] with only
        // A–B joined gives (A, B) and then (D, D).
        if (i == sortedNodes.Count - 1)
        {
          var pair = new Pair<OrientedNode<TNode, TArc>>
          {
            Item1 = begin,
            Item2 = target
          };

          output.Add(pair);
        }
      }

      return output;
    }
  }
}
