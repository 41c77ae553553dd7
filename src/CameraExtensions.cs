/*
 * Camera helpers that turn screen input into world geometry, classify a sphere against the view
 * volume and limit a move so it stays inside the frustum. IsSphereInFrustum reads per-camera
 * projection values from a static dictionary keyed by instance ID, refreshed at most once a frame
 * unless forced. KeepMoveInsideFrustum gets fresh planes from CalculateFrustumPlanes on every call
 * and corrects the end point against each plane in turn.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Graphics;

public static class CameraExtensions
{
	#region public methods
	
	public static bool		ScreenPointToPlanePoint(this Camera camera, Vector3 position, Plane plane, out Vector3 planePosition)
	{
		Ray		ray = new Ray();

		ray = camera.ScreenPointToRay(position);
        bool intersect = false;

		// Whether planePosition is usable is reported only through the intersect flag filled by
		// GetProjectedPoint.
		planePosition = plane.GetProjectedPoint(ray, out intersect);

        return intersect;
	}

    public static Vector3  ScreenToWorldVector(this Camera camera, Vector2 screenVector)
    {
        // MultiplyVector ignores the matrix translation, and the Vector2 widens with z = 0, so (1,
        // 0) becomes the camera's right axis in world space; pixel lengths are not converted to
        // world units.
        Matrix4x4 worldMatrix = camera.cameraToWorldMatrix;
        return worldMatrix.MultiplyVector(screenVector);
    }

    public static Plane[]	CalculateFrustumPlanes(this Camera camera)
    {
        // A new six-element array is allocated on every call and filled in place by
        // ExtractFrustumPlanes.
        Plane[]         planes = new Plane[6]{new Plane(),
                                              new Plane(),
                                              new Plane(),
                                              new Plane(),
                                              new Plane(),
                                              new Plane() };

        GraphicsHelper.ExtractFrustumPlanes(camera, planes);
        return planes;
    }

    public enum FrustumState {
        Outside,
        Inside,
        Intersects
    }

    private class CameraFrustumParameters {
        public float aspectRatio = 1.0f;
        public float nearClipPlane = 0.0f;
        public float farClipPlane = 1000.0f;
        public float tangY = 0.2f;
        public float sphereFactorY = 1.0f;
        public float sphereFactorX = 1.0f;
        public Matrix4x4 worldToLocalMatrix;

        /// <summary>
        /// Starts at -1 so the first UpdateParameters call always refreshes, since Time.frameCount
        /// starts at 0; the field defaults above are overwritten before any test reads them.
        /// </summary>
        private int _lastUpdateFrame = -1;

        public void UpdateParameters(Camera camera, bool forceCameraParametersUpdate)
        {
            if (forceCameraParametersUpdate || _lastUpdateFrame != Time.frameCount)
            {
                UnsafeUpdateParameters(camera);
            }
        }

        private void    UnsafeUpdateParameters (Camera camera)
        {
            _lastUpdateFrame = Time.frameCount;
            worldToLocalMatrix = camera.transform.worldToLocalMatrix;
            aspectRatio = camera.aspect;

            nearClipPlane = camera.nearClipPlane;
            farClipPlane = camera.farClipPlane;

            // Half the vertical field of view. With a 90 degree FOV, tangY is 1 and sphereFactorY
            // about 1.414: a sphere of radius r touches a side plane tilted by that angle once its
            // center is r / cos(angle) past the plane's edge along y.
            float angle = camera.fieldOfView * Mathf.Deg2Rad * 0.5f;
            tangY = Mathf.Tan(angle);
            sphereFactorY = 1.0f / Mathf.Cos(angle);

            float angleX = Mathf.Atan(tangY * aspectRatio);
            sphereFactorX = 1.0f / Mathf.Cos(angleX);
        }
    }

    private static Dictionary<int, CameraFrustumParameters> _frustumParameters = new Dictionary<int, CameraFrustumParameters>();

     public static FrustumState IsSphereInFrustum(this Camera camera, Vector3 center, float sphereRadius, bool forceCameraParametersUpdate = false)
     {
        CameraFrustumParameters parameters;
        if (!_frustumParameters.TryGetValue(camera.GetInstanceID(), out parameters))
        {
            parameters = new CameraFrustumParameters();
            _frustumParameters.Add(camera.GetInstanceID(), parameters);
        }

        parameters.UpdateParameters(camera, forceCameraParametersUpdate);

        FrustumState state = FrustumState.Inside;

        // Camera transform local space, where the view looks along +z, so z is the depth compared
        // with the clip distances.
        Vector3 localCenter = parameters.worldToLocalMatrix.MultiplyPoint3x4(center);

        float z = localCenter.z;
        // The state starts as Inside and only moves to Intersects; an axis fully outside returns
        // at once. With near 0.3, far 100 and radius 1, z 101.5 is Outside and z 99.5 Intersects.
        if (z > parameters.farClipPlane + sphereRadius || z < parameters.nearClipPlane - sphereRadius)
        {
            return FrustumState.Outside;
        }

        if (z > parameters.farClipPlane - sphereRadius || z < parameters.nearClipPlane + sphereRadius)
        {
            state = FrustumState.Intersects;
        }

        float y = localCenter.y;
        float dist = parameters.sphereFactorY * sphereRadius;
        // Half height of the view at this depth. With tangY 1 and z 10 the view spans y -10 to 10,
        // so a radius 1 sphere at y 11 intersects and at y 11.5 is outside.
        float scale = z * parameters.tangY;
        if (y > scale + dist || y < -scale - dist)
        {
            return FrustumState.Outside;
        }

        if (y > scale - dist || y < -scale + dist)
        {
            state = FrustumState.Intersects;
        }

        float x = localCenter.x;
        scale *= parameters.aspectRatio;
        dist = parameters.sphereFactorX * sphereRadius;

        if (x > scale + dist || x < -scale - dist)
        {
            return FrustumState.Outside;
        }
        if (x > scale - dist || x < -scale + dist)
        {
            state = FrustumState.Intersects;
        }

        return state;
     }

    public static Vector3	KeepMoveInsideFrustum(this Camera camera, Vector3 startingPosition, Vector3 wantedTranslation, Vector3 constrainedPlaneNormal = new Vector3())
    {
        Plane[]     frustumPlanes = CalculateFrustumPlanes(camera);

        Vector3     wantedEndingPosition = startingPosition + wantedTranslation;

		// A (near) zero translation returns the start unchanged, as it gives no usable ray
		// direction.
		if (wantedTranslation.sqrMagnitude > float.Epsilon) {

            Ray testRay = new Ray(startingPosition, wantedTranslation.normalized);

            foreach (Plane plane in frustumPlanes)
            {
                // Only planes the end point lies behind are handled; the ray is aimed from the
                // start toward the plane, reversed when the start is already on the negative side.
                if (!plane.GetSide(wantedEndingPosition))
                {
                    bool intersect = false;
                    testRay.direction = plane.GetSide(startingPosition) ? wantedTranslation.normalized : -wantedTranslation.normalized;
                    Vector3 projectedPoint = plane.GetProjectedPoint(testRay, out intersect);
                    if (intersect)
                    {
                        // The overshoot from the crossing point to the wanted end is projected on
                        // the plane, and on constrainedPlaneNormal's plane when that is non-zero,
                        // then added back to the crossing point.
                        Vector3 offsetProjected = Vector3Extensions.ProjectOnPlane(wantedEndingPosition - projectedPoint, plane.normal);

                        if(constrainedPlaneNormal.sqrMagnitude > float.Epsilon) {
                            offsetProjected = Vector3Extensions.ProjectOnPlane(offsetProjected, constrainedPlaneNormal.normalized);
                        }
                        // Each later plane sees the end point already moved by earlier ones, so
                        // plane order affects the result.
                        wantedEndingPosition = projectedPoint + offsetProjected;
                    }
                }
            }
        }

        
        return wantedEndingPosition;
    }

    #endregion
}
