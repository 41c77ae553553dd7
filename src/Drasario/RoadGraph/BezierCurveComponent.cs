/*
 * Attaches one CubicBezier curve to a GameObject as a public field.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class BezierCurveComponent : MonoBehaviour
    {
        public CubicBezier curve;
    }
}
