/*
 * Stores a route as an ordered list of arcs plus a parallel list of flags that tell whether each
 * arc is travelled from its TargetNode to its SourceNode. Index i of one list always matches index
 * i of the other. Start and end nodes are read through these flags. Each single-arc addition
 * raises the expansion event with the arc and its new index.
 */
using System;
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
	public class Path<TNode, TArc> where TNode:Node<TNode, TArc> where TArc:Arc<TNode, TArc>
	{
		private List<TArc> _arcs;
		private List<bool> _reversedArcs;

		private Action<TArc, int> _pathExpandedEvent;

        public TNode StartNode
        {
            get
            {
                if (_arcs.Count == 0)
                {
                    return default(TNode);
                }
                bool reversed = _reversedArcs[0];
                return reversed ? _arcs[0].TargetNode : _arcs[0].SourceNode;
            }
        }

        public TNode EndNode
        {
            get
            {
                if (_arcs.Count == 0)
                {
                    return default(TNode);
                }
                int arcIndex = _arcs.Count - 1;
                TArc arc = _arcs[arcIndex];
                bool reversed = _reversedArcs[arcIndex];
                return reversed ? arc.SourceNode : arc.TargetNode;
            }
        }

		public List<TArc> Arcs
		{
			get { return _arcs; }
		}


        public Path()
        {
            _arcs = new List<TArc>();
            _reversedArcs = new List<bool>();
        }

		~Path()
		{
			_pathExpandedEvent = null;
		}

		public bool IsReversed(int arcIndex)
		{
			return _reversedArcs[arcIndex];
		}

		public TNode GetArcSourceNode(int index)
		{
			return _reversedArcs[index] ? _arcs[index].TargetNode : _arcs[index].SourceNode;
		}

		public TNode GetArcTargetNode(int index)
		{
			return !_reversedArcs[index] ? _arcs[index].TargetNode : _arcs[index].SourceNode;
		}

		/// <summary>
		/// Inserting at 0 shifts every existing arc up by one, so indices reported to listeners
		/// earlier no longer point at the same arcs.
		/// </summary>
		public void AddArcAtBegin(TArc arc, bool reversed)
		{
			_arcs.Insert(0, arc);
			_reversedArcs.Insert(0, reversed);
			if (_pathExpandedEvent != null)
				_pathExpandedEvent(arc, 0);
		}

        public void AddArcAtEnd(TArc arc, bool reversed)
        {
            _arcs.Add(arc);
            _reversedArcs.Add(reversed);
            if (_pathExpandedEvent != null)
                _pathExpandedEvent(arc, _arcs.Count - 1);
        }

		/// <summary>
		/// Joins another path onto this end. An empty argument succeeds with no change, a matching
		/// end node takes every arc, and an overlap is skipped arc by arc. Otherwise a one-arc
		/// bridge from EndNode is tried. Every false return leaves this path unchanged.
		/// </summary>
		public bool Append(Path<TNode, TArc> path)
		{
			if (path.Arcs.Count == 0)
				return true;

			int arcConcatenationId = -1;
			// EndNode is null for an empty path, so an empty path takes the whole argument.
			if (EndNode == null || EndNode == path.StartNode)
			{
				arcConcatenationId = 0;
			}
			else
			{
				// Example: this path A,B,C and argument C,D. C is found at 2, and the loop checks
				// C with a matching direction and sets the count to 1. The append loop then adds
				// only D.
				int id = Arcs.LastIndexOf(path.Arcs[0]);
				if (id != -1)
				{
					int i = 0;
					while(id + i < Arcs.Count && i < path.Arcs.Count)
					{
						// A differing arc or direction in the overlap rejects the join before
						// anything is added.
						if (Arcs[id + i] != path.Arcs[i] || IsReversed(id + i) != path.IsReversed(i))
						{
							return false;
						}
						else
						{
							++i;
							arcConcatenationId = i;
						}
					}
				}
				else if (EndNode != null)
				{
					// A bridge is kept only if it has exactly one arc and itself appends; the
					// whole argument then follows from index 0.
					Path<TNode, TArc> intermediatePath = EndNode.ComputePath(path.StartNode);
					if (intermediatePath != null && intermediatePath.Arcs.Count == 1 && Append(intermediatePath))
					{
						arcConcatenationId = 0;
					}
				}
			}

			if (arcConcatenationId != -1)
			{
				for(int i = arcConcatenationId; i < path.Arcs.Count; ++i)
				{
					AddArcAtEnd(path.Arcs[i], path.IsReversed(i));
				}
				return true;
			}

			return false;
		}

		public void Clear()
        {
            // Both lists are cleared together so they stay in step.
            _arcs.Clear();
            _reversedArcs.Clear();
        }

        /// <summary>
        /// Flipping each flag and reversing both lists gives the same route backwards. Example: A
        /// forward, B reversed becomes B forward, A reversed.
        /// </summary>
        public void Reverse()
        {
            for (int i = 0; i < _reversedArcs.Count; ++i)
            {
                _reversedArcs[i] = !_reversedArcs[i];
            }
            _arcs.Reverse();
            _reversedArcs.Reverse();
        }

		public event Action<TArc, int> PathExpandedEvent
		{
			add { _pathExpandedEvent += value; }
			remove { _pathExpandedEvent -= value; }
		}
	}
}
