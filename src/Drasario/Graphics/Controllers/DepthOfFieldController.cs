using System;
using Drasario.Graphics.PostProcessing;
using Drasario.Graphics.Quality;
using UnityEngine;

namespace Drasario.Graphics.Controllers
{
    /// <summary>
    /// Adapted from HDRP.
    /// </summary>
    [RequireComponent(typeof(UnityEngine.Camera))]
    public abstract class DepthOfFieldController : MonoBehaviour
    {
        /// <summary>
        /// Diameter of the Circle of Confusion for a Full Frame Camera, in mm
        /// </summary>
        public static readonly float CircleOfConfusion = 0.0291f;

        public Transform Target;
        public float Focus = 8f;
        public float Range = 12f;
        public float Strength = 1f;
        [Range(0.00001f, 20)]
        public float AutoFocusDampingSpeed = 5;
        public bool AutoFocus = false;
        [Range(0f, 1f)]
        public float AutoFocusX = 0.5f;
        [Range(0f, 1f)]
        public float AutoFocusY = 0.5f;
        [Range(0.001f, 1)]
        public float AutoFocusSize = 0.5f;

        protected DrasarioSRPCamera _srpCamera = null;

        private PhysicalCamera _baseCameraSettings;
        private DepthOfFieldQuality _quality;

        protected virtual void OnEnable()
        {
            _srpCamera = GetComponent<DrasarioSRPCamera>();
            _baseCameraSettings = RetrievePhysicalCamera();

            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();
        }

        protected virtual void OnDisable()
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            _quality = null;
            _srpCamera = null;
        }

