using Drasario.Serialization;
using UnityEngine;

#if UNITY_EDITOR
using UnityEngine.SceneManagement;
#endif

namespace Drasario.RoadGraph
{
    public class RoadGraphHandler<TNode, TArc> : SplineGraphHandler<TNode, TArc>
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc>
    {
        [DtdSerializeField]
        private bool _showRoadCurves;
        [DtdSerializeField]
        private bool _showRoadSideCurves;
        [DtdSerializeField]
        private bool _showTwists;
        [DtdSerializeField]
        private bool _showWidths;

        public bool ShowRoadCurves
        {
            get { return _showRoadCurves; }
            set { _showRoadCurves = value; }
        }

        public bool ShowRoadSideCurves
        {
            get { return _showRoadSideCurves; }
            set { _showRoadSideCurves = value; }
        }

        public bool ShowTwists
        {
            get { return _showTwists; }
            set { _showTwists = value; }
        }

        public bool ShowWidths
        {
            get { return _showWidths; }
            set { _showWidths = value; }
        }

        public RoadGraphHandler(RoadGraph<TNode, TArc> roadGraph)
            : base(roadGraph)
        {}
    }
}
