namespace Drasario.Core.Audio
{
    /// <summary>
    /// Explicit values keep sound mappings stable; None is last at 31.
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
    }
}
