/*
 * Keeps the camera inside the curve loop by capping its distance from a center, optionally within
 * a yaw range. GetMaxDistance casts a long flat ray, finds the polygon edge it crosses and
 * measures to the matching curve; GetLimitedPosition then pulls a wanted position back to that
 * radius. GetConstrainedPositionForFreeMove instead works in the relative transform's local XZ
 * plane and slides a point that leaves the loop onto the curve. ClampYaw snaps a position onto the
 * min or max yaw line when a move crosses it.
 */
using Drasario.Common;
using Drasario.Core.Maths;
using System;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class OrbitalCamLimitsExtern : OrbitalCamLimits
{
    [SerializeField, HideInInspector]
    protected bool _useYawLimits;

    [SerializeField, HideInInspector]
    protected float _yawLimitMin;

    [SerializeField, HideInInspector]
    protected float _yawLimitMax;

    private Color _lineColor = Color.red;

    public OrbitalCamLimitsExtern()
    {
        _limitMode = LimitMode.Extern;
    }

    public bool UseYawLimits { get => _useYawLimits; set => _useYawLimits = value; }
    public float YawLimitMin { get => _yawLimitMin; set => _yawLimitMin = value; }
    public float YawLimitMax { get => _yawLimitMax; set => _yawLimitMax = value; }


    private void Awake()
    {
        // With no curves serialized from the editor, they are built at load with external
        // tangents, since the constructor set Extern, and an error is logged.
        if (_bezierList.Count <= 0)
        {
            ComputeBezierList(_bezierList);
            Debug.LogError("OrbitalCamLimitsExtern ComputeBezier called : must create bezier in editor");
        }
    }

    protected override void DrawLimits()
    {

        int size = _vertexList.Count;
        if (size < 3)
        {
            return;
        }

        // Loops over the curve count, which can exceed the vertex count because the list is never
        // trimmed.
        size = _bezierList.Count;

        for (int i = 0; i < size; i++)
        {
            DrawBezier(_bezierList[i], _lineColor, GetRelativeTransform());
        }

        if (_useYawLimits)
        {
            DrawYawLimits();

        }
    }


    public void GetLimitedMaxDistance(Vector3 targetPoint, Vector3 endPoint, out float maxDistance)
    {
        Vector2 t2 = new Vector2(targetPoint.x, targetPoint.z);
        Vector2 e2 = new Vector2(endPoint.x, endPoint.z);

        int faceCount = _vertexList.Count;

        float height = 0;
        // Fewer than 2 vertices means no limit at all; with no crossing the result stays 0.
        if (faceCount < 2)
        {
            maxDistance = float.MaxValue;
            return;
        }
        OrbitalCamLimitsVertex v0 = null;
        OrbitalCamLimitsVertex v1 = null;
        maxDistance = 0;
        Vector2 p0, p1;
        for (int i = 0; i < faceCount; i++)
        {

            // Edge i joins vertex i to i+1, wrapping at the end, so it matches curve i; edges are
            // tested in world XZ, and when several are crossed the last one wins.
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
            Transform rtrans = GetRelativeTransform();
            var res = SegmentTool.GetSegments2DIntersection(t2, e2, p0, p1);
            if (res.result == SegmentTool.Seg2DIntersResult.Intersection)
            {
                // This height is dropped again inside GetBezierDistance, which zeroes y.
                height = rtrans.position.y;
                maxDistance = OrbitalCamLimits.GetBezierDistance(_bezierList, targetPoint, new Vector3(res.point.x, height, res.point.y), i, GetRelativeTransform());

            }

        }
    }

    public float GetMaxDistance(Vector3 wantedPosition)
    {

        // Starts from this object's position, not the relative transform, and reaches 1000 units;
        // a limit farther than that finds no crossing and gives 0.
        Vector3 rootPos = transform.position;
        rootPos.y = 0;

        Vector3 wantedPos = wantedPosition;
        wantedPos.y = 0;

        Vector3 dir = wantedPos - rootPos;

        dir.Normalize();
        Vector3 targetPoint = rootPos + dir * 1000;

        GetLimitedMaxDistance(rootPos, targetPoint, out float maxDistance);

        return maxDistance;
    }


    /// <summary>
    /// Inside the radius, or at the center, the input returns unchanged; otherwise it moves onto
    /// the circle keeping its y: center at origin, wanted (6,5,8) and maxDistance 5 give (3,5,4).
    /// </summary>
    public static Vector3 GetLimitedPosition(Vector3 wantedPosition, float maxDistance, Vector3 center)
    {

        Vector3 rootPos = center;
        rootPos.y = 0;

        Vector3 wantedPos = wantedPosition;
        wantedPos.y = 0;

        Vector3 dir = wantedPos - rootPos;

        dir.Normalize();

        float dist = Vector3.Distance(wantedPos, rootPos);
        if (dist == 0)
        {
            return wantedPosition;
        }
        Vector3 newPos;
        if (dist < maxDistance)
        {
            return wantedPosition;
        }

        newPos = rootPos + dir * maxDistance;

        newPos.y = wantedPosition.y;

        return newPos;
    }

    public Vector3 GetConstrainedPositionForFreeMove(Vector3 currentPosition, Vector3 wantedPosition
        , Vector3 referencePoint, Vector3 centerPosition)
    {
        Matrix4x4 tMat = GetRelativeTransform().worldToLocalMatrix;

        return GetConstrainedPositionForFreeMove(_bezierList, tMat, currentPosition, wantedPosition, referencePoint, centerPosition);
    }



    public static Vector3 GetConstrainedPositionForFreeMove(List<SerializableBezier> bezierList, Matrix4x4 worldToLocalMatrix
        , Vector3 currentPosition, Vector3 wantedPosition
        , Vector3 referencePoint, Vector3 centerPosition)
    {

        Vector2 wantedPos = Get2DVec(worldToLocalMatrix.PostMultiplyPoint3x4(wantedPosition));
        Vector2 currentPos = Get2DVec(worldToLocalMatrix.PostMultiplyPoint3x4(currentPosition));

        // Only XZ counts, so a purely vertical move is always accepted.
        if (currentPos == wantedPos)
        {
            return wantedPosition;
        }
        Vector2 refPoint = Get2DVec(worldToLocalMatrix.PostMultiplyPoint3x4(referencePoint));

        Vector2 center = Get2DVec(worldToLocalMatrix.PostMultiplyPoint3x4(centerPosition));

        // Inside test along the ray from center through the wanted point; GetDistanceToCenter
        // returns 0 when nothing is crossed, so the test then fails and the slide below is tried.
        if (Vector2.Distance(wantedPos, center) < GetDistanceToCenter(bezierList, center, wantedPos, refPoint))
        {
            return wantedPosition;
        }

        Vector2 newPoint = new Vector2();
        List<CubicBezierHelper.Intersection2DResult> result = GetSortedIntersection2D(bezierList, currentPos, wantedPos, refPoint);
        if (result.Count > 0)
        {
            Vector2 intersection = result[0].Position;
            Vector2 normal = result[0].Normal;

            //recompute more exactly
            Vector2 tmpNormalEnd = wantedPos + normal;
            // A line from the wanted point along the boundary normal projects that point onto the
            // curve, so the camera slides along the limit; if it misses, the first crossing is
            // kept.
            var refinedResult = GetSortedIntersection2D(bezierList, wantedPos, tmpNormalEnd, intersection);

            if (refinedResult.Count <= 0)
            {
                newPoint = intersection;
            }
            else
            {
                newPoint = refinedResult[0].Position;
            }
        }
        else
        {
            return wantedPosition;
        }

        Vector3 res = new Vector3(newPoint.x, 0f, newPoint.y);
        // Mapped back through PreMultiplyPoint3x4 of the same matrix, with the wanted height
        // restored.
        res = worldToLocalMatrix.PreMultiplyPoint3x4(res);
        res.y = wantedPosition.y;

        return res;
    }

    private static List<CubicBezierHelper.Intersection2DResult> GetSortedIntersection2D(List<SerializableBezier> bezierList, Vector2 point1, Vector2 point2, Vector2 referencePoint)
    {
        int limitSize = bezierList.Count;
        //sort by distance to reference point
        List<CubicBezierHelper.Intersection2DResult> result = new List<CubicBezierHelper.Intersection2DResult>();
        for (int i = 0; i < limitSize; i++)
        {

            List<CubicBezierHelper.Intersection2DResult> bezierIntersections = bezierList[i].Compute2DLineIntersectionPointsAndNormals(point1, point2);
            result.AddRange(bezierIntersections);
        }

        result.Sort((item1, item2) =>
        {
            // Squared lengths give the same order as distances without a square root.
            return Vector2.SqrMagnitude(referencePoint - item1.Position).CompareTo(Vector2.SqrMagnitude(referencePoint - item2.Position));
        });
        return result;
    }

    private static float GetDistanceToCenter(List<SerializableBezier> bezierList, Vector2 center, Vector2 point, Vector2 referencePoint)
    {
        List<CubicBezierHelper.Intersection2DResult> result = GetSortedIntersection2D(bezierList, center, point, referencePoint);
        if (result.Count <= 0)
        {
            return 0.0f;
        }
        return Vector2.Distance(result[0].Position, center);


    }



    //Yaw from newPos from target
    protected void DrawYawLimits()
    {
        DrawYawLimit(_yawLimitMin);
        DrawYawLimit(_yawLimitMax);
    }

    public Vector3 ClampYaw(Vector3 target, Vector3 oldPos, Vector3 newPos)
    {



        float curAngleMin;
        float curAngleMax;

        Vector3 clampedToMinYaw = ClampYawForAngle(target, newPos, oldPos, _yawLimitMin, out curAngleMin, true);
        Vector3 clampedToMaxYaw = ClampYawForAngle(target, newPos, oldPos, _yawLimitMax, out curAngleMax, false);

        // Vector3 != is Unity's approximate comparison. If both limits would move the point,
        // oldPos is returned; otherwise the min result wins when it differs, else the max result,
        // which may be newPos untouched.
        if (newPos != clampedToMinYaw && newPos != clampedToMaxYaw)
        {
            Debug.Log("Ambiguity");
            return oldPos;
        }
        if (newPos != clampedToMinYaw)
        {
            return clampedToMinYaw;
        }
        return clampedToMaxYaw;
    }


    private Vector3 ClampYawForAngle(Vector3 target, Vector3 newPos, Vector3 oldPos, float clampAngle, out float curAngle, bool isMin)
    {
        Transform rtrans = GetRelativeTransform();

        Vector3 v2 = new Vector3(1f, 0f, 0f);

        // The limit line is the local x axis turned about up by -clampAngle, then carried into
        // world space by the relative transform.
        v2 = v2.Rotate(new Vector3(0f, 1f, 0f), -clampAngle);
        v2 = rtrans.TransformDirection(v2);

        Vector3 newForward = v2;

        Vector3 newDir = newPos - target;
        Vector3 oldDir = oldPos - target;

        Vector2 wantedDir = new Vector2(newForward.x, newForward.z);
        Vector2 curDir = new Vector2(newDir.x, newDir.z);
        Vector2 oldDir2d = new Vector2(oldDir.x, oldDir.z);

        wantedDir.Normalize();
        curDir.Normalize();
        oldDir2d.Normalize();

        curAngle = SignedAngle(curDir, wantedDir);

        float oldAngle = SignedAngle(oldDir2d, wantedDir);

        // An offset more than 1.5 radians, about 86 degrees, from the limit line leaves the point
        // alone, so the far side of the circle isn't snapped.
        if (Mathf.Abs(curAngle) > 1.5f || Mathf.Abs(oldAngle) > 1.5f)
        {
            return newPos;
        }
        float oldAnglAbs = Mathf.Abs(oldAngle);
        // For the min limit the new offset is at or past the line (curAngle >= 0) while the old
        // one was on the other side or within 0.05 radians; the max limit mirrors the signs.
        if ((isMin && curAngle >= 0 && (oldAngle <= 0 || oldAnglAbs < 0.05f)) || (!isMin && curAngle <= 0 && (oldAngle >= 0 || oldAnglAbs < 0.05f)))
        {

            float oldY = newPos.y;
            newPos.y = 0;
            target.y = 0;
            newForward.y = 0;
            newForward.Normalize();

            // Keeps the horizontal radius: target (0,0,0) and newPos (3,2,4) give a point 5 units
            // along the limit line at height 2.
            float dist = Vector3.Distance(target, newPos);

            Vector3 outPos = target + newForward * dist;
            outPos.y = oldY;
            return outPos;


        }
        else
        {
            return newPos;
        }
    }

}
