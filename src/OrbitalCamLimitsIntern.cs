/*
 * Uses the same curve loop to set how close the camera may come to its target.
 * GetLimitedMinDistance finds the polygon edge that the segment from target to end point crosses,
 * measures to the matching curve, blends the result toward a height-based value as pitch rises and
 * floors it at the minimum distance. DrawLimits draws the curves, plus an offset copy for
 * debugging.
 */
using Drasario.Common;
using Drasario.Core.Maths;
using System;
using UnityEngine;

[ExecuteInEditMode]
public class OrbitalCamLimitsIntern : OrbitalCamLimits
{
    [SerializeField, HideInInspector]
    protected bool _showDebugIntern = true;

    [SerializeField, HideInInspector]
    protected float _debugInternDist = 0.6f;

    [SerializeField, HideInInspector]
    protected float _nearMinHeight = 2;

    private Color _lineColor = Color.green;

    public OrbitalCamLimitsIntern()
    {
        _limitMode = LimitMode.Intern;
    }

    public bool ShowDebugIntern { get => _showDebugIntern; set => _showDebugIntern = value; }
    public float DebugInternDist { get => _debugInternDist; set => _debugInternDist = value; }
    /// <summary>
    /// Both setters store the absolute value, so negative input becomes positive.
    /// </summary>
    public float MinDist { get => _minDist; set => _minDist = Mathf.Abs(value); }
    public float NearMinHeight { get => _nearMinHeight; set => _nearMinHeight = Mathf.Abs(value); }


    private void Awake()
    {
        // As in the external limit, missing curves are rebuilt at load, here with internal
        // tangents, and an error is logged.
        if (_bezierList.Count <= 0)
        {

            ComputeBezierList(_bezierList);
            Debug.LogError("OrbitalCamLimitsIntern ComputeBezier called : must create bezier in editor");
        }
    }


    protected override void DrawLimits()
    {
        int size = _vertexList.Count;
        if (size < 3)
        {
            return;
        }

        size = _bezierList.Count;

        Transform rtrans = GetRelativeTransform();
        for (int i = 0; i < size; i++)
        {
            DrawBezier(_bezierList[i], _lineColor, rtrans);

            if (_showDebugIntern)
            {
                DrawBezierDebugIntern(_bezierList[i], _debugInternDist, rtrans);
            }
        }
    }

    void DrawBezierDebugIntern(SerializableBezier bezier, float dist, Transform rtrans)
    {
        float quality = 10f;

        Vector3 oldPos = bezier.GetPosition(0);
        Vector3 newPos;

        float oldTime = 0f;
        float newTime = 0f;
        
        newPos = bezier.GetPosition(1f);

        // Eleven samples, the first pass drawing a zero-length line; the offset length comes from
        // _debugInternDist.
        for (int j = 0; j <= quality; j++)
        {
            newTime = j / quality;
            newPos = bezier.GetPosition(newTime);

            Debug.DrawLine(rtrans.TransformPoint(GetDebugInternenPos(bezier, oldPos, oldTime)), rtrans.TransformPoint(GetDebugInternenPos(bezier, newPos, newTime)), Color.blue);

            oldPos = newPos;
            oldTime = newTime;
        }
    }

    //bof bof mais utilisé uniquement pour debug
    private Vector3 GetDebugInternenPos(SerializableBezier bezier, Vector3 pos, float time)
    {
        Vector3 up = new Vector3(0, 1, 0);

        Vector3 tan = bezier.GetTangent(time);

        // Crossing up with the tangent gives a horizontal vector perpendicular to the curve; the
        // tangent isn't normalized, so the offset also scales with its length.
        Vector3 cross = Vector3.Cross(up, tan);

        return pos + cross * _debugInternDist;
    }


    public void GetLimitedMinDistance(Vector3 targetPoint, Vector3 endPoint, float curPitch, out float minDistance)
    {
        Vector2 t2 = new Vector2(targetPoint.x, targetPoint.z);
        Vector2 e2 = new Vector2(endPoint.x, endPoint.z);

        int faceCount = _vertexList.Count;

        // Fewer than 2 vertices means no limit; no crossing leaves 0, which skips the _minDist
        // floor.
        if (faceCount < 2)
        {
            minDistance = float.MaxValue;
            return;
        }
        OrbitalCamLimitsVertex v0 = null;
        OrbitalCamLimitsVertex v1 = null;
        minDistance = 0;
        Vector2 p0;
        Vector2 p1;
        for (int i = 0; i < faceCount; i++)
        {

            if (i == faceCount - 1)
            {
                v0 = _vertexList[faceCount - 1];
                v1 = _vertexList[0];
            }
            else
            {
                v0 = _vertexList[i];
                v1 = _vertexList[i + 1];
            }

            p0 = Get2DVec(GetVertexPos(v0));
            p1 = Get2DVec(GetVertexPos(v1));
            var res = SegmentTool.GetSegments2DIntersection(t2, e2, p0, p1);
            if (res.result == SegmentTool.Seg2DIntersResult.Intersection)
            {
                // The last crossed edge wins; edge i and curve i share their end vertices.
                minDistance = OrbitalCamLimits.GetBezierDistance(_bezierList, targetPoint, new Vector3(res.point.x, 0, res.point.y), i, GetRelativeTransform());
                minDistance = ClampMinDistToMinHeight(minDistance, curPitch);
                if (minDistance < _minDist)
                {
                    minDistance = _minDist;
                }
            }
        }
    }

    /// <summary>
    /// Linear blend by pitch capped at 90: minDist 4, _nearMinHeight 2 and pitch 45 give 4 * 0.5 +
    /// 2 * 0.5 = 3, and pitch 0 or below returns minDist unchanged.
    /// </summary>
    protected float ClampMinDistToMinHeight(float minDist, float curPitch)
    {
        if (curPitch > 90)
        {
            curPitch = 90;
        }
        if (curPitch <= 0)
        {
            return minDist;
        }
        float interp = curPitch / 90;
        return minDist * (1 - interp) + _nearMinHeight * interp;
    }
}
