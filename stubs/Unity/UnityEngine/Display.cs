// Stand-in for the Unity engine (UnityEngine.Display, FrameTiming, FrameTimingManager, GeometryUtility): not the
// engine; one 1920x1080 display, no frame timings (no GPU), and the plane/box tests computed for real.
using System;

namespace UnityEngine
{
    public class Display
    {
        internal Display() { }
        public static Display[] displays { get; } = { new Display() };
        public static Display main => displays[0];
        /// <summary>
        /// Fixed at 1920 (and 1080 below) in this stub. Unity reports the monitor's native
        /// resolution.
        /// </summary>
        public int systemWidth => 1920;
        public int systemHeight => 1080;
        public bool active => true;
        public void Activate() { }
        public void Activate(int width, int height, RefreshRate refreshRate) { }
    }

    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double gpuFrameTime;
        public float heightScale;
        public float widthScale;
    }

    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        /// <summary>
        /// Always 0 here, and timings is left untouched. Unity fills it with captured frames and
        /// returns how many it wrote.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }

    public static partial class GeometryUtility
    {
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + r < 0f) return false;
            }
            return true;
        }

        public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(worldToProjectionMatrix, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            if (planes == null || planes.Length < 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] raw = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = new Vector3(raw[i].x, raw[i].y, raw[i].z);
                float len = n.magnitude;
                planes[i] = len > 0 ? new Plane(n / len, raw[i].w / len) : new Plane(Vector3.up, 0f);
            }
        }
    }
}