        protected virtual void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<DepthOfFieldQuality>();
        }

        protected virtual void Update()
        {
            // Nothing is applied while no quality is set, depth of field is disabled, or no
            // settings resolve for this camera.
            if (_quality == null || !_quality.Enabled || !PostProcessVolumesManager.TryGetSettings<DepthOfFieldSettings, DepthOfFieldSettings.Parameters>(in DepthOfFieldSettings.Type, _srpCamera, (DepthOfFieldSettings)_quality.DefaultSettings, out var settings, out var settingsParameters))
            {
                return;
            }
            
            float focus = Focus;
            if (Target != null) //if there is a focus target we measure the distance between it and the camera
            {
                focus = Vector3.Distance(Target.position, transform.position);
            }
            
            // Negative distances are clamped to zero before solving for the f-stop.
            float targetDistance = Mathf.Max(focus, 0f); //we get camera focus data
            float fStop = ComputeFStopForFocus(targetDistance); //we get f stop for the target distance

            // Shutter speed scales with the square of the f-stop ratio so exposure stays the same;
            // doubling the f-stop from 4 to 8 multiplies the shutter time by 4.
            var physicalCamera = new PhysicalCamera(fStop, _baseCameraSettings.shutterSpeed * Mathf.Pow(fStop / _baseCameraSettings.fStop, 2f), _baseCameraSettings.iso, _baseCameraSettings.exposureCompensation, AutoFocus, targetDistance);

            ApplyPhysicalCamera(physicalCamera);
        } 
        
        /// <summary>
        /// Returns an f-stop chosen so that the sharp region spans about Range / Strength around
        /// the focus distance; distances are converted from metres to millimetres by the factor
        /// 1000.
        /// </summary>
        private float ComputeFStopForFocus(float focus)
        {
            float cameraFilmDistance = _srpCamera.Camera.farClipPlane; //we assume the film is the size of the frustum
            float cameraFocalLength = _srpCamera.Camera.focalLength; //we get the camera focal length to convert units
            
            // With Range 12 and Strength 1 and focus 8, the sharp region runs from 2 to 14 metres.
            // A Strength of 0 gives infinity, which is clamped to the far clip plane.
            float focusRange = Mathf.Max(Range / Strength, 0.01f); //we get the range and clamp it so it's never 0
            
            //the concept is we want the near focus distance to be equal to the user input focus minus half the range
            //and the far focus distance to be equal to the user input focus plus half the range, we try to get the far and near points of each range.
            float worldFocusDistanceFar =
                Mathf.Clamp(focus + focusRange / 2f, 1f, cameraFilmDistance) * 1000f;
            // The near limit never goes below 0.1 m, and the far limit never goes below 1 m; both
            // are capped at the far clip plane.
            float worldFocusDistanceNear =
                Mathf.Clamp(focus - focusRange / 2f, 0.1f, cameraFilmDistance) * 1000f;
            // When both limits land on the far plane, the near limit is placed one range below it.
            if (worldFocusDistanceNear >= worldFocusDistanceFar)
                worldFocusDistanceNear = Mathf.Max(cameraFilmDistance - focusRange, 0.1f) * 1000f;

            //the lens formula algebra
            //we need two points to solve the lens formula in order to get focusCameraDistance and fNumber
            var a = (worldFocusDistanceNear - worldFocusDistanceFar);
            var b = (worldFocusDistanceNear * worldFocusDistanceFar * 2f - worldFocusDistanceNear * cameraFocalLength * 3f + worldFocusDistanceFar * cameraFocalLength);
            var c = (-2f * cameraFocalLength * worldFocusDistanceNear * (worldFocusDistanceFar - cameraFocalLength)); //c and b are axis of quadratic equation
            // Roots of a*x^2 + b*x + c = 0 give candidate lens distances that make both the near
            // and far limits sharp.
            var det = b * b - 4 * a * c; //det is the delta of the quadratic equation since we want to know if there are 2 result of the equation or not

            float focusCameraDistance = -1f;
            //f one or two focus distance? If this is 0 then there is one value, if < 0 no focus distance but we don't care.
            if (det >= -Mathf.Epsilon && det <= Mathf.Epsilon) // if there is exactly 1 solution we take the x
            {
                focusCameraDistance = -b / (a * 2f);
                focus = focusCameraDistance * worldFocusDistanceFar / (worldFocusDistanceFar + focusCameraDistance - cameraFocalLength) / 1000f; 
            }
            else if (det > 0)  // if there are two solutions we take the highest value
            {
                float focusCameraDistance1 = (-b - Mathf.Sqrt(det)) / (a * 2f);
                float focusCameraDistance2 = (-b + Mathf.Sqrt(det)) / (a * 2f);

                focusCameraDistance = Mathf.Max(focusCameraDistance1, focusCameraDistance2);
                focus = focusCameraDistance * worldFocusDistanceFar / (worldFocusDistanceFar + focusCameraDistance - cameraFocalLength) / 1000f; 
            }

            float imageDistanceOnFilmPlane = focus * 1000f;
            // When there is no real root or the result is not valid, the solution falls back to
            // using only the far limit, and then only the near limit.
            if (det < 0 || imageDistanceOnFilmPlane > focusCameraDistance) //in case we didn't find a valid focus distance or the focal distance found is farther away than the lens
            {
                focusCameraDistance = (-1f) * imageDistanceOnFilmPlane * (cameraFocalLength - worldFocusDistanceFar) / (worldFocusDistanceFar - imageDistanceOnFilmPlane); //solve it using only the far distance and adjust for sensor distance
                focus = focusCameraDistance * worldFocusDistanceFar / (worldFocusDistanceFar + focusCameraDistance - cameraFocalLength) / 1000f;
                imageDistanceOnFilmPlane = focus * 1000f;
                
                //if we are still beyond the lens we start again using only the closest distance and adjust for sensor distance
                if (imageDistanceOnFilmPlane > focusCameraDistance)
                {
                    imageDistanceOnFilmPlane = Mathf.Max(focus, 0f) * 1000f;
                    focusCameraDistance = (-(imageDistanceOnFilmPlane - 2f * cameraFocalLength) * worldFocusDistanceNear - imageDistanceOnFilmPlane * cameraFocalLength) /
                                          (worldFocusDistanceNear - imageDistanceOnFilmPlane);
                    focus = focusCameraDistance * worldFocusDistanceFar /
                            (worldFocusDistanceFar + focusCameraDistance - cameraFocalLength) / 1000f;
                    imageDistanceOnFilmPlane = focus * 1000f;
                }
            }

            //CoC diameter * distance from lens * distance that we want to focus / focus range
            float N = (focusCameraDistance - cameraFocalLength) * CircleOfConfusion / cameraFocalLength;
            return PhysicalCamera.GetClampedFStop(cameraFocalLength / N);
        }

        /// <summary>
        /// Allow us to change the physical camera used as a base to start the DoF stuff from elsewhere
        /// </summary>
        protected void SetBasePhysicalCamera(PhysicalCamera physicalCamera)
        {
            _baseCameraSettings = physicalCamera;
        }
        
        /// <summary>
        /// Read on enable as the base for shutter speed, ISO and exposure; subclasses can supply a
        /// different source.
        /// </summary>
        protected virtual PhysicalCamera RetrievePhysicalCamera()
        {
            return _srpCamera.PhysicalCamera;
        }
        
        protected virtual void ApplyPhysicalCamera(PhysicalCamera physicalCamera)
        {
            _srpCamera.ChangePhysicalCamera(physicalCamera);
        }
    }
}
