/*
 * Serializable data for one orbital camera limit vertex: a position, minimum height, rotation, two
 * interior and two exterior tangents, and a scale. Each property reads or writes a private
 * serialized field. The defaults are zero vectors, identity rotation, a minimum height of 0 and a
 * scale of 1.
 */
using UnityEngine;

[System.Serializable]
public class OrbitalCamLimitsVertex
{
    // Position point of the vertex in his parent space
    public Vector3      Pos
    { 
        get => _pos;
        set => _pos = value;
    }

    /// <summary>
    /// SerializeField lets Unity save the private field, while HideInInspector keeps it out of the
    /// default inspector, so edits go through the properties.
    /// </summary>
    [SerializeField, HideInInspector]
    Vector3             _pos                  = Vector3.zero;

    public float        MinHeight
    { 
        get => _minHeight;
        set => _minHeight = value;
    }

    [SerializeField, HideInInspector]
    float               _minHeight            = 0f;

    public Quaternion   Rot
    { 
        get => _rot;
        set => _rot = value;
    }

    [SerializeField, HideInInspector]
    Quaternion          _rot                  = Quaternion.identity;

    public Vector3      TangentIntFirst
    {
        get => _tangentIntFirst;
        set => _tangentIntFirst = value;
    }
    [SerializeField, HideInInspector]
    Vector3             _tangentIntFirst      = Vector3.zero;

    public Vector3      TangentIntSecond
    {
        get => _tangentIntSecond;
        set => _tangentIntSecond = value;
    }
    [SerializeField, HideInInspector]
    Vector3             _tangentIntSecond     = Vector3.zero;

    public Vector3      TangentExtFirst
    {
        get => _tangentExtFirst;
        set => _tangentExtFirst = value;
    }
    [SerializeField, HideInInspector]
    Vector3             _tangentExtFirst      = Vector3.zero;

    public Vector3      TangentExtSecond
    {
        get => _tangentExtSecond;
        set => _tangentExtSecond = value;
    }
    [SerializeField, HideInInspector]
    Vector3             _tangentExtSecond     = Vector3.zero;

    public float        Scale
    {
        get => _scale;
        set => _scale = value;
    }
    /// <summary>
    /// Scale defaults to 1, unlike the zero defaults of the other fields.
    /// </summary>
    [SerializeField, HideInInspector]
    float               _scale                = 1.0f;
}
