/*
 * Stores an ordered list of 3D points plus the running distance along them, so a fraction of the
 * total length can be mapped to a segment index and a time on that segment, which
 * GetPosition(segment, time) turns back into a point. The distances are cached, so
 * UpdateVerticesData must run after the points change, before Length or GetPositionOnPolyLine are
 * used. The position and tangent helpers wrap their indices, treating the last point as joined to
 * the first, but the cached length leaves out that closing span.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.RoadGraph
{
    public class BasicPolyLine
    {
        Vector3[] _vertices;
        /// <summary>
        /// Entry i is the distance travelled from vertex 0 to vertex i, so entry 0 is 0 and the
        /// last entry is Length.
        /// </summary>
        float[] _vertexPositions;

        public int VerticeCount { get { return _vertices.Length; } }
        public float Length { get { return _vertexPositions[_vertexPositions.Length - 1]; } }
        public Vector3[] Vertices { get { return _vertices; } }

        public BasicPolyLine()
        {
            _vertices = new Vector3[2] { Vector3.zero, Vector3.zero };
            UpdateVerticesData();
        }

        /// <summary>
        /// A null array gives two zero points and a single point is padded with a zero second
        /// point; neither case builds the distance cache, which GetPositionOnPolyLine then builds
        /// on first use. Longer arrays are kept by reference, not copied.
        /// </summary>
        public BasicPolyLine(Vector3[] vertices)
        {
            if(vertices == null)
            {
                _vertices = new Vector3[2] { Vector3.zero, Vector3.zero };
            }
            else if(vertices.Length == 1)
            {
                _vertices = new Vector3[2] { vertices[0], Vector3.zero };
            }
            else 
            { 
                _vertices = vertices;
                UpdateVerticesData();
            }
        }

        public Vector3 GetPosition(int vertexIdx)
        {
            if (vertexIdx < 0 || vertexIdx >= _vertices.Length)
            {
                return Vector3.zero;
            }
            return _vertices[vertexIdx];
        }
        /// <summary>
        /// Linear interpolation with no clamping of timeOnSegment; the end index wraps, so with 3
        /// vertices segment 2 runs from vertex 2 back to vertex 0.
        /// </summary>
        public Vector3 GetPosition(int segmentIndex, float timeOnSegment)
        {
            var src = _vertices[segmentIndex];
            var trg = _vertices[(segmentIndex + 1) % VerticeCount];

            return src + timeOnSegment * (trg - src);
        }

        /// <summary>
        /// The two edges sum to nextPos - prevPos, so this is the chord direction across the
        /// vertex; at vertex 0 the previous point is the last vertex via ^1.
        /// </summary>
        public Vector3 GetSmoothedTangent(int vertexIndex)
        {
            var prevPos = _vertices[(vertexIndex == 0 ? ^1 : vertexIndex - 1)];
            var pos = _vertices[vertexIndex];
            var nextPos = _vertices[(vertexIndex + 1) % VerticeCount];
            return ((pos - prevPos) + (nextPos - pos)).normalized;
        }

        /// <summary>
        /// Blends the smoothed tangent at this vertex (t = 0) into the one at the next vertex (t =
        /// 1).
        /// </summary>
        public Vector3 GetSmoothedTangent(int vertexIndex, float t)
        {
            var prevPos = _vertices[(vertexIndex == 0 ? ^1 : vertexIndex - 1)];
            var pos = _vertices[vertexIndex];
            var nextPos = _vertices[(vertexIndex + 1) % VerticeCount];
            var nextNextPos = _vertices[(vertexIndex + 2) % VerticeCount];
            var tan1 = ((pos - prevPos)+ (nextPos - pos)).normalized;
            var tan2 = ((nextPos - pos)+ (nextNextPos - nextPos)).normalized;
            return Vector3.Slerp(tan1, tan2, t).normalized;
        }

        public Vector3 GetTangent(int vertexIdx)
        {
            if (vertexIdx < 0 || vertexIdx >= _vertices.Length)
            {
                return Vector3.zero;
            }
            return (_vertices[(vertexIdx + 1) % VerticeCount] - _vertices[vertexIdx]).normalized;
        }

        /// <summary>
        /// preVertex starts as vertex 0, so the first step adds zero. Example: (0,0,0), (3,0,0),
        /// (3,4,0) give [0, 3, 7].
        /// </summary>
        public void UpdateVerticesData()
        {
            var number = _vertices.Length;
            _vertexPositions = new float[number];
            var position = 0f;
            var preVertex = _vertices[0];
            for (int i = 0; i < number; i++)
            {
                var preVertexTemp = preVertex;
                preVertex = _vertices[i];
                var distance = (preVertex - preVertexTemp).magnitude;
                position += distance;
                _vertexPositions[i] = position;
            }
        }

        /// <summary>
        /// Fractions below 0 clamp to segment 0, time 0, and still return true.
        /// </summary>
        public bool GetPositionOnPolyLine(float normalizedPosition, out int segmentIndex, out float timeOnSegment)
        {
            if(_vertexPositions == null)
            {
                UpdateVerticesData();
            }
            if (Mathf.Approximately(normalizedPosition, 0f))
            {
                timeOnSegment = 0f;
                segmentIndex = 0;
                return true;
            }
            if (Mathf.Approximately(normalizedPosition, 1f))
            {
                timeOnSegment = 1f;
                segmentIndex = _vertices.Length - 2;
                return true;
            }

            // Example with cached [0, 3, 7] and 0.5: target 3.5, the first entry above it is index
            // 2, giving segment 1 and time (3.5 - 3) / (7 - 3) = 0.125. Since distance0 <= target
            // < distance1, that divisor is never zero.
            var number = _vertices.Length;
            var targetDistance = normalizedPosition * Length;
            for(segmentIndex = 0; segmentIndex < number; segmentIndex++)
            {
                if (_vertexPositions[segmentIndex] > targetDistance)
                {
                    //out of range margin is zero
                    if (segmentIndex == 0)
                    {
                        timeOnSegment = 0f;
                        segmentIndex = 0;
                        return true;
                    }
                    segmentIndex--;
                    var distance0 = _vertexPositions[segmentIndex];
                    var distance1 = _vertexPositions[segmentIndex + 1];
                    timeOnSegment = (targetDistance - distance0)/(distance1 - distance0);
                    return true;
                }
            }

            // The target lies at or beyond the last point, so it is placed on the last
            // segment. A time above 1 and a false result mean the fraction exceeded 1.
            var distance21 = _vertexPositions[_vertexPositions.Length - 2];
            var distance22 = _vertexPositions[_vertexPositions.Length - 1];
            var distanceOnLastSegment = targetDistance - distance21;
            timeOnSegment= distanceOnLastSegment / (distance22 - _vertexPositions[_vertexPositions.Length - 2]);
            segmentIndex = _vertexPositions.Length - 2;
            return false;
        }
    }
}
