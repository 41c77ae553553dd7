/*
 * Keeps two nested screen zones around a center point, all as fractions of screen width and
 * height, and pulls an off-center world point back toward that center. PutInComfortZone projects
 * the point to pixels and measures its offset from the center. When the offset passes the outer
 * (uncomfortable) extents, it scales the offset so the point lands on the inner (comfortable)
 * extents. Lerp blends two zone sets, and Equals and GetHashCode compare zones by their three
 * vectors.
 */
using System;
using UnityEngine;

[Serializable]
public class CameraComfortZone
{
    [SerializeField]
    private Vector2 _uncomfortableZoneExtents = new Vector2(0.4f, 0.4f);
    public Vector2 UncomfortableZoneExtents
    {
        get { return _uncomfortableZoneExtents; }
        // Each component is clamped to 0..1, so (1.5, -0.2) is stored as (1, 0). Extents are
        // offsets from ZonesCenter, not full widths.
        set { 
            _uncomfortableZoneExtents = Vector2.Max(Vector2.zero, Vector2.Min(value, Vector2.one)); 
        }
    }

    [SerializeField]
    private Vector2 _comfortableZoneExtents = new Vector2(0.25f, 0.25f);
    public Vector2 ComfortableZoneExtents
    {
        get { return _comfortableZoneExtents; }
        set
        {
            _comfortableZoneExtents = Vector2.Max(Vector2.zero, Vector2.Min(value, Vector2.one));
        }
    }

    [SerializeField]
    private Vector2 _zonesCenter = new Vector2(0.5f, 0.5f);
    public Vector2 ZonesCenter
    {
        get { return _zonesCenter; }
        // Unlike the extents, the center is stored unclamped.
        set { _zonesCenter = value; }
    }

    public static CameraComfortZone Lerp(CameraComfortZone from, CameraComfortZone to, float t)
    {
        // Assigning through the setters re-clamps the blended extents. Vector2.Lerp also clamps t
        // to 0..1.
        return new CameraComfortZone
        {
            ComfortableZoneExtents = Vector2.Lerp(from.ComfortableZoneExtents, to.ComfortableZoneExtents, t),
            UncomfortableZoneExtents = Vector2.Lerp(from.UncomfortableZoneExtents, to.UncomfortableZoneExtents, t),
            ZonesCenter = Vector2.Lerp(from.ZonesCenter, to.ZonesCenter, t)
        };
    }

    public override bool Equals(object other)
    {
        CameraComfortZone comfortZone = (CameraComfortZone)other;
        return ((UncomfortableZoneExtents == comfortZone.UncomfortableZoneExtents) &&
                (ComfortableZoneExtents == comfortZone.ComfortableZoneExtents) &&
                (ZonesCenter == comfortZone.ZonesCenter));
    }

    public override int GetHashCode()
    {
        return (UncomfortableZoneExtents.GetHashCode() ^ ComfortableZoneExtents.GetHashCode() ^ ZonesCenter.GetHashCode());
    }

    public bool PutInComfortZone(Camera camera, Vector3 worldPos, out Vector3 screenPosInComfortZone)
    {
        Vector3 screenPos = camera.WorldToScreenPoint(worldPos);
        screenPosInComfortZone = screenPos;
 
        Vector3 posRelativeToCam = worldPos - camera.transform.position;
        
        Vector3 rezCenter = new Vector3(Screen.width * ZonesCenter.x, Screen.height * ZonesCenter.y, 0);
        Vector3 desiredPos = screenPos - rezCenter;
        float minExtentsX = Screen.width * UncomfortableZoneExtents.x;
        float minExtentsY = Screen.height * UncomfortableZoneExtents.y;

        bool adjustmentDone = false;
        float dynamicCoeff = 1.0f;
        if (Mathf.Abs(desiredPos.x) > Mathf.Floor(minExtentsX))
        {
            adjustmentDone = true;
            // WorldToScreenPoint mirrors points that are behind the camera, so the horizontal sign
            // is taken from the side of the camera the point lies on.
            desiredPos.x = Mathf.Abs(desiredPos.x) * Mathf.Sign(Vector3.Dot(posRelativeToCam, camera.transform.right));
            // This is the factor that puts the x offset on the comfortable edge. On a 1000 px wide
            // screen, a 450 px offset with comfortable x 0.25 gives 250 / 450 ≈ 0.56.
            dynamicCoeff = Mathf.Abs((Screen.width * ComfortableZoneExtents.x) / desiredPos.x);
            // After x has been pulled in, y is tested against the smaller comfortable extent
            // rather than the uncomfortable one.
            minExtentsY = Screen.height * ComfortableZoneExtents.y;
        }

        if (Mathf.Abs(desiredPos.y) > Mathf.Floor(minExtentsY))
        {
            adjustmentDone = true;
            desiredPos.y = Mathf.Abs(desiredPos.y) * Mathf.Sign(Vector3.Dot(posRelativeToCam, camera.transform.up));
            // The smaller factor wins, so both axes end inside the comfortable zone and the offset
            // keeps its direction.
            dynamicCoeff = Mathf.Min(Mathf.Abs((Screen.height * ComfortableZoneExtents.y) / desiredPos.y), dynamicCoeff);
        }

        if (adjustmentDone)
        {
            // In the example above, with the center at 500 px, x becomes 500 + 450 × 0.56 ≈ 750,
            // which is 250 px from the center.
            screenPosInComfortZone = rezCenter + desiredPos * dynamicCoeff;
        }

        // When the result is false, the out value is the raw projected position.
        return adjustmentDone;
    }
}
