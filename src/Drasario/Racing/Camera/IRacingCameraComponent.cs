/*
 * Defines the base classes for camera components. The non-generic base keeps the camera given to
 * its constructor and the racer, actor and camera transform given to Initialize. Its hooks are an
 * abstract per-frame UpdateCameraState that edits a RacingCameraState by reference, a
 * hotspot-change notification, and delta position, rotation and field-of-view queries that report
 * disabled and zero unless overridden. The generic subclass adds a typed settings object set at
 * construction, and Dispose clears every held reference.
 */
namespace Drasario.Racing.Camera
{
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Racer;
    using UnityEngine;

    /// <summary>
    /// Represents an interface for specific rationale fallback usage in camera.
    /// </summary>
    /// <remarks>
    /// Modify <see cref="IRacingCameraComponent"/> to add a new
    /// camera-related behaviour.
    /// </remarks>
    /// <typeparam name="t_settings">Type <see cref="IRacingCameraComponentSettings"/>.</typeparam>
    [System.Obsolete("Non-cinemachine is obsolete and non maintained. This class is no longer a GameObject and serialized fields have not been moved to the corresponding settings. Please use IRacingCameraCinemachineExtension instead.")]
    public abstract class IRacingCameraComponent<t_settings> : IRacingCameraComponent where t_settings : IRacingCameraComponentSettings
    {
        /// <summary>
        /// Typed through t_settings, so derived classes read their own settings type without
        /// casting.
        /// </summary>
        private t_settings _settings;
        public t_settings Settings => _settings;

        // Constructor
        public IRacingCameraComponent(t_settings settings, IRacingCamera racingCamera) : base(racingCamera)
        {
            _settings = settings;
        }

        public override void Dispose()
        {
            // Drops the settings before the base clears the racer, actor, camera and transform.
            _settings = default;
            base.Dispose();
        }
    }

    /// <summary>
    /// Represents an interface for specific rationale fallback usage in camera.
    /// </summary>
    /// <remarks>
    /// Modify <see cref="IRacingCameraComponent"/> to add a new
    /// camera-related behaviour.
    /// </remarks>
    public abstract class IRacingCameraComponent : System.IDisposable
    {
        private IRacer _racer;
        private IVehicleActor _actor;
        private IRacingCamera _racingCamera;
        private Transform _cameraTransform;

        public abstract void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState);

        public IRacer Racer => _racer;
        public IVehicleActor Actor => _actor;
        public IRacingCamera RacingCamera => _racingCamera;

        public Transform CameraTransform => _cameraTransform;

        public virtual string Name => GetType().Name;
        /// <summary>
        /// Defaults to true and is kept apart from the settings asset's own IsEnabled flag.
        /// </summary>
        public bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }

        private bool _isEnabled = true;

        // Constructor
        public IRacingCameraComponent(IRacingCamera racingCamera)
        {
            _racingCamera = racingCamera;
        }

        public virtual void Dispose()
        {
            _racingCamera = null;
            _racer = null;
            _actor = null;
            _cameraTransform = null;
        }

        /// <summary>
        /// Overrides call this first so that Actor and CameraTransform are set before they use
        /// them.
        /// </summary>
        public virtual void Initialize(RacingCameraState cameraState, IRacer racer, IVehicleActor actor, Transform cameraTransform)
        {
            _racer = racer;
            _actor = actor;
            _cameraTransform = cameraTransform;
        }

        public virtual void OnHotspotChanged()
        {
        }

        /// <summary>
        /// These defaults report enabled false with zero values, so a caller can ignore components
        /// that do not override them.
        /// </summary>
        public virtual Vector3 GetDeltaPosition(out bool enabled)
        {
            enabled = false;
            return Vector3.zero;
        }

        public virtual Vector3 GetDeltaRotation(out bool enabled)
        {
            enabled = false;
            return Vector3.zero;
        }

        public virtual float GetDeltaFOV(out bool enabled)
        {
            enabled = false;
            return 0f;
        }
    }
}
