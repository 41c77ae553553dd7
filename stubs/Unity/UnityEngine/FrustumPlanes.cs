// Stand-in for the Unity engine (UnityEngine.FrustumPlanes): not the engine; the plain extents a
// projection matrix decomposes into.
namespace UnityEngine
{
    public struct FrustumPlanes
    {
        public float left;
        public float right;
        public float bottom;
        public float top;
        public float zNear;
        public float zFar;
    }
}
