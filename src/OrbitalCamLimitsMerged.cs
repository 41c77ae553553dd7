/*
 * Blends two OrbitalCamLimitsExtern limits by a coefficient into one set of cubic Bezier curves, a
 * world-to-local matrix and a center point. The constructor keeps both limits only when they pass
 * IsLimitsValid, then builds the merged data. ComputeValuesIfNeeded rebuilds everything whenever
 * the coefficient changes, and only while both limits are set. Delete drops both limits and
 * empties the curve list, after which no rebuild happens. GetBezierList hands out the live list
 * that rebuilds clear and refill.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

/// <summary>
/// Merging 2 OrbitalCamLimitsExtern with a interpolation coef.
/// </summary>
public class OrbitalCamLimitsMerged : IDeletable
{
    private OrbitalCamLimitsExtern _limitMin;
    private OrbitalCamLimitsExtern _limitMax;

    /// <summary>
    /// A value of -1 marks that no coefficient has been applied yet.
    /// </summary>
    private float _interpolationCoef = -1;
    private Vector3 _center;
    private List<SerializableBezier> _mergedBezierList = new List<SerializableBezier>();
    private Matrix4x4 _worldToLocalMatrix = Matrix4x4.identity;

    public OrbitalCamLimitsMerged(OrbitalCamLimitsExtern limitMin, OrbitalCamLimitsExtern limitMax, float interpolationCoef)
    {
        // On invalid limits the object keeps an empty list, an identity matrix and a zero center;
        // because the limits stay null, later calls to ComputeValuesIfNeeded change nothing.
        if (!IsLimitsValid(limitMin, limitMax))
        {
            return;
        }
        _limitMin            = limitMin;
        _limitMax            = limitMax;
        _interpolationCoef   = interpolationCoef;

        CreateMergedLimits();
    }

    public static bool IsLimitsValid(OrbitalCamLimitsExtern limitMin, OrbitalCamLimitsExtern limitMax)
    {
        // Curves are paired by index, so the counts must match and each limit needs at least two
        // curves: 4 and 4 pass, 4 and 3 fail, and 1 and 1 fail.
        int minVerticeCount = limitMin.BezierList.Count;
        if (minVerticeCount <= 1)
        {
            return false;
        }
        int maxVerticeCount = limitMax.BezierList.Count;
        return maxVerticeCount > 1 && minVerticeCount == maxVerticeCount;
    }

    public void ComputeValuesIfNeeded(float interpolationCoef)
    {
        // Exact float comparison, so any change to the coefficient at all triggers a full rebuild
        // of every curve while both limits are set.
        if (_interpolationCoef != interpolationCoef && _limitMin != null && _limitMax != null)
        {
            _interpolationCoef = interpolationCoef;
            CreateMergedLimits();
        }
    }

    public List<SerializableBezier> GetBezierList()
    {
        // Callers get the same list instance that CreateMergedLimits clears and refills, so a
        // reference they hold follows every rebuild.
        return _mergedBezierList;
    }

    public Matrix4x4 GetWorldToLocalMatrix()
    {
        return _worldToLocalMatrix;
    }

    public Vector3 GetCenter()
    {
        return _center;
    }

    public void Delete()
    {
        _limitMin = null;
        _limitMax = null;

        if (_mergedBezierList != null)
        {
            _mergedBezierList.Clear();
        }
    }

    // ----------------------------------------------------------------------------------------------------------------
    // private

    private void CreateMergedLimits()
    {
        List<SerializableBezier>    limitMinBezierList              = _limitMin.BezierList;
        List<SerializableBezier>    limitMaxBezierList              = _limitMax.BezierList;
        int                         minVerticeCount                 = limitMinBezierList.Count;
        // The list is cleared before refilling, so curves from an earlier coefficient do not pile
        // up.
        _mergedBezierList.Clear();

        // Compute Merged Limits
        Transform   limitMinRelativeTransform       = _limitMin.GetRelativeTransform();
        Transform   limitMaxRelativeTransform       = _limitMax.GetRelativeTransform();
        // The blended matrix comes from the relative transforms, while the center blends the
        // limits' own transform positions.
        _worldToLocalMatrix                         = MatrixPositionLerp(limitMinRelativeTransform.worldToLocalMatrix, limitMaxRelativeTransform.worldToLocalMatrix, _interpolationCoef);
        _center                                     = Vector3.Lerp(_limitMin.transform.position, _limitMax.transform.position, _interpolationCoef);

        for (int i = 0; i < minVerticeCount; i++)
        {
            // Index i pairs the matching curves, and IsLimitsValid guarantees both lists have the
            // same length.
            _mergedBezierList.Add(ComputeBezierLerp(limitMinBezierList[i], limitMaxBezierList[i], _interpolationCoef));
        }
    }

    private SerializableBezier ComputeBezierLerp(SerializableBezier bezierMin, SerializableBezier bezierMax, float interpolationCoef)
    {
        Vector3 p1 = ComputeMergedControlPoint(bezierMin.P1, bezierMax.P1, interpolationCoef);
        Vector3 p2 = ComputeMergedControlPoint(bezierMin.P2, bezierMax.P2, interpolationCoef);
        Vector3 p3 = ComputeMergedControlPoint(bezierMin.P3, bezierMax.P3, interpolationCoef);
        Vector3 p4 = ComputeMergedControlPoint(bezierMin.P4, bezierMax.P4, interpolationCoef);

        return new SerializableBezier(p1, p2, p3, p4);
    }

    /// <summary>
    /// This Methods compute a new control point by fetching point in local space then use the new local matrix
    /// to compute point position.
    /// </summary>
    private Vector3 ComputeMergedControlPoint(Vector3 pointMin, Vector3 pointMax, float interpolationCoef)
    {
        // Transform point to World space
        pointMin = _limitMin.transform.worldToLocalMatrix.PreMultiplyPoint3x4(pointMin);
        pointMax = _limitMax.transform.worldToLocalMatrix.PreMultiplyPoint3x4(pointMax);
        
        // Cap point to y=0.0
        pointMin.y = 0.0f;
        pointMax.y = 0.0f;

        // Temporarly put point back to use LimitMin localMatrix to put it in localSpace
        Vector3 mergedPoint = _worldToLocalMatrix.PostMultiplyPoint3x4(Vector3.Lerp(pointMin, pointMax, interpolationCoef));
        // Cap point to y=0.0
        mergedPoint.y = 0.0f;
        // Flattening both before and after the blend keeps every merged control point at y = 0.
        return mergedPoint;
    }

    private static Matrix4x4 MatrixPositionLerp(Matrix4x4 matrix1, Matrix4x4 matrix2, float coef)
    {
        // Only position and rotation are blended, into an identity matrix, so any scale in the
        // inputs is left out. With a coefficient of 0.5, the position lands halfway between the
        // two matrix positions.
        Vector3     position        = Vector3.Lerp(matrix1.GetPosition(), matrix2.GetPosition(), coef);
        Quaternion  rotation        = Quaternion.Lerp(matrix1.GetRotation(), matrix2.GetRotation(), coef);

        Matrix4x4   result = Matrix4x4.identity;

        result.SetPosition(position);
        result.SetRotation(rotation);

        return result;
    }
}
