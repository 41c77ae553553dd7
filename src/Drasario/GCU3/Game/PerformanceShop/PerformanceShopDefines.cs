/*
 * Declares the value lists shared by the performance shop code: UI areas, vehicle tips, placement
 * actions and how placement ends, placement intent, spot occupation, rotation direction and pivot,
 * selection camera and navigation policies, startup phases and travel interruptions.
 * PermissionFlags and ProgressionFlags are Flags bit masks that are combined with OR and tested
 * with AND; the other enums hold single values. WorkshopInfos pairs a part lock status with a
 * required workshop level.
 */
using JetBrains.Annotations;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    using GCU3.UI.PerformanceShop;

    public enum UI
    {
        BuildPanel,
        Header,
        GauthIcon,
        Warehouse,
        Workshop,
        ParkingCar,
        RaceSelection
    }
    
    public enum VehicleTips
    {
        Purchase_NeedPlace = 0,
        Repair_Full = 1,
        Vehicle_Broken = 2,
        Vehicule_CurrentRepair = 3,
    }

    public enum PlacementAction : int
    {
        Validate,
        Cancel,
        Rotate,
        RotateClockWise,
        RotateCounterClockWise,
        StoreInInventory,

        /// <summary>
        /// Count equals the number of members above it, 6 here, so new actions must go above it to
        /// keep that true.
        /// </summary>
        Count,
    }

    public enum PlacementEndType : int
    {
        None,
        Success,
        UserCancel,
        SequencePop,

        /// <summary>
        /// Count is 4, the number of end types declared above it.
        /// </summary>
        Count
    }

    public enum PlacementIntention : int
    {
        Construction,
        Deployment,
        Move
    }

    public enum RuntimeSpotOccupation : int
    {
        Empty,
        Occupied,
        Reserved
    }

    public enum RotationWay
    {
        ClockWise,
        CounterClockWise
    }

    public enum RotationPivot
    {
        BuildingCenter,
        UIAnchor
    }
    
    [System.Flags]
    public enum PermissionFlags
    {
        /// <summary>
        /// SeeOnly is 0, so it grants nothing, and HasFlag(SeeOnly) is true for any value.
        /// </summary>
        SeeOnly = 0,
        
        CloseUpParkedCars = 1 << 0,
        CloseUpPimpedCars = 1 << 1,
        
        AddBuildings = 1 << 2,
        DisassembleBuildings = 1 << 3,
        SelectBuildings = 1 << 4,
        UnselectBuildings = 1 << 5,
        
        ReturnToMap = 1 << 6,
        
        UpgradeBuildings = 1 << 7,
        MoveBuildings = 1 << 8,

        MoveEngineers = 1 << 9,
        MoveCars = 1 << 10,
        
        HireEngineers = 1 << 11,
        PimpVehicles = 1 << 12,
        RepairVehicles = 1 << 13,

        FastTrackBuildings = 1 << 14,
        FastTrackVehicles = 1 << 15,
        FastTrackRepair = 1 << 16,
        CancelWorkInProgress = 1 << 17,

        ShowWorkInProgressUI = 1 << 18,
        ShowSelectionContextualUI = 1 << 19,
        ReplaceEngineers = 1 << 20,
        
        DepositToWarehouse = 1 << 21,
        WithdrawFromWarehouse = 1 << 22,
        
        ShowSoftCurrencyRecruits = 1 << 23,
        
        CanCancelBuildingPlacement = 1 << 24,
        
        CanOpenIncentivePopup = 1 << 25,

        CollectPendingRewards = 1 << 26,
        UnlockBuildingRanks = 1 << 27,
        EnableSocialEngineers = 1 << 28,
        WorkshopSwitching = 1 << 29,
        OfferMaintenanceOnBrandNewParts = 1 << 30,
        /// <summary>
        /// Bit 31 is the int sign bit, so unchecked is needed and CanEnterEdition on its own is a
        /// negative number.
        /// </summary>
        CanEnterEdition = unchecked((int)0x80000000),
        
        /// <summary>
        /// Everything is 0x7FFFFFFF, bits 0 to 30, so it holds every permission except
        /// CanEnterEdition.
        /// </summary>
        Everything = ~unchecked((int)0x80000000),
    }
    
    [System.Flags]
    public enum ProgressionFlags
    {
        None = 0,

        WarehouseOpened = 1 << 0,
        /// <summary>
        /// All is -1, with every bit set, so it also covers flags added later.
        /// </summary>
        All = -1
    }

    public enum SelectionCameraPolicy
    {
        None,
        CloseUp,
        PutInComfortZone,
        Specific
    }
    
    public enum SelectionNameAndBrandPolicy
    {
        None,
        Show
    }
    
    public enum SelectionNavigationPolicy
    {
        Open,
        Locked,
        Back_OutsideSelfCar,
        Back
    }

    public enum SelectionStatisticsPolicy
    {
        None,
        Overlay,
        World
    }

    [UsedImplicitly]
    internal struct WorkshopInfos
    {
        public GCU3.UI.PerformanceShop.VehiclePartItemDataElement.VehiclePartLockStatus VehiclePartLockStatus;
        public int RequiredWorkshopLevel;
    }
    
    /// <summary>
    /// Phases are numbered 0 to 2, so they can be compared with &lt; and &gt;.
    /// </summary>
    public enum StartupStatePhase : int { Created = 0, PreStarted = 1, Started = 2 }

    public enum TravelStepNavInterruption
    {
        None,
        SinceBeginning,
        Differed
    }
}
