namespace Drasario.Racing.Camera
{
    using UnityEngine;

    /// <summary>
    /// Component settings representation for IRacingCameraComponent.cs
    /// </summary>
    public abstract class IRacingCameraComponentSettings : ScriptableObject
    {
        [SerializeField] bool _isEnabled = true;

        // Activate or deactivate extension behaviour (it still being updated in component manager)
        public virtual bool IsEnabled { get => _isEnabled; set => _isEnabled = value; }

        [SerializeField] bool _debug = false;
        public bool Debug => _debug;


        /// <summary>
        /// Implementations here return null, so callers must handle a missing component.
        /// </summary>
        public abstract IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera);

        public virtual void OnHotspotChanged()
        {
        }

        public virtual void EnableDebug()
        {
            _debug = true;
        }
        
        public virtual void DisableDebug()
        {
            _debug = false;
        }
    }
}
