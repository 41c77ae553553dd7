/*
 * Handles input while the camera shows a close-up of one selected building. The constructor turns
 * on the move, zoom and tab inputs and turns off touch and swipe. It also caches the current
 * PerformanceShopGameMode, which can be null, and asks it for the current workshops. The move
 * inputs are forwarded to the close-up camera when a GameModeManager and the camera both exist,
 * and zoom is further gated by CanMoveCamera. The alternative axes start a workshop-switch
 * coroutine on the shop, and cancel clears the switching state before ending the building's
 * selection. The shop holds the state these paths share: SwitchCoroutine, the original building
 * and the faded actors.
 */
using Drasario.Common;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using System.Collections;

public class MenuContextBuildingCloseUp : MenuContextBuildingSpecializedSelection
{    
    private float _delayBeforeInteract  = 1f;
    private float _startTime;
    /// <summary>
    /// A value of -1 means no workshop UID is known; both are exposed read-only below.
    /// </summary>
    private int _previousWorkshopUID = -1;
    private int _nextWorkshopUID = -1;

    public int PreviousWorkshopsUID => _previousWorkshopUID;
    public int NextWorkshopUID => _nextWorkshopUID;

    private PerformanceShopGameMode _perfShop;

    public MenuContextBuildingCloseUp(BaseUIHandler handler, IBuilding building, MenuContext ownerContext = null)
        : base(handler, building, ownerContext)
    {
        IsUsingPrimaryMove      = true;
        IsUsingSecondaryMove    = true;
        IsUsingZoomAxis         = true;
        IsUsingTab              = true;

        IsUsingTouchNavigation = false;
        IsUsingSwipeNavigation = false;

        // Current can be null, and the cancel and alternative-axis handlers check for that before
        // touching the shop.
        _perfShop = PerformanceShopGameMode.Current;
        if (null != _perfShop)
        {
            _perfShop.GetCurrentWorkshops();
        }
    }

    public override void Destroy()
    {
        // The shop reference is dropped before the base teardown runs.
        _perfShop                   = null;
        
        base.Destroy();
    }

    private void SwitchPartOpener()
    {
    }

    private void SetPartOpenersInteractable(bool interactable)
    {
    }

    //-----------------------------------------------------------------
    //-- protected methods

    private bool CanMoveCamera()
    {
        return false;
    }

    // ------------------------------------------------------------------------
    // Actions

    protected override void _OnCancel(BaseEventData eventData)
    {
        // Any running switch is stopped and the faded actors cleared before the building ends its
        // selection.
        // Like the axis handlers, this path checks _perfShop first.
        if (null != _perfShop)
        {
            UnfadeActors(_perfShop);
            // Clearing the original building means the next switch starts tracking from scratch,
            // because SwitchCar records a new original building only when this is null.
            _perfShop.WorkshopSwitchingOriginalBuilding = null;
            _perfShop.WorkshopSwitchingOriginalBuildingFadedActor = null;
            _perfShop.FadedActor = null;
        }

        // Tell the building we're done.
        _building.EndSelection();

        // Playes the same sound as normaly fail
        BaseSceneSingleton<UISoundManagerFMOD, SingletonNotAutoCreatable>.Instance.PlayUIAction(UISoundAction.ActionWrong);
        // The base cancel runs last, after the building has ended its selection.
        base._OnCancel(eventData);
    }

    protected override void _OnAlternativeMenu2(BaseEventData eventData)
    {
        base._OnAlternativeMenu2(eventData);
    }

    public override void OnContextPushed()
    {
        base.OnContextPushed();
        // Unscaled time keeps this start stamp independent of Time.timeScale.
        _startTime = Time.unscaledTime;
    }

    public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
    {
        base.OnMenuHasFocus(focusInfos);

        // Part openers are enabled after the base gains focus, and on focus loss they are disabled
        // before the base runs, mirroring this order.
        SetPartOpenersInteractable(true);
    }

    public override void OnMenuLostFocus(MenuContextFocusInfos focusInfos = null)
    {
        SetPartOpenersInteractable(false);
        base.OnMenuLostFocus(focusInfos);
    }

    protected override void _OnPrimaryMove(AxisEventData eventData)
    {
        // Without a GameModeManager instance the stick input is dropped.
        if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance == false)
        {
            return;
        }

        // For workshop-like buildings, and when there is no building, the primary stick is left to
        // UI navigation instead of moving the camera.
        if (IsPrimaryMoveRequiredForUINavigation())
        {
            return;
        }

        // Both the close-up building and its camera must exist before anything is forwarded.
        if (null == CameraCloseUpBuilding || null == CameraCloseUpBuilding.CameraCloseUp)
        {
            return;
        }

        CameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestMove(eventData);
    }

    /// <summary>
    /// There is no UI-navigation check here, so the secondary stick reaches the camera for every
    /// building type, through the same OnGamepadRequestMove as the primary stick.
    /// </summary>
    protected override void _OnSecondaryMove(AxisEventData eventData)
    {
        if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance == false)
        {
            return;
        }

        if (null == CameraCloseUpBuilding || null == CameraCloseUpBuilding.CameraCloseUp)
        {
            return;
        }

        CameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestMove(eventData);
    }

    protected override void _OnZoom(AxisEventData eventData)
    {
        if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance == false)
        {
            return;
        }

        // As written, CanMoveCamera returns false, so zoom requests stop at this point.
        if (!CanMoveCamera())
        {
            return;
        }

        if (null == CameraCloseUpBuilding || null == CameraCloseUpBuilding.CameraCloseUp)
        {
            return;
        }

        CameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestZoom(eventData);
    }

    protected override void _OnAlternativeAxisRight(BaseEventData eventData)
    {
        // A switch needs a shop and the WorkshopSwitching permission. A switch already running is
        // stopped and its faded actors cleared first, so SwitchCoroutine holds at most one switch.
        // The base handler runs in every case.
        if (null != _perfShop && _perfShop.HasPermissions(PermissionFlags.WorkshopSwitching))
        {
            if (_perfShop.SwitchCoroutine != null)
            {
                UnfadeActors(_perfShop);
            }
            // The right axis steps with IncrementBuildingIndex, while the left axis passes
            // DecrementBuildingIndex instead.
            _perfShop.SwitchCoroutine = CoroutineManager.Start(WorkshopSwitchCar(_perfShop, IncrementBuildingIndex));
        }

        base._OnAlternativeAxisRight(eventData);
    }

    protected override void _OnAlternativeAxisLeft(BaseEventData eventData)
    {
        if (null != _perfShop && _perfShop.HasPermissions(PermissionFlags.WorkshopSwitching))
        {
            if (_perfShop.SwitchCoroutine != null)
            {
                UnfadeActors(_perfShop);
            }
            _perfShop.SwitchCoroutine = CoroutineManager.Start(WorkshopSwitchCar(_perfShop, DecrementBuildingIndex));
        }

        base._OnAlternativeAxisLeft(eventData);
    }

    //-----------------------------------------------------------------
    //-- private methods

    protected bool IsPrimaryMoveRequiredForUINavigation()
    {
        // A null building counts as needing UI navigation, so the primary stick never moves the
        // camera without a building.
        if (_building == null
            || _building is BuildingWorkshop
            || _building is PaintWorkshop
            || _building is RepairWorkshop
            || _building is BuildingHiringCenter)
        {
            return true;
        }

        return false;
    }

    private IEnumerator WorkshopSwitchCar(PerformanceShopGameMode perfShop, System.Func<int, int, int> buildingIndexModifierFunc)
    {
        yield return null;
    }

    /// <summary>
    /// Increment building index. returns 0 if index goes above workshops count
    /// </summary>
    /// <param name="buildingIndex">index of building</param>
    /// <param name="workshopsCount">total workshops count</param>
    /// <returns>buildingIndex + 1 modulo workshopsCount</returns>
    private int IncrementBuildingIndex(int buildingIndex, int workshopsCount)
    {
        // Wraps forward: index 4 with 5 workshops gives 5 mod 5 = 0.
        return MathHelper.PositiveModulo((buildingIndex + 1), workshopsCount);
    }

    /// <summary>
    /// Reduce building index by one. returns workshopsCount - 1 if index goes below 0
    /// </summary>
    /// <param name="buildingIndex">index of building</param>
    /// <param name="workshopsCount">total workshops count</param>
    /// <returns>buildingIndex - 1 modulo workshopsCount</returns>
    private int DecrementBuildingIndex(int buildingIndex, int workshopsCount)
    {
        // Wraps backward: index 0 with 5 workshops gives -1, which the positive modulo turns into
        // 4.
        return MathHelper.PositiveModulo((buildingIndex - 1), workshopsCount);
    }

    private void SwitchCar(PerformanceShopGameMode perfShop, BuildingWorkshop currentWorkshop, BuildingWorkshop targetWorkshop, Drasario.Game.Actor.IActor currentWorkshopCar)
    {
        // The target's car is read before any DockedActor is cleared, so it is not lost by the
        // undocking below.
        Drasario.Racing.Actor.VehicleActor.VehicleActor targetWorkshopCar = targetWorkshop.DockedActor;

        // Disconnect car from current workshop
        currentWorkshop.DockedActor = null;

        // Track the first building selected, if this is the first to be tracked
        if (perfShop.WorkshopSwitchingOriginalBuilding == null)
        {
            perfShop.WorkshopSwitchingOriginalBuilding = currentWorkshop;
        }
        // if its NOT the first building tracked (aka original building), then what we see is the initial workshop
        // (from WorkshopSwitchingOriginalBuilding clear and setting the "Currentworkshop" to the original workshop)
        else if(perfShop.WorkshopSwitchingOriginalBuilding != targetWorkshop &&
                perfShop.WorkshopSwitchingOriginalBuilding != currentWorkshop)
        {
            // Trace: if A was the first building switched from and the switch now goes from B to
            // C, A matches neither of them, so A's car is undocked and A stands in as the current
            // workshop.
            BuildingWorkshop currentOriginalBuilding = _perfShop.WorkshopSwitchingOriginalBuilding;

            // Disconnect car from original workshop
            currentOriginalBuilding.DockedActor = null;

            // make the first changed building the current building (so the vehicle that was changed will appear in the new workshop)
            currentWorkshop = currentOriginalBuilding;
        }
        // Disconnect car from target workshop
        if (targetWorkshopCar != null)
        {
            // The target is undocked only when it held a car.
            targetWorkshop.DockedActor      = null;
        }
    }

    private void UnfadeActors(PerformanceShopGameMode perfShop)
    {
        // The coroutine is stopped before the faded actors are cleared, so the running switch
        // cannot touch them afterwards.
        CoroutineManager.Stop(perfShop.SwitchCoroutine);
        if (perfShop.FadedActor != null)
        {
            perfShop.FadedActor = null;
        }
        if (perfShop.WorkshopSwitchingOriginalBuildingFadedActor != null)
        {
            perfShop.WorkshopSwitchingOriginalBuildingFadedActor = null;
        }

        // Clearing the handle lets the axis handlers treat the next press as a fresh switch.
        perfShop.SwitchCoroutine = null;
    }
}
