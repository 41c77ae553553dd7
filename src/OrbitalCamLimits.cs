/*
 * Stores a closed loop of local-space vertices and builds one cubic Bezier per vertex, each
 * joining it to the next vertex and wrapping from the last back to the first. Tangents come from
 * the neighbouring vertices or from the internal or external pair stored on each vertex, chosen by
 * _limitMode, and each computed pair is written back onto the vertices. Positions are local to a
 * descendant found by Init, or to this object's own transform when there is none. Static helpers
 * flatten points to XZ, measure distance to a curve and draw curves and yaw lines with
 * Debug.DrawLine.
 */
using Drasario.Common;
using Drasario.Core.Maths;
using System;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class OrbitalCamLimits : MonoBehaviour
{
    [SerializeField, HideInInspector]
    protected bool _showEditor = true;

    [SerializeField, HideInInspector]
    private bool _autoBezierTangents = true;

    [SerializeField, HideInInspector]
    protected List<OrbitalCamLimitsVertex> _vertexList;


    /// <summary>
    /// Name of a descendant that UpdateRelativeTransform searches for; when it is empty or not
    /// found, this object's own transform is used instead.
    /// </summary>
    [SerializeField, HideInInspector]
    private string _relativeTransformName;

    [SerializeField, HideInInspector]
    protected bool _isCenterComputed = false;

    [SerializeField, HideInInspector]
    protected float _minDist = 0.5f;

    [SerializeField, HideInInspector]
    protected Vector3 _center = new Vector3(0, 0, 0);

    /// <summary>
    /// Entry i is the curve from vertex i to vertex i+1, the last one closing the loop;
    /// ComputeBezierList pads this list but never trims it.
    /// </summary>
    [SerializeField, HideInInspector]
    protected List<SerializableBezier> _bezierList;


    /// <summary>
    /// Not serialized; subclass constructors set it, and ComputeBezier uses the internal tangent
    /// pair only for Intern, the external pair otherwise.
    /// </summary>
    protected LimitMode _limitMode = LimitMode.None;

    public bool ShowEditor { get => _showEditor; set => _showEditor = value; }
    public bool AutoBezierTangents { get => _autoBezierTangents; set => _autoBezierTangents = value; }
    public string RelativeTransformName { get => _relativeTransformName; set => _relativeTransformName = value; }

    [ShowInDebug]
    public Vector3 Center { get => _center; set => _center = value; }

    [ShowInDebug]
    public List<OrbitalCamLimitsVertex> VertexList { get => _vertexList; }

    [ShowInDebug]
    public List<SerializableBezier> BezierList { get => _bezierList; }


    [HideInInspector]
    public LimitMode UsedLimitMode { get { return _limitMode; } }

    /// <summary>
    /// The vertex list has just been created empty and _isCenterComputed is still false, so the
    /// center starts at the origin; Unity restores serialized fields after the constructor runs.
    /// </summary>
    public OrbitalCamLimits()
    {

        _vertexList = new List<OrbitalCamLimitsVertex>();
        _bezierList = new List<SerializableBezier>();

        _limitMode = LimitMode.None;
        if (!_isCenterComputed)
        {
            _center = ComputeCenter();
            _isCenterComputed = true;
        }

    }

    private void OnEnable()
    {

    }
    private void OnDisable()
    {

    }

    /// <summary>
    /// An empty name clears the cached transform; a name that isn't found leaves it null with a
    /// warning, and GetRelativeTransform then falls back to this object's transform.
    /// </summary>
    private void UpdateRelativeTransform()
    {
        if (_relativeTransformName == "")
        {
            _relativeTransform = null;
            return;
        }
        _relativeTransform = transform.FindChildRecursively(_relativeTransformName);
        if (_relativeTransform == null)
        {
            Debug.LogWarning("OrbitalcamLimit : can't find RelativeTransformName :" + _relativeTransformName);
        }
    }

    /// <summary>
    /// _relativeTransform isn't serialized, so it is null after each load until this runs.
    /// </summary>
    public void Init()
    {
        UpdateRelativeTransform();
    }
    //common
    public int GetVertexIndex(OrbitalCamLimitsVertex vextex)
    {

        int count = _vertexList.Count;
        for (int j = 0; j < count; j++)
        {
            if (_vertexList[j] == vextex)
            {
                return j;
            }
        }

        return -1;
    }

    protected void GetBezierVertices(int i, int size,
             out OrbitalCamLimitsVertex ov0,
             out OrbitalCamLimitsVertex ov1,
             out OrbitalCamLimitsVertex ov2,
             out OrbitalCamLimitsVertex ov3
        )
    {
        // Picks the previous, current, next and next-but-one vertices, wrapping at both ends: with
        // 4 vertices and i = 3 they are 2, 3, 0 and 1. At least 2 vertices are needed for index 1
        // to exist.
        ov1 = _vertexList[i];

        //index 2
        if (i >= size - 1)
        {
            ov2 = _vertexList[0];
        }
        else
        {
            ov2 = _vertexList[i + 1];
        }

        //index 0
        if (i <= 0)
        {
            ov0 = _vertexList[size - 1];
        }
        else
        {
            ov0 = _vertexList[i - 1];
        }

        //index 3
        if (i >= size - 1)
        {
            ov3 = _vertexList[1];
        }
        else if (i >= size - 2)
        {
            ov3 = _vertexList[0];
        }
        else
        {
            ov3 = _vertexList[i + 2];
        }
    }


    /// <summary>
    /// Adds zero curves until there is one per vertex, then rewrites them only when there are at
    /// least 3 vertices.
    /// </summary>
    protected void ComputeBezierList(List<SerializableBezier> bezierList)
    {

        bool isInternLim = (_limitMode == LimitMode.Intern);

        int vSize = _vertexList.Count;
        int biSize = bezierList.Count;
        Vector3 zero = Vector3.zero;
        if (biSize < vSize)
        {
            for (int i = 0; i < vSize - biSize; i++)
            {
                bezierList.Add(new SerializableBezier(zero, zero, zero, zero));
            }
        }

        if (vSize < 3)
        {
            return;
        }

        for (int i = 0; i < vSize; i++)
        {
            bezierList[i] = ComputeBezier(i, isInternLim);
        }
    }

    protected SerializableBezier ComputeBezier(int i, bool intern)
    {
        int vSize = _vertexList.Count;
        OrbitalCamLimitsVertex v0, v1, v2, v3;
        GetBezierVertices(i, vSize, out v0, out v1, out v2, out v3);

        Vector3 p0 = GetVertexPosLocal(v0);
        Vector3 p1 = GetVertexPosLocal(v1);
        Vector3 p2 = GetVertexPosLocal(v2);
        Vector3 p3 = GetVertexPosLocal(v3);

        Vector3 t1;
        Vector3 t2;

        // Tangent length is a quarter of the chord: p0 = (-1,0,0), p1 = (0,0,0), p2 = (4,0,0) give
        // bezierDist 1 and t1Default (2,0,0).
        float bezierDist = Vector3.Distance(p2, p1) * 0.25f;
        Vector3 t1Default = (-(Vector3.Normalize(p0 - p1) - Vector3.Normalize(p2 - p1)) * bezierDist);
        Vector3 t2Default = (-(Vector3.Normalize(p3 - p2) - Vector3.Normalize(p1 - p2)) * bezierDist);

        // A zero stored tangent counts as unset and gets the default; vSize <= 2 never comes from
        // ComputeBezierList, which stops below 3 vertices.
        if (_autoBezierTangents || vSize <= 2)
        {
            t1 = t1Default;
            t2 = t2Default;

        }
        else
        if (intern)
        {
            t1 = setVecIfNotNull(v1.TangentIntFirst, t1Default) ;
            t2 = setVecIfNotNull(v2.TangentIntSecond, t2Default);
        }
        else
        {
            t1 = setVecIfNotNull(v1.TangentExtFirst, t1Default) ;
            t2 = setVecIfNotNull(v2.TangentExtSecond, t2Default);
        }

        // Tangents are written back in every mode, so auto mode overwrites what is stored and
        // turning it off keeps the last computed shape.
        if (intern)
        {
            v1.TangentIntFirst = t1;
            v2.TangentIntSecond = t2;
        }
        else
        {
            v1.TangentExtFirst = t1;
            v2.TangentExtSecond = t2;
        }

        return new SerializableBezier(p1, t1 + p1, t2 + p2, p2);
    }

    private Transform _relativeTransform;

    public Transform GetRelativeTransform()
    {
        if (_relativeTransform == null)
        {
            return transform;
        }
        else
        {
            return _relativeTransform;
        }
    }

    private static Vector3 setVecIfNotNull(Vector3 vec, Vector3 defaultVec)
    {
        if (Vector3.Distance(new Vector3(0, 0, 0), vec) > 0)
        {
            return vec;
        }
        else
        {
            return defaultVec;
        }
    }

    public Vector3 GetVertexPosLocal(OrbitalCamLimitsVertex vertex)
    {
        return vertex.Pos;
    }

    public Vector3 GetVertexPos(OrbitalCamLimitsVertex vertex)
    {
        return GetRelativeTransform().TransformPoint(vertex.Pos);
    }


    protected static Vector2 Get2DVec(Vector3 v)
    {
        return new Vector2(v.x, v.z);
    }


    /// <summary>
    /// Samples t = 0, 0.1, ..., 1; the first pass joins the start to itself, so 10 visible segments
    /// are drawn.
    /// </summary>
    protected static void DrawBezier(SerializableBezier bezier, Color lineColor, Transform rtrans)
    {
        float quality = 10f;

        Vector3 oldPos = bezier.GetPosition(0);
        Vector3 newPos = bezier.GetPosition(1f);

        Debug.DrawLine(rtrans.TransformPoint(oldPos), rtrans.TransformPoint(bezier.P2), Color.blue);
        Debug.DrawLine(rtrans.TransformPoint(newPos), rtrans.TransformPoint(bezier.P3), Color.white);

        for (int j = 0; j <= quality; j++)
        {
            newPos = bezier.GetPosition(j / quality);

            Debug.DrawLine(rtrans.TransformPoint(oldPos), rtrans.TransformPoint(newPos), lineColor);
            oldPos = newPos;
        }

    }

    protected virtual void DrawLimits()
    {
    }


    /// <summary>
    /// v is scaled by size twice, so the magenta line runs 6.25 units from _center.
    /// </summary>
    protected void DrawYawLimit(float angle)
    {

        float size = 2.5f;
        Vector3 v = new Vector3(1f, 0f, 0f);

        v = v.Rotate(new Vector3(0f, 1f, 0f), -angle);
        v = v * size;

        Vector3 newPos = _center + v * size;


        Transform rtrans = GetRelativeTransform();

        Debug.DrawLine(rtrans.TransformPoint(_center), rtrans.TransformPoint(newPos), Color.magenta);

    }


    //common functions
    protected Vector3 ComputeCenter()
    {
        Vector3 result = new Vector3(0, 0, 0);
        int size = _vertexList.Count;
        if (size <= 0)
        {
            return result;
        }
        // A default Bounds is a zero-size box at the origin, so the origin is always enclosed:
        // vertices at (2,0,0) and (4,0,0) give a center of (2,0,0).
        Bounds bounds = new Bounds();
        for (int i = 0; i < size; i++)
        {
            bounds.Encapsulate(_vertexList[i].Pos);
        }

        return bounds.center;

    }

    /// <summary>
    /// Radians in (-π, π], positive when b is counterclockwise of a; (1,0) to (0,1) gives π/2.
    /// </summary>
    public float SignedAngle(Vector2 a, Vector2 b)
    {
        return Mathf.Atan2(a.x * b.y - a.y * b.x, Vector2.Dot(a, b));
    }

    /// <summary>
    /// Reverses vec's direction and gives it the length toAlign.ComputeMagnitude() returns.
    /// </summary>
    public Vector3 AlignTangentTo(Vector3 toAlign, Vector3 vec)
    {
        float tanSize = toAlign.ComputeMagnitude();
        vec.Normalize();
        return -vec * tanSize;
    }

    /// <summary>
    /// Both points go into rtrans local space with y zeroed before intersecting curve index; the
    /// curve point keeps its own y, so its height adds to the distance.
    /// </summary>
    public static float GetBezierDistance(List<SerializableBezier> bezierList, Vector3 target, Vector3 point, int index, Transform rtrans)
    {


        target = rtrans.InverseTransformPoint(target);
        point = rtrans.InverseTransformPoint(point);
        target.y = 0;
        point.y = 0;

        float t = bezierList[index].FastComputeSegmentIntersectionTime(point, target, new Vector3(0, 1, 0), 20);
        Vector3 intersectionPoint = bezierList[index].GetPosition(t);
        return Vector3.Distance(target, intersectionPoint);
    }

    public Vector3 GetLocalXAxis(Quaternion rot)
    {
        Vector3 v = new Vector3(1f, 0f, 0f);
        return rot * v;
    }

    public enum LimitMode
    {
        Intern = 0,
        Extern = 1,
        None = 2
    }


}
