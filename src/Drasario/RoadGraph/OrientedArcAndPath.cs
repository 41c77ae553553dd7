/*
 * Lets an arc be walked in either direction without changing the arc, by pairing it with a
 * reversed flag that swaps its endpoints. OrientedPath is an ordered list of such oriented arcs,
 * with conversion to and from Path, lookup by arc Index, and in-place reversal.
 */
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Value type: copies are independent, so calling Reverse on a copy leaves the original
    /// unchanged.
    /// </summary>
    public struct OrientedArc<TNode, TArc> : System.IEquatable<OrientedArc<TNode, TArc>> where TNode : Node<TNode, TArc> where TArc : Arc<TNode, TArc>
    {
        private TArc _arc;
        private bool _isReversed;

        public OrientedArc(TArc arc, bool isReversed)
        {
            _arc = arc;
            _isReversed = isReversed;
        }

        public TArc Arc { get { return _arc; } }

        /// <summary>
        /// When reversed, the oriented source is the arc's stored target, and TargetNode mirrors
        /// this.
        /// </summary>
        public TNode SourceNode { get { return _isReversed ? _arc.TargetNode : _arc.SourceNode; } }

        public TNode TargetNode { get { return _isReversed ? _arc.SourceNode : _arc.TargetNode; } }

        public bool IsReversed { get { return _isReversed; } }

        public bool Equals(OrientedArc<TNode, TArc> otherArc)
        {
            return (_arc == otherArc.Arc && _isReversed == otherArc.IsReversed);
        }

        /// <summary>
        /// The cast is unconditional, so `other` must be a boxed OrientedArc; null or another type
        /// throws instead of returning false.
        /// </summary>
        public override bool Equals(object other)
        {
            OrientedArc<TNode, TArc> otherArc = (OrientedArc<TNode, TArc>)other;
            return (_arc == otherArc.Arc && _isReversed == otherArc.IsReversed);
        }

        /// <summary>
        /// Combines the arc's hash with the flag, so the same arc in both directions hashes
        /// differently.
        /// </summary>
        public override int GetHashCode()
        {
            return _arc.GetHashCode() ^ _isReversed.GetHashCode();
        }

        public void Reverse()
        {
            _isReversed = !_isReversed;
        }
    }
    
    public class OrientedPath<TNode, TArc> where TNode : Node<TNode, TArc> where TArc : Arc<TNode, TArc>
    {
        private List<OrientedArc<TNode, TArc>> _orientedArcs;

        public OrientedPath()
        {
            _orientedArcs = new List<OrientedArc<TNode, TArc>>();
        }

        /// <summary>
        /// Copies each arc of the Path with the direction Path reports for that position.
        /// </summary>
        public OrientedPath(Path<TNode, TArc> path)
        {
            _orientedArcs = new List<OrientedArc<TNode, TArc>>();
            for (int i = 0; i < path.Arcs.Count; i++)
            {
                _orientedArcs.Add(new OrientedArc<TNode, TArc>(path.Arcs[i], path.IsReversed(i)));
            }
        }

        public int ArcCount { get { return _orientedArcs.Count; } }

        /// <summary>
        /// Null for an empty path. The start is the oriented source of the first arc, which may be
        /// the arc's stored target.
        /// </summary>
        public TNode StartNode { get { return (ArcCount > 0) ? _orientedArcs[0].SourceNode : null; } }

        public TNode EndNode { get { return (ArcCount > 0) ? _orientedArcs[ArcCount - 1].TargetNode : null; } }

        public OrientedArc<TNode, TArc> FirstOrientedArc { get { return GetOrientedArc(0); } }

        /// <summary>
        /// On an empty path the index is -1 and the List indexer throws.
        /// </summary>
        public OrientedArc<TNode, TArc> LastOrientedArc { get { return GetOrientedArc(ArcCount - 1); } }

        public Path<TNode, TArc> ToPath()
        {
            Path<TNode, TArc> path = new Path<TNode, TArc>();
            foreach (var orientedArc in _orientedArcs)
            {
                path.AddArcAtEnd(orientedArc.Arc, orientedArc.IsReversed);
            }
            return path;
        }

        public OrientedArc<TNode, TArc> GetOrientedArc(int index)
        {
            return _orientedArcs[index];
        }

        public TArc GetArc(int index)
        {
            return _orientedArcs[index].Arc;
        }

        public bool IsArcReversed(int index)
        {
            return _orientedArcs[index].IsReversed;
        }

        public void AddArcAtBegin(OrientedArc<TNode, TArc> orientedArc)
        {
            _orientedArcs.Insert(0, orientedArc);
        }

        public void AddArcAtBegin(TArc arc, bool isReversed)
        {
            AddArcAtBegin(new OrientedArc<TNode, TArc>(arc, isReversed));
        }

        public void AddArcAtEnd(OrientedArc<TNode, TArc> orientedArc)
        {
            _orientedArcs.Add(orientedArc);
        }
        public void AddArcAtEnd(TArc arc, bool isReversed)
        {
            AddArcAtEnd(new OrientedArc<TNode, TArc>(arc, isReversed));
        }

        /// <summary>
        /// Takes a graph-level arc Index, not a path position, and returns the arc's position in
        /// this path or -1. Example: a path of arcs with Index 7 and 3 gives FindArcIndex(3) = 1.
        /// </summary>
        public int FindArcIndex(int arcIndex)
        {
            return _orientedArcs.FindIndex(orientedArc => orientedArc.Arc.Index == arcIndex);
        }

        public void Clear()
        {
            _orientedArcs.Clear();
        }

        /// <summary>
        /// Flips each arc's direction and reverses the order, so the path runs from end to start.
        /// Example: [a forward, b reversed] becomes [b forward, a reversed].
        /// </summary>
        public void Reverse()
        {
            for (int i = 0; i < ArcCount; i++)
            {
                // Read, reverse, write back, because the list indexer returns a copy of the
                // struct.
                OrientedArc<TNode, TArc> orientedArc = _orientedArcs[i];
                orientedArc.Reverse();
                _orientedArcs[i] = orientedArc;
            }
            _orientedArcs.Reverse();
        }
    }
}
