/*
 * Links a vehicle to two AR trigger icons that let the player enter the vehicle's interior view.
 * Initialize releases the previous vehicle's interior view module, then fetches and activates the
 * new one. On first use it creates the left and right AR overlay elements. Once the module is
 * initialized, either at once or through its OnInitialization event, the triggers are handed to
 * the module's accessor. TryEnableInteriorView, reached through a trigger click, starts interior
 * viewing and shows the game mode's interior view menu.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Actor;
using Drasario.Game.Camera;
using Drasario.Game.Rendering;
using Drasario.Game.UI;
using Drasario.Game.UI.ARSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleInteriorViewAccessorUIComponent : MonoBehaviour
    {
        /// <summary>
        /// Group name under which both trigger elements are added to the AR overlay.
        /// </summary>
        private const string VEHICLE_INTERIOR_VIEW_ACCESSOR_GROUP_NAME = "VehicleInteriorViewTrigger";
        
        [SerializeField]
        private AROverlay _arOverlay;
        [SerializeField]
        private VehicleInteriorViewTriggerAR _leftVehicleInteriorViewTriggerAR;
        [SerializeField]
        private VehicleInteriorViewTriggerAR _rightVehicleInteriorViewTriggerAR;
        
        /// <summary>
        /// Guards FirstInitialize so the overlay elements are created once, even when Initialize
        /// runs for several vehicles.
        /// </summary>
        private bool _firstInitializationDone;
        
        private VehicleActor _vehicleActor;
        private VehicleInteriorViewActorModule _vehicleInteriorViewActorModule;
        
        private void OnDestroy()
        {
            if (_vehicleInteriorViewActorModule != null)
            {
                _vehicleInteriorViewActorModule.OnInitialization -= OnVehicleInteriorViewActorModuleInitialized;
                _vehicleInteriorViewActorModule = null;
            }
            
            _vehicleActor = null;
        }
        
        /// <summary>
        /// The old module is unsubscribed and deactivated before switching; passing null leaves no
        /// module, so TryEnableInteriorView then returns false.
        /// </summary>
        public void Initialize(VehicleActor vehicleActor)
        {
            if (_vehicleInteriorViewActorModule != null)
                _vehicleInteriorViewActorModule.OnInitialization -= OnVehicleInteriorViewActorModuleInitialized;
            _vehicleInteriorViewActorModule?.Deactivate();

            _vehicleActor = vehicleActor;

            if (_vehicleActor == null)
            {
                _vehicleInteriorViewActorModule = null;
                return;
            }

            ((IActor)vehicleActor).TryGetFirstModule<VehicleInteriorViewActorModule>(out _vehicleInteriorViewActorModule);

            // The vehicle may lack an interior view module, in which case the field is null and
            // activation and AR setup are skipped.
            if (!_firstInitializationDone)
                FirstInitialize();

            _vehicleInteriorViewActorModule?.Activate();
            
            SetUpARs();
        }
        
        /// <summary>
        /// Returns true whenever the module starts viewing, even if the current game mode has no
        /// interior view menu module; the menu is initialized with the module before it is shown.
        /// </summary>
        public bool TryEnableInteriorView()
        {
            if (_vehicleInteriorViewActorModule == null) return false;
            
            if (_vehicleInteriorViewActorModule.TryStartViewingInterior())
            {
                if (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<VehicleInteriorViewMenuModule>(out var vehicleInteriorViewMenuModule))
                {
                    VehicleInteriorViewMenu vehicleInteriorViewMenu = ((IGameModePrefabSpawnerModule<VehicleInteriorViewMenu>)vehicleInteriorViewMenuModule).PrefabInstance;
                    
                    vehicleInteriorViewMenu.Initialize(_vehicleInteriorViewActorModule);
                    
                    ((IMenu)vehicleInteriorViewMenu).Show();
                }
                
                return true;
            }
            
            return false;
        }
        
        
        /// <summary>
        /// Adds one overlay element per trigger, tracking this transform, and passes each element
        /// back to its trigger so targets can be set later; the overlay then updates in LateUpdate.
        /// </summary>
        private void FirstInitialize()
        {
            AROverlayElement trackingLeftAROverlayElement = _arOverlay.AddARElement(_leftVehicleInteriorViewTriggerAR.Rect, transform, VEHICLE_INTERIOR_VIEW_ACCESSOR_GROUP_NAME);
            _leftVehicleInteriorViewTriggerAR.Initialize(this, trackingLeftAROverlayElement);
            
            AROverlayElement trackingRightAROverlayElement = _arOverlay.AddARElement(_rightVehicleInteriorViewTriggerAR.Rect, transform, VEHICLE_INTERIOR_VIEW_ACCESSOR_GROUP_NAME);
            _rightVehicleInteriorViewTriggerAR.Initialize(this, trackingRightAROverlayElement);
            
            _arOverlay.SetAutoUpdateMode(AROverlay.UpdateMode.LateUpdate);
            
            _firstInitializationDone = true;
        }
        
        
        /// <summary>
        /// Defers setup until the module is initialized, because the setup goes through the
        /// module's VehicleInteriorViewAccessor.
        /// </summary>
        private void SetUpARs()
        {
            if (_vehicleInteriorViewActorModule == null) return;

            if (_vehicleInteriorViewActorModule.IsInitialized)
            {
                OnVehicleInteriorViewActorModuleInitialized();
            }
            else
            {
                _vehicleInteriorViewActorModule.OnInitialization += OnVehicleInteriorViewActorModuleInitialized;
            }
        }
        
        /// <summary>
        /// Unsubscribes first so the handler runs once per subscription, then points the overlay at
        /// the main camera and lets the module's accessor configure both triggers.
        /// </summary>
        private void OnVehicleInteriorViewActorModuleInitialized()
        {
            _vehicleInteriorViewActorModule.OnInitialization -= OnVehicleInteriorViewActorModuleInitialized;
            
            _arOverlay.SetCamera(BaseSceneSingleton<CameraManager>.Instance.MainCamera);
            _vehicleInteriorViewActorModule.VehicleInteriorViewAccessor.SetupAR(_leftVehicleInteriorViewTriggerAR, _rightVehicleInteriorViewTriggerAR);
        }
    }
}
