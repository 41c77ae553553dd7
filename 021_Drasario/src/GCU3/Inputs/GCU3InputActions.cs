namespace Drasario.GCU3.Inputs {
    public partial class @GCU3InputActions : UnityEngine.InputSystem.IInputActionCollection2, System.IDisposable {
        /// <summary>
        /// Getter-only auto-property, so it can be assigned only during construction. It cannot be
        /// swapped for another asset later without rebuilding the whole wrapper.
        /// </summary>
        public UnityEngine.InputSystem.InputActionAsset asset { get; }
        /// <summary>
        /// Every map and action field is readonly, so each reference is fixed once construction
        /// ends. Code that caches one of these actions elsewhere keeps pointing at the same object
        /// for this instance's lifetime.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleProfile_default;
        /// <summary>
        /// Each vehicle profile declares the same fourteen actions in the same order: Accelerate,
        /// Brake, Steering, Handbrake, ShiftDown, ShiftUp, ChangeCamera, StopEngine, OrbitalCamera,
        /// CockpitCamera, RadioPrevious, RadioNext, StartEngine, RearCamera. Adding, renaming or
        /// removing an action in one profile without doing the same in the others breaks that
        /// symmetry. Callers that treat profiles as interchangeable then lose a field in one of
        /// them.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_RearCamera;
        /// <summary>
        /// Racing wheel profile. It holds the same action set as the default profile, so driving
        /// code can read any profile through the same fourteen names.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleRacingWheelProfile;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_RearCamera;
        /// <summary>
        /// First of five numbered gamepad profiles, all with identical action names. Code that
        /// picks a profile by its number needs all five fields, 1 through 5, to exist. A gap in the
        /// numbering would leave that index without a map.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_1;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_RearCamera;
        /// <summary>
        /// Second gamepad profile. It keeps the same action list and order as the first.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_2;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_2_RearCamera;
        /// <summary>
        /// Third gamepad profile. It keeps the same action list and order as the first.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_3;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_3_RearCamera;
        /// <summary>
        /// Fourth gamepad profile. It keeps the same action list and order as the first.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_4;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_4_RearCamera;
        /// <summary>
        /// Fifth and last numbered gamepad profile. A sixth would need its own map field and
        /// fourteen action fields, following the same pattern.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_5;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_5_RearCamera;
        /// <summary>
        /// Handheld controller profile. It is named by suffix rather than by number, so code that
        /// walks the numbered profiles 1 through 5 does not reach it.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_joycon;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_Brake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_Steering;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_Handbrake;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_ShiftUp;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_ChangeCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_OrbitalCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_StartEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_joycon_RearCamera;
        /// <summary>
        /// Menu map. Unlike the vehicle profiles it has its own, larger action set. Its names are
        /// not shared with any other map, so menu code and driving code refer to separate fields.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_UI;
        /// <summary>
        /// Several kinds of directional input are kept as separate actions: digital movement,
        /// primary and secondary directions, and the d-pad. A menu can therefore react to one
        /// source without reading the others.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_MoveDigital;
        private readonly UnityEngine.InputSystem.InputAction m_UI_PrimaryDirection;
        private readonly UnityEngine.InputSystem.InputAction m_UI_SecondaryDirection;
        private readonly UnityEngine.InputSystem.InputAction m_UI_DPadDirection;
        /// <summary>
        /// Submit, SubmitHold and SubmitLongHold are distinct actions. A tap, a hold and a long
        /// hold on the same control can each be handled on its own rather than told apart by timing
        /// in menu code.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Submit;
        private readonly UnityEngine.InputSystem.InputAction m_UI_SubmitHold;
        private readonly UnityEngine.InputSystem.InputAction m_UI_SubmitLongHold;
        /// <summary>
        /// Cancel and CancelHold follow the same split as Submit: one action for the press and one
        /// for the hold.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Cancel;
        private readonly UnityEngine.InputSystem.InputAction m_UI_CancelHold;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Resume;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Pause;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Menu;
        private readonly UnityEngine.InputSystem.InputAction m_UI_BackMenu;
        /// <summary>
        /// ZoomIn and ZoomOut sit beside a single Zoom action. Menu code can take zoom either as
        /// two separate buttons or as one combined input.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_ZoomIn;
        private readonly UnityEngine.InputSystem.InputAction m_UI_ZoomOut;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Zoom;
        /// <summary>
        /// Page and Tab each come as a Previous/Next pair. TabMove is a separate action, declared
        /// further down.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_PagePrevious;
        private readonly UnityEngine.InputSystem.InputAction m_UI_PageNext;
        private readonly UnityEngine.InputSystem.InputAction m_UI_TabPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_UI_TabNext;
        /// <summary>
        /// AlternativeMenu and AlternativeMenu2 each have a Hold companion. AlternativeMenu3 and
        /// AlternativeMenu4 have none.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenuHold;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu2;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu2Hold;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu3;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu4;
        private readonly UnityEngine.InputSystem.InputAction m_UI_RightStickPress;
        private readonly UnityEngine.InputSystem.InputAction m_UI_LeftStickPress;
        /// <summary>
        /// Field names are kept exactly as declared. Any code that looks actions up by name must
        /// match these spellings, including their letter case.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_NOREBINDABLE;
        private readonly UnityEngine.InputSystem.InputAction m_UI_DebugMenu;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AnyKey;
        private readonly UnityEngine.InputSystem.InputAction m_UI_UNUSED;
        private readonly UnityEngine.InputSystem.InputAction m_UI_TabMove;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Interact;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeAxisLeft;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeAxisRight;
        private readonly UnityEngine.InputSystem.InputAction m_UI_RewindBackward;
        private readonly UnityEngine.InputSystem.InputAction m_UI_RewindForward;
        /// <summary>
        /// Pointer input is split into PointerMove and Point. This keeps a relative movement action
        /// apart from an absolute position action, so the two can be read independently.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_PointerMove;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Point;
        /// <summary>
        /// RightClick, Click and MiddleClick are each their own action. This lets each mouse button
        /// be handled separately from Submit and Cancel.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_RightClick;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Click;
        /// <summary>
        /// ScrollWheel is its own action, separate from the zoom and page actions above.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_ScrollWheel;
        private readonly UnityEngine.InputSystem.InputAction m_UI_MiddleClick;
    }
}
