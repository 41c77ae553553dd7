/*
 * One AR trigger icon for the vehicle interior view: it forwards new targets to its overlay
 * element and icon fader, and on click asks the accessor component to enable the interior view
 * when the icon is visible enough.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.Game.Actor;
using Drasario.Game.Rendering;
using Drasario.Game.UI;
using Drasario.Game.UI.ARSystem;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public sealed class VehicleInteriorViewTriggerAR : MonoBehaviour
    {
        [SerializeField]
        private RectTransform _rect;
        
        [SerializeField] private CanvasGroup _canvasGroup;
        /// <summary>
        /// Minimum canvas group alpha at which the trigger counts as reachable.
        /// </summary>
        [SerializeField] private float _alphaDetection = 0.1f;
        
        [SerializeField]
        private ARIconFader _arIconFader;
        
        private AROverlayElement _overlayElement;
        
        private VehicleInteriorViewAccessorUIComponent _vehicleInteriorViewAccessorUIComponent;
        
        public ARIconFader ARIconFader => _arIconFader;
        public RectTransform Rect => _rect;
        
        private void OnDestroy()
        {
            _overlayElement = null;
            _vehicleInteriorViewAccessorUIComponent = null;
        }
        
        /// <summary>
        /// Called during the accessor component's first initialization; until then, clicks are
        /// ignored and SetNewTarget only updates the fader.
        /// </summary>
        public void Initialize(VehicleInteriorViewAccessorUIComponent vehicleInteriorViewAccessorUIComponent, AROverlayElement overlayElement)
        {
            _vehicleInteriorViewAccessorUIComponent = vehicleInteriorViewAccessorUIComponent;
            _overlayElement = overlayElement;
        }
        
        /// <summary>
        /// The offset goes to the overlay element and the direction to the fader; each is skipped
        /// when absent.
        /// </summary>
        public void SetNewTarget(Transform newTransform, Vector3 targetOffset, Vector3 targetDirection)
        {
            if (_overlayElement != null) 
                _overlayElement.SetTarget(newTransform, targetOffset);

            if (_arIconFader != null) 
                _arIconFader.SetTargets(newTransform,  targetDirection);
        }
        
        /// <summary>
        /// Example: with the default 0.1, an alpha of 0.05 returns false and 0.1 returns true.
        /// </summary>
        public bool IsCameraInTriggerARZone()
        {
            return _canvasGroup.alpha >= _alphaDetection;
        }
        
        /// <summary>
        /// Preserve keeps this method from being stripped from builds.
        /// </summary>
        [Preserve]
        public void OnVehicleInteriorViewButtonClicked()
        {
            if (!IsCameraInTriggerARZone() || _vehicleInteriorViewAccessorUIComponent == null) return;
            
            _vehicleInteriorViewAccessorUIComponent.TryEnableInteriorView();
        }
    }
}
