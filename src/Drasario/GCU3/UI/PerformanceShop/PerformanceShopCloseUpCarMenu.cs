/*
 * Keeps the close-up car menu's two UI components, the part opener and the interior view accessor,
 * in step with the car parked in the context's building dock. Initialize takes the menu context,
 * subscribes to the dock's DockedActorChanged event and sets both components up with the current
 * docked actor. After that, each change of docked actor sets them up again through
 * OnDockedActorChanged. _subscribedDock records which dock holds the handler, so Initialize and
 * OnDestroy remove it from that same dock. Hide resets the part opener before the base hide.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Game.Actor;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.Input;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using UnityEngine.Events;


namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class PerformanceShopCloseUpCarMenu : IEdgeBarsMenu<PerformanceShopCloseUpCarMenuContext>
    {
        /// <summary>
        /// Assigned in the inspector and used without a null check by Initialize, Hide and
        /// OnDockedActorChanged, so it must be set before any of them runs.
        /// </summary>
        [SerializeField] PartOpenerUIComponent _partOpenerUIComponenet;
        [SerializeField] VehicleInteriorViewAccessorUIComponent _vehicleInteriorViewAccessorUIComponent;

        [Header("Camera Drag Handler")] [SerializeField]
        private float _dragMoveSensitivity = 10;

        [SerializeField] private float _dragZoomSensitivity = 0.05f;

        /// <summary>
        /// Exposed so the context can call OpenPart on it when the alternative-menu input fires.
        /// </summary>
        public PartOpenerUIComponent PartOpenerUIComponenet =>
            _partOpenerUIComponenet;

        public VehicleInteriorViewAccessorUIComponent VehicleInteriorViewAccessorUIComponent =>
            _vehicleInteriorViewAccessorUIComponent;

        /// <summary>
        /// Set by Initialize only when MenuContext is this context type, and cleared in OnDestroy.
        /// </summary>
        private PerformanceShopCloseUpCarMenuContext _context;
        /// <summary>
        /// The dock that currently holds OnDockedActorChanged, or null when none does. It is kept
        /// apart from _context.BuildingCarDock so the handler is removed from the dock it was added
        /// to, even if the context later points at another dock.
        /// </summary>
        private BuildingCarDock _subscribedDock;

        #region Unity Callback
        protected override void OnDestroy()
        {
            // A subscription is only made after Initialize has found a context, so a null context
            // means there is nothing to remove.
            if (_context is not null)
            {
                UnsubscribeFromDock();
                _context = null;
            }
            base.OnDestroy();
        }
        #endregion
        
        public void Initialize()
        {
            UnsubscribeFromDock();

            // If MenuContext is of another type, _context keeps its previous value, which is null
            // on the first call.
            if (this.MenuContext is PerformanceShopCloseUpCarMenuContext)
            {
                _context = this.MenuContext as PerformanceShopCloseUpCarMenuContext;
            }

            // When there is no dock, the earlier subscription stays removed and neither component
            // is set up again.
            if (_context is not null && _context.BuildingCarDock != null)
            {
                // Any earlier subscription, to this dock or an earlier one, was removed above, so
                // repeated calls keep a single subscription.
                _subscribedDock = _context.BuildingCarDock;
                _subscribedDock.DockedActorChanged += OnDockedActorChanged;
                // The components get the current actor at once, so they match the parked car
                // without waiting for a later change event.
                _partOpenerUIComponenet.Initialize(_context.BuildingCarDock.DockedActor);
                _vehicleInteriorViewAccessorUIComponent.Initialize(_context.BuildingCarDock.DockedActor);
            }
        }

        public override void Hide()
        {
            // The part opener is reset before the base Hide runs, so no part is left open while
            // the menu is hidden.
            _partOpenerUIComponenet.CloseAllParts();
            _partOpenerUIComponenet.DisableARs();

            base.Hide();
        }
        
        #region Car Menu
        private void UnsubscribeFromDock()
        {
            if (_subscribedDock != null)
            {
                // Removing the same method group matches the delegate added in Initialize.
                _subscribedDock.DockedActorChanged -= OnDockedActorChanged;
                _subscribedDock = null;
            }
        }

        /// <summary>
        /// Runs from the dock's DockedActorChanged event for as long as this menu is subscribed.
        /// </summary>
        private void OnDockedActorChanged(IActor actor)
        {
            // Any actor that is not a VehicleActor becomes null here. Both the part opener and
            // the interior view accessor are refreshed.
            VehicleActor vehicleActor = actor as VehicleActor;
            _partOpenerUIComponenet.Initialize(vehicleActor);
            _vehicleInteriorViewAccessorUIComponent.Initialize(vehicleActor);
        }
        #endregion
    }
}
