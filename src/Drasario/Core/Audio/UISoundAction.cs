namespace Drasario.Core.Audio
{
    /// <summary>
    /// Explicit values keep sound mappings stable; None stays at 31, later actions follow it.
    /// </summary>
    public enum UISoundAction
    {
        /// <summary>
        /// Confirms a positive action.
        /// </summary>
        ActionValid = 0,                         /* Valide a positive action */
        ActionWrong = 1,                         /* Can't do an action */
        Locked = 2,                              /* The item is locked */
        /// <summary>
        /// Confirms a negative action.
        /// </summary>
        ActionRelease = 3,                       /* Valide a negative action */
        SlideIn = 4,
        SlideOut = 5,
        Congratulations = 6,
        TxtInfoSlideIn = 7,                     /* notify the player that something happend */
        TxtInfoSlideOut = 8,                    /* notify the player that something happend */
        Navigation = 9,
        TabChange = 10,                          /* Use this when user change tabs */
        Back = 11,
        Next = 12,
        WindowsIn = 13,                         /* Window open */
        WindowsOut = 14,                        /* Window close */
        FadeIn = 15,                            /* Transition FadeIn */
        FadeOut = 16,                           /* Transition FadeOut */
        Catch = 17,                             /* Select attachment in motor builder */
        Release = 18,                           /* Deselect attachment  in motor builder */
        ZoomIn = 19,                             /* ZoomIn */
        ZoomOut = 20,                            /* ZoomOut */
        HoldGaugeUp = 21,
        HoldGaugeDown = 22,
        StartMainMode = 23,
        MoveFastCamera = 24,
        StartGameMode = 25,
        /// <summary>
        /// A new action has become possible.
        /// </summary>
        ActionPossible = 26,                        /* A new action is possible */
        ActionImpossible = 27,
        GridMove = 28,
        Hover = 29,
        Navigation2 = 30,
        /// <summary>
        /// Means no sound.
        /// </summary>
        None = 31,
        BackHomeMenu = 32,
        BuildingActionCancelTry = 33,
        BuildingBack = 34,
        BuildingCancel = 35,
        BuildingConstruct = 36,
        BuildingDeployedCancel = 37,
        BuildingDrop = 38,
        BuildingLifted = 39,
        BuildingPickup = 40,
        BuildingPlaced = 41,
        BuildingPositionned = 42,
        BuildingRotate = 43,
        Car_DockSpaceClosed = 44,
        Car_DockSpaceDropped = 45,
        Car_DockSpaceFocused = 46,
        Car_DockSpaceLifted = 47,
        Car_DockSpaceLockedDown = 48,
        Car_DockSpaceUnfocused = 49,
        ClosePopup = 50,
        Drop = 51,
        Error = 52,
        MENU_OPEN_S = 53,
        MenuSelection = 54,
        OkCoach = 55,
        OpenCarSelectionMenu = 56,
        Popup = 57,
        Randomize = 58,
        SELECT = 59,
        UIError = 60,
        UI_CREDITS_FULLY_VIEWED = 61,
        VehicleLaunchToMenu = 62,
        MenuValueChange = 63,                   /* An option selector's value changes */
    }
}
