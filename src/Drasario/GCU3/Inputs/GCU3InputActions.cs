/*
 * Wraps one InputActionAsset that is parsed from an embedded JSON description, and exposes its
 * nine action maps and their actions as cached fields. The constructor builds a fresh asset, then
 * resolves each map by name and each action within that map, so every field belongs to this
 * instance's asset alone. Eight vehicle maps share one fourteen-action layout, and the UI map
 * carries forty-four actions of its own. The other members forward straight to the asset, so
 * enabling, masking, device filtering and lookups act on all nine maps together. Nothing fires
 * until Enable is called, and Dispose destroys the asset that every cached field points into.
 */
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
        /// <summary>
        /// Brake is declared with type Value in every vehicle map, like Accelerate and Steering. It
        /// therefore reports a continuous amount rather than a single press. The eleven actions
        /// after Steering are all Button actions.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Brake;
        /// <summary>
        /// Steering is the third and last Value action in each profile. For a Value action the
        /// Input System follows the most actuated bound control and runs an initial state check
        /// when enabled, so an input already held away from rest is picked up without waiting for
        /// it to move.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Steering;
        /// <summary>
        /// From Handbrake on, every vehicle action is a Button, which triggers from the press point
        /// of its bound control rather than passing on a continuous value.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_Handbrake;
        /// <summary>
        /// ShiftDown and ShiftUp are separate Button actions. Nothing in this class links the two
        /// or keeps a current gear; it only exposes the two actions.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_ShiftDown;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_ShiftUp;
        /// <summary>
        /// ChangeCamera sits beside three view-specific camera actions in every vehicle map:
        /// OrbitalCamera, CockpitCamera and RearCamera. Bindings can therefore target the general
        /// camera action or one named view on its own.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_ChangeCamera;
        /// <summary>
        /// StopEngine and StartEngine are two independent Button actions. In the shared order
        /// StopEngine is eighth and StartEngine thirteenth. That order is the same in the JSON, in
        /// these field blocks and in the constructor lookups.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_StopEngine;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_OrbitalCamera;
        /// <summary>
        /// RadioPrevious and RadioNext form a Previous/Next pair of Buttons, the same pattern the
        /// UI map uses for pages and tabs.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_CockpitCamera;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_RadioPrevious;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_RadioNext;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_StartEngine;
        /// <summary>
        /// RearCamera closes the fourteen-action block. An action appended to a profile would need
        /// a matching entry in three places: the JSON, this field block and that profile's
        /// constructor block.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleProfile_default_RearCamera;
        /// <summary>
        /// Racing wheel profile. It holds the same action set as the default profile, so driving
        /// code can read any profile through the same fourteen names.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleRacingWheelProfile;
        /// <summary>
        /// The racing wheel map keeps Accelerate as a Value action, so its reading stays continuous
        /// here just as in the gamepad maps.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_Accelerate;
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_Brake;
        /// <summary>
        /// Steering in this map has the same Value type as in the other seven vehicle maps. The
        /// JSON gives no action in any map a processor or interaction, so no map-specific handling
        /// comes from this declaration.
        /// </summary>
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
        /// <summary>
        /// Each map owns separate InputAction objects. This RearCamera and the default profile's
        /// RearCamera can be enabled, rebound and read independently even though they share a name.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleRacingWheelProfile_RearCamera;
        /// <summary>
        /// First of five numbered gamepad profiles, all with identical action names. Code that
        /// picks a profile by its number needs all five fields, 1 through 5, to exist. A gap in the
        /// numbering would leave that index without a map.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_1;
        /// <summary>
        /// Gamepad profile 1 is the third map in the JSON. Reading another profile's field by
        /// mistake returns that profile's state and raises no error, because every profile has a
        /// valid action under every name.
        /// </summary>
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
        /// <summary>
        /// Same closing action as in the profiles above. The fourteen gamepad-1 fields are filled
        /// by the constructor block that starts with the VehicleGamepadProfile_1 map lookup.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_VehicleGamepadProfile_1_RearCamera;
        /// <summary>
        /// Second gamepad profile. It keeps the same action list and order as the first.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputActionMap m_VehicleGamepadProfile_2;
        /// <summary>
        /// Gamepad profile 2 is the fourth map in the JSON. Its fields are resolved only from the
        /// map stored in m_VehicleGamepadProfile_2, never from the asset as a whole.
        /// </summary>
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
        /// <summary>
        /// Gamepad profile 3 is the fifth map in the JSON. Like every vehicle profile it declares
        /// Accelerate, Brake and Steering as Value and the rest as Button.
        /// </summary>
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
        /// <summary>
        /// Gamepad profile 4 is the sixth map in the JSON. Its fields follow the shared
        /// fourteen-action order.
        /// </summary>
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
        /// <summary>
        /// Gamepad profile 5 is the seventh map in the JSON, after profiles 1 through 4.
        /// </summary>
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
        /// <summary>
        /// The joycon map is the eighth and last vehicle map in the JSON, placed after gamepad
        /// profile 5 and before UI. Its action list is the same fourteen entries with the same
        /// types.
        /// </summary>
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
        /// <summary>
        /// Last vehicle action field. The UI map's fields that follow share no names with the
        /// vehicle maps.
        /// </summary>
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
        /// <summary>
        /// PrimaryDirection is a Value action like MoveDigital, SecondaryDirection and
        /// DPadDirection. All four directional UI actions report a continuous value rather than a
        /// press.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_PrimaryDirection;
        private readonly UnityEngine.InputSystem.InputAction m_UI_SecondaryDirection;
        /// <summary>
        /// DPadDirection is the last of the four directional Value actions at the head of the UI
        /// map.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_DPadDirection;
        /// <summary>
        /// Submit, SubmitHold and SubmitLongHold are distinct actions. A tap, a hold and a long
        /// hold on the same control can each be handled on its own rather than told apart by timing
        /// in menu code.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Submit;
        /// <summary>
        /// SubmitHold and SubmitLongHold are plain Button actions in the JSON with no interaction
        /// attached. Nothing declared here gives either one a hold duration.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_SubmitHold;
        /// <summary>
        /// SubmitLongHold is the third action of the Submit group and the seventh in the UI map's
        /// JSON order.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_SubmitLongHold;
        /// <summary>
        /// Cancel and CancelHold follow the same split as Submit: one action for the press and one
        /// for the hold.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Cancel;
        /// <summary>
        /// CancelHold, like SubmitHold, is a Button in the JSON with no interaction. Any hold
        /// timing that sets it apart from Cancel is not part of this declaration.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_CancelHold;
        /// <summary>
        /// Resume and Pause are separate Buttons. One control can be bound to each, or the same
        /// control to both.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Resume;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Pause;
        /// <summary>
        /// Menu and BackMenu are separate Button actions, so opening a menu and backing out of one
        /// can be bound and read on their own.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Menu;
        private readonly UnityEngine.InputSystem.InputAction m_UI_BackMenu;
        /// <summary>
        /// ZoomIn and ZoomOut sit beside a single Zoom action. Menu code can take zoom either as
        /// two separate buttons or as one combined input.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_ZoomIn;
        /// <summary>
        /// ZoomOut is a Button like ZoomIn.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_ZoomOut;
        /// <summary>
        /// Zoom is the only zoom action of type Value. The other two are Buttons.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Zoom;
        /// <summary>
        /// Page and Tab each come as a Previous/Next pair. TabMove is a separate action, declared
        /// further down.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_PagePrevious;
        /// <summary>
        /// PageNext and PagePrevious are both Buttons and are resolved one after the other in the
        /// constructor, matching their JSON order.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_PageNext;
        private readonly UnityEngine.InputSystem.InputAction m_UI_TabPrevious;
        /// <summary>
        /// TabNext ends the Previous/Next block. TabMove, a Value action later in the map, is
        /// resolved separately.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_TabNext;
        /// <summary>
        /// AlternativeMenu and AlternativeMenu2 each have a Hold companion. AlternativeMenu3 and
        /// AlternativeMenu4 have none.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu;
        /// <summary>
        /// The Hold companion sits right after its base action in the JSON, so AlternativeMenu,
        /// AlternativeMenuHold, AlternativeMenu2 and AlternativeMenu2Hold appear in that order.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenuHold;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu2;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu2Hold;
        /// <summary>
        /// AlternativeMenu3 and AlternativeMenu4 are plain Buttons that follow the two menu/hold
        /// pairs.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu3;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeMenu4;
        /// <summary>
        /// RightStickPress and LeftStickPress are Button actions in the UI map, apart from any
        /// directional Value action.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_RightStickPress;
        private readonly UnityEngine.InputSystem.InputAction m_UI_LeftStickPress;
        /// <summary>
        /// Field names are kept exactly as declared. Any code that looks actions up by name must
        /// match these spellings, including their letter case.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_NOREBINDABLE;
        /// <summary>
        /// DebugMenu is an ordinary Button in the JSON. Nothing in this class enables or disables
        /// it apart from the rest of the UI map.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_DebugMenu;
        /// <summary>
        /// AnyKey is a Button with no bindings in the JSON. It responds only to controls bound to
        /// it afterwards.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_AnyKey;
        /// <summary>
        /// Resolved with throwIfNotFound like every other action. Removing it from the JSON while
        /// keeping its lookup makes construction throw.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_UNUSED;
        /// <summary>
        /// TabMove is a Value action, unlike the TabPrevious and TabNext Buttons.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_TabMove;
        private readonly UnityEngine.InputSystem.InputAction m_UI_Interact;
        /// <summary>
        /// AlternativeAxisLeft and AlternativeAxisRight are both Value actions and report
        /// continuous readings.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeAxisLeft;
        private readonly UnityEngine.InputSystem.InputAction m_UI_AlternativeAxisRight;
        /// <summary>
        /// RewindBackward and RewindForward are Button actions declared as a pair.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_RewindBackward;
        private readonly UnityEngine.InputSystem.InputAction m_UI_RewindForward;
        /// <summary>
        /// Pointer input is split into PointerMove and Point. This keeps a relative movement action
        /// apart from an absolute position action, so the two can be read independently.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_PointerMove;
        /// <summary>
        /// Point is PassThrough. Every change from a bound control is delivered as performed,
        /// without the Value type's choice of a single most actuated control.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Point;
        /// <summary>
        /// RightClick, Click and MiddleClick are each their own action. This lets each mouse button
        /// be handled separately from Submit and Cancel.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_RightClick;
        /// <summary>
        /// Click, RightClick and MiddleClick are all Buttons. ScrollWheel, declared between Click
        /// and MiddleClick in the JSON, is PassThrough.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_Click;
        /// <summary>
        /// ScrollWheel is its own action, separate from the zoom and page actions above.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_ScrollWheel;
        /// <summary>
        /// MiddleClick is the forty-fourth and last UI action, both in the JSON and in the
        /// constructor's lookups.
        /// </summary>
        private readonly UnityEngine.InputSystem.InputAction m_UI_MiddleClick;

        /// <summary>
        /// Builds the asset from its JSON form (the maps and their actions; the bindings are set
        /// by the rebinding save data and the player input asset) and caches every map and action.
        /// </summary>
        public @GCU3InputActions()
        {
            // Each construction parses the JSON into a new asset, so two wrapper instances never
            // share action objects. The JSON lists nine maps in a fixed order and declares no
            // bindings and no control schemes.
            asset = UnityEngine.InputSystem.InputActionAsset.FromJson(@"{
    ""name"": ""GCU3InputActions"",
    ""maps"": [
        {""name"": ""VehicleProfile_default"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleRacingWheelProfile"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleGamepadProfile_1"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleGamepadProfile_2"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleGamepadProfile_3"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleGamepadProfile_4"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleGamepadProfile_5"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""VehicleGamepadProfile_joycon"", ""actions"": [{""name"": ""Accelerate"", ""type"": ""Value""},{""name"": ""Brake"", ""type"": ""Value""},{""name"": ""Steering"", ""type"": ""Value""},{""name"": ""Handbrake"", ""type"": ""Button""},{""name"": ""ShiftDown"", ""type"": ""Button""},{""name"": ""ShiftUp"", ""type"": ""Button""},{""name"": ""ChangeCamera"", ""type"": ""Button""},{""name"": ""StopEngine"", ""type"": ""Button""},{""name"": ""OrbitalCamera"", ""type"": ""Button""},{""name"": ""CockpitCamera"", ""type"": ""Button""},{""name"": ""RadioPrevious"", ""type"": ""Button""},{""name"": ""RadioNext"", ""type"": ""Button""},{""name"": ""StartEngine"", ""type"": ""Button""},{""name"": ""RearCamera"", ""type"": ""Button""}]},
        {""name"": ""UI"", ""actions"": [{""name"": ""MoveDigital"", ""type"": ""Value""},{""name"": ""PrimaryDirection"", ""type"": ""Value""},{""name"": ""SecondaryDirection"", ""type"": ""Value""},{""name"": ""DPadDirection"", ""type"": ""Value""},{""name"": ""Submit"", ""type"": ""Button""},{""name"": ""SubmitHold"", ""type"": ""Button""},{""name"": ""SubmitLongHold"", ""type"": ""Button""},{""name"": ""Cancel"", ""type"": ""Button""},{""name"": ""CancelHold"", ""type"": ""Button""},{""name"": ""Resume"", ""type"": ""Button""},{""name"": ""Pause"", ""type"": ""Button""},{""name"": ""Menu"", ""type"": ""Button""},{""name"": ""BackMenu"", ""type"": ""Button""},{""name"": ""ZoomIn"", ""type"": ""Button""},{""name"": ""ZoomOut"", ""type"": ""Button""},{""name"": ""Zoom"", ""type"": ""Value""},{""name"": ""PagePrevious"", ""type"": ""Button""},{""name"": ""PageNext"", ""type"": ""Button""},{""name"": ""TabPrevious"", ""type"": ""Button""},{""name"": ""TabNext"", ""type"": ""Button""},{""name"": ""AlternativeMenu"", ""type"": ""Button""},{""name"": ""AlternativeMenuHold"", ""type"": ""Button""},{""name"": ""AlternativeMenu2"", ""type"": ""Button""},{""name"": ""AlternativeMenu2Hold"", ""type"": ""Button""},{""name"": ""AlternativeMenu3"", ""type"": ""Button""},{""name"": ""AlternativeMenu4"", ""type"": ""Button""},{""name"": ""RightStickPress"", ""type"": ""Button""},{""name"": ""LeftStickPress"", ""type"": ""Button""},{""name"": ""NOREBINDABLE"", ""type"": ""Button""},{""name"": ""DebugMenu"", ""type"": ""Button""},{""name"": ""AnyKey"", ""type"": ""Button""},{""name"": ""UNUSED"", ""type"": ""Button""},{""name"": ""TabMove"", ""type"": ""Value""},{""name"": ""Interact"", ""type"": ""Button""},{""name"": ""AlternativeAxisLeft"", ""type"": ""Value""},{""name"": ""AlternativeAxisRight"", ""type"": ""Value""},{""name"": ""RewindBackward"", ""type"": ""Button""},{""name"": ""RewindForward"", ""type"": ""Button""},{""name"": ""PointerMove"", ""type"": ""Value""},{""name"": ""Point"", ""type"": ""PassThrough""},{""name"": ""RightClick"", ""type"": ""Button""},{""name"": ""Click"", ""type"": ""Button""},{""name"": ""ScrollWheel"", ""type"": ""PassThrough""},{""name"": ""MiddleClick"", ""type"": ""Button""}]}
    ]
}");
            // VehicleProfile_default
            m_VehicleProfile_default = asset.FindActionMap("VehicleProfile_default", throwIfNotFound: true);
            // The map field must be assigned before these lookups, since each action is found
            // through it. If a name is missing, throwIfNotFound makes the constructor throw
            // instead of leaving a field null.
            m_VehicleProfile_default_Accelerate = m_VehicleProfile_default.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleProfile_default_Brake = m_VehicleProfile_default.FindAction("Brake", throwIfNotFound: true);
            m_VehicleProfile_default_Steering = m_VehicleProfile_default.FindAction("Steering", throwIfNotFound: true);
            m_VehicleProfile_default_Handbrake = m_VehicleProfile_default.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleProfile_default_ShiftDown = m_VehicleProfile_default.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleProfile_default_ShiftUp = m_VehicleProfile_default.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleProfile_default_ChangeCamera = m_VehicleProfile_default.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleProfile_default_StopEngine = m_VehicleProfile_default.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleProfile_default_OrbitalCamera = m_VehicleProfile_default.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleProfile_default_CockpitCamera = m_VehicleProfile_default.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleProfile_default_RadioPrevious = m_VehicleProfile_default.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleProfile_default_RadioNext = m_VehicleProfile_default.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleProfile_default_StartEngine = m_VehicleProfile_default.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleProfile_default_RearCamera = m_VehicleProfile_default.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleRacingWheelProfile
            m_VehicleRacingWheelProfile = asset.FindActionMap("VehicleRacingWheelProfile", throwIfNotFound: true);
            // Lookups are scoped to the racing wheel map. A bare name such as Accelerate therefore
            // resolves to this map's action, not the first match across the asset.
            m_VehicleRacingWheelProfile_Accelerate = m_VehicleRacingWheelProfile.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_Brake = m_VehicleRacingWheelProfile.FindAction("Brake", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_Steering = m_VehicleRacingWheelProfile.FindAction("Steering", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_Handbrake = m_VehicleRacingWheelProfile.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_ShiftDown = m_VehicleRacingWheelProfile.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_ShiftUp = m_VehicleRacingWheelProfile.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_ChangeCamera = m_VehicleRacingWheelProfile.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_StopEngine = m_VehicleRacingWheelProfile.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_OrbitalCamera = m_VehicleRacingWheelProfile.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_CockpitCamera = m_VehicleRacingWheelProfile.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_RadioPrevious = m_VehicleRacingWheelProfile.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_RadioNext = m_VehicleRacingWheelProfile.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_StartEngine = m_VehicleRacingWheelProfile.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleRacingWheelProfile_RearCamera = m_VehicleRacingWheelProfile.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleGamepadProfile_1
            m_VehicleGamepadProfile_1 = asset.FindActionMap("VehicleGamepadProfile_1", throwIfNotFound: true);
            // Gamepad profile 1's actions resolve against its own map field, set just above. The
            // same fourteen names repeat here in the shared order.
            m_VehicleGamepadProfile_1_Accelerate = m_VehicleGamepadProfile_1.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_Brake = m_VehicleGamepadProfile_1.FindAction("Brake", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_Steering = m_VehicleGamepadProfile_1.FindAction("Steering", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_Handbrake = m_VehicleGamepadProfile_1.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_ShiftDown = m_VehicleGamepadProfile_1.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_ShiftUp = m_VehicleGamepadProfile_1.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_ChangeCamera = m_VehicleGamepadProfile_1.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_StopEngine = m_VehicleGamepadProfile_1.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_OrbitalCamera = m_VehicleGamepadProfile_1.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_CockpitCamera = m_VehicleGamepadProfile_1.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_RadioPrevious = m_VehicleGamepadProfile_1.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_RadioNext = m_VehicleGamepadProfile_1.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_StartEngine = m_VehicleGamepadProfile_1.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_1_RearCamera = m_VehicleGamepadProfile_1.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleGamepadProfile_2
            m_VehicleGamepadProfile_2 = asset.FindActionMap("VehicleGamepadProfile_2", throwIfNotFound: true);
            // Same pattern for gamepad profile 2. The map must be found first, or these FindAction
            // calls would have no map to search.
            m_VehicleGamepadProfile_2_Accelerate = m_VehicleGamepadProfile_2.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_Brake = m_VehicleGamepadProfile_2.FindAction("Brake", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_Steering = m_VehicleGamepadProfile_2.FindAction("Steering", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_Handbrake = m_VehicleGamepadProfile_2.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_ShiftDown = m_VehicleGamepadProfile_2.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_ShiftUp = m_VehicleGamepadProfile_2.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_ChangeCamera = m_VehicleGamepadProfile_2.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_StopEngine = m_VehicleGamepadProfile_2.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_OrbitalCamera = m_VehicleGamepadProfile_2.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_CockpitCamera = m_VehicleGamepadProfile_2.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_RadioPrevious = m_VehicleGamepadProfile_2.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_RadioNext = m_VehicleGamepadProfile_2.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_StartEngine = m_VehicleGamepadProfile_2.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_2_RearCamera = m_VehicleGamepadProfile_2.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleGamepadProfile_3
            m_VehicleGamepadProfile_3 = asset.FindActionMap("VehicleGamepadProfile_3", throwIfNotFound: true);
            // Gamepad profile 3 lookups. Any action renamed only in this map's JSON entry makes
            // the matching call here throw.
            m_VehicleGamepadProfile_3_Accelerate = m_VehicleGamepadProfile_3.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_Brake = m_VehicleGamepadProfile_3.FindAction("Brake", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_Steering = m_VehicleGamepadProfile_3.FindAction("Steering", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_Handbrake = m_VehicleGamepadProfile_3.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_ShiftDown = m_VehicleGamepadProfile_3.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_ShiftUp = m_VehicleGamepadProfile_3.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_ChangeCamera = m_VehicleGamepadProfile_3.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_StopEngine = m_VehicleGamepadProfile_3.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_OrbitalCamera = m_VehicleGamepadProfile_3.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_CockpitCamera = m_VehicleGamepadProfile_3.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_RadioPrevious = m_VehicleGamepadProfile_3.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_RadioNext = m_VehicleGamepadProfile_3.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_StartEngine = m_VehicleGamepadProfile_3.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_3_RearCamera = m_VehicleGamepadProfile_3.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleGamepadProfile_4
            m_VehicleGamepadProfile_4 = asset.FindActionMap("VehicleGamepadProfile_4", throwIfNotFound: true);
            // Gamepad profile 4 lookups, each searched only inside m_VehicleGamepadProfile_4.
            m_VehicleGamepadProfile_4_Accelerate = m_VehicleGamepadProfile_4.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_Brake = m_VehicleGamepadProfile_4.FindAction("Brake", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_Steering = m_VehicleGamepadProfile_4.FindAction("Steering", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_Handbrake = m_VehicleGamepadProfile_4.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_ShiftDown = m_VehicleGamepadProfile_4.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_ShiftUp = m_VehicleGamepadProfile_4.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_ChangeCamera = m_VehicleGamepadProfile_4.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_StopEngine = m_VehicleGamepadProfile_4.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_OrbitalCamera = m_VehicleGamepadProfile_4.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_CockpitCamera = m_VehicleGamepadProfile_4.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_RadioPrevious = m_VehicleGamepadProfile_4.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_RadioNext = m_VehicleGamepadProfile_4.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_StartEngine = m_VehicleGamepadProfile_4.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_4_RearCamera = m_VehicleGamepadProfile_4.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleGamepadProfile_5
            m_VehicleGamepadProfile_5 = asset.FindActionMap("VehicleGamepadProfile_5", throwIfNotFound: true);
            // Gamepad profile 5 lookups, using the same names and order as profiles 1 through 4.
            m_VehicleGamepadProfile_5_Accelerate = m_VehicleGamepadProfile_5.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_Brake = m_VehicleGamepadProfile_5.FindAction("Brake", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_Steering = m_VehicleGamepadProfile_5.FindAction("Steering", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_Handbrake = m_VehicleGamepadProfile_5.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_ShiftDown = m_VehicleGamepadProfile_5.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_ShiftUp = m_VehicleGamepadProfile_5.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_ChangeCamera = m_VehicleGamepadProfile_5.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_StopEngine = m_VehicleGamepadProfile_5.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_OrbitalCamera = m_VehicleGamepadProfile_5.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_CockpitCamera = m_VehicleGamepadProfile_5.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_RadioPrevious = m_VehicleGamepadProfile_5.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_RadioNext = m_VehicleGamepadProfile_5.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_StartEngine = m_VehicleGamepadProfile_5.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_5_RearCamera = m_VehicleGamepadProfile_5.FindAction("RearCamera", throwIfNotFound: true);
            // VehicleGamepadProfile_joycon
            m_VehicleGamepadProfile_joycon = asset.FindActionMap("VehicleGamepadProfile_joycon", throwIfNotFound: true);
            // Joycon map lookups, the last vehicle block before the UI map is resolved.
            m_VehicleGamepadProfile_joycon_Accelerate = m_VehicleGamepadProfile_joycon.FindAction("Accelerate", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_Brake = m_VehicleGamepadProfile_joycon.FindAction("Brake", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_Steering = m_VehicleGamepadProfile_joycon.FindAction("Steering", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_Handbrake = m_VehicleGamepadProfile_joycon.FindAction("Handbrake", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_ShiftDown = m_VehicleGamepadProfile_joycon.FindAction("ShiftDown", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_ShiftUp = m_VehicleGamepadProfile_joycon.FindAction("ShiftUp", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_ChangeCamera = m_VehicleGamepadProfile_joycon.FindAction("ChangeCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_StopEngine = m_VehicleGamepadProfile_joycon.FindAction("StopEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_OrbitalCamera = m_VehicleGamepadProfile_joycon.FindAction("OrbitalCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_CockpitCamera = m_VehicleGamepadProfile_joycon.FindAction("CockpitCamera", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_RadioPrevious = m_VehicleGamepadProfile_joycon.FindAction("RadioPrevious", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_RadioNext = m_VehicleGamepadProfile_joycon.FindAction("RadioNext", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_StartEngine = m_VehicleGamepadProfile_joycon.FindAction("StartEngine", throwIfNotFound: true);
            m_VehicleGamepadProfile_joycon_RearCamera = m_VehicleGamepadProfile_joycon.FindAction("RearCamera", throwIfNotFound: true);
            // UI
            m_UI = asset.FindActionMap("UI", throwIfNotFound: true);
            // UI actions are resolved in their JSON order. The first four are the directional
            // Value actions.
            m_UI_MoveDigital = m_UI.FindAction("MoveDigital", throwIfNotFound: true);
            m_UI_PrimaryDirection = m_UI.FindAction("PrimaryDirection", throwIfNotFound: true);
            m_UI_SecondaryDirection = m_UI.FindAction("SecondaryDirection", throwIfNotFound: true);
            m_UI_DPadDirection = m_UI.FindAction("DPadDirection", throwIfNotFound: true);
            m_UI_Submit = m_UI.FindAction("Submit", throwIfNotFound: true);
            m_UI_SubmitHold = m_UI.FindAction("SubmitHold", throwIfNotFound: true);
            m_UI_SubmitLongHold = m_UI.FindAction("SubmitLongHold", throwIfNotFound: true);
            m_UI_Cancel = m_UI.FindAction("Cancel", throwIfNotFound: true);
            m_UI_CancelHold = m_UI.FindAction("CancelHold", throwIfNotFound: true);
            m_UI_Resume = m_UI.FindAction("Resume", throwIfNotFound: true);
            m_UI_Pause = m_UI.FindAction("Pause", throwIfNotFound: true);
            m_UI_Menu = m_UI.FindAction("Menu", throwIfNotFound: true);
            m_UI_BackMenu = m_UI.FindAction("BackMenu", throwIfNotFound: true);
            m_UI_ZoomIn = m_UI.FindAction("ZoomIn", throwIfNotFound: true);
            m_UI_ZoomOut = m_UI.FindAction("ZoomOut", throwIfNotFound: true);
            m_UI_Zoom = m_UI.FindAction("Zoom", throwIfNotFound: true);
            m_UI_PagePrevious = m_UI.FindAction("PagePrevious", throwIfNotFound: true);
            m_UI_PageNext = m_UI.FindAction("PageNext", throwIfNotFound: true);
            m_UI_TabPrevious = m_UI.FindAction("TabPrevious", throwIfNotFound: true);
            m_UI_TabNext = m_UI.FindAction("TabNext", throwIfNotFound: true);
            m_UI_AlternativeMenu = m_UI.FindAction("AlternativeMenu", throwIfNotFound: true);
            m_UI_AlternativeMenuHold = m_UI.FindAction("AlternativeMenuHold", throwIfNotFound: true);
            m_UI_AlternativeMenu2 = m_UI.FindAction("AlternativeMenu2", throwIfNotFound: true);
            m_UI_AlternativeMenu2Hold = m_UI.FindAction("AlternativeMenu2Hold", throwIfNotFound: true);
            m_UI_AlternativeMenu3 = m_UI.FindAction("AlternativeMenu3", throwIfNotFound: true);
            m_UI_AlternativeMenu4 = m_UI.FindAction("AlternativeMenu4", throwIfNotFound: true);
            m_UI_RightStickPress = m_UI.FindAction("RightStickPress", throwIfNotFound: true);
            m_UI_LeftStickPress = m_UI.FindAction("LeftStickPress", throwIfNotFound: true);
            // NOREBINDABLE is looked up by its exact name, like every other action.
            m_UI_NOREBINDABLE = m_UI.FindAction("NOREBINDABLE", throwIfNotFound: true);
            m_UI_DebugMenu = m_UI.FindAction("DebugMenu", throwIfNotFound: true);
            m_UI_AnyKey = m_UI.FindAction("AnyKey", throwIfNotFound: true);
            m_UI_UNUSED = m_UI.FindAction("UNUSED", throwIfNotFound: true);
            m_UI_TabMove = m_UI.FindAction("TabMove", throwIfNotFound: true);
            m_UI_Interact = m_UI.FindAction("Interact", throwIfNotFound: true);
            m_UI_AlternativeAxisLeft = m_UI.FindAction("AlternativeAxisLeft", throwIfNotFound: true);
            m_UI_AlternativeAxisRight = m_UI.FindAction("AlternativeAxisRight", throwIfNotFound: true);
            m_UI_RewindBackward = m_UI.FindAction("RewindBackward", throwIfNotFound: true);
            m_UI_RewindForward = m_UI.FindAction("RewindForward", throwIfNotFound: true);
            m_UI_PointerMove = m_UI.FindAction("PointerMove", throwIfNotFound: true);
            m_UI_Point = m_UI.FindAction("Point", throwIfNotFound: true);
            m_UI_RightClick = m_UI.FindAction("RightClick", throwIfNotFound: true);
            m_UI_Click = m_UI.FindAction("Click", throwIfNotFound: true);
            m_UI_ScrollWheel = m_UI.FindAction("ScrollWheel", throwIfNotFound: true);
            // The last lookup. Once it succeeds every readonly field holds an action from this
            // instance's asset.
            m_UI_MiddleClick = m_UI.FindAction("MiddleClick", throwIfNotFound: true);
        }

        /// <summary>
        /// Disposing the wrapper is what releases the asset. The cached maps and actions all belong
        /// to it, so none of them should be used afterwards.
        /// </summary>
        public void Dispose()
        {
            // UnityEngine.Object.Destroy delays actual destruction until the end of the current
            // frame, so the asset is still present for the rest of that frame.
            UnityEngine.Object.Destroy(asset);
        }

        /// <summary>
        /// A binding mask limits which bindings are active across all nine maps at once. Null
        /// removes the mask.
        /// </summary>
        public UnityEngine.InputSystem.InputBinding? bindingMask
        {
            // Reads the mask straight from the asset, so any mask set on the asset directly shows
            // up here too.
            get => asset.bindingMask;
            // Setting the mask on the asset applies it to every map, vehicle profiles and UI
            // alike.
            set => asset.bindingMask = value;
        }

        /// <summary>
        /// Restricts every map to the given devices. Null lets the actions use any device in the
        /// system.
        /// </summary>
        public UnityEngine.InputSystem.Utilities.ReadOnlyArray<UnityEngine.InputSystem.InputDevice>? devices
        {
            get => asset.devices;
            // Assigning devices here replaces the asset's device list for all maps together.
            set => asset.devices = value;
        }

        /// <summary>
        /// Forwards the asset's control schemes. The embedded JSON declares none, so the list
        /// starts empty.
        /// </summary>
        public UnityEngine.InputSystem.Utilities.ReadOnlyArray<UnityEngine.InputSystem.InputControlScheme> controlSchemes => asset.controlSchemes;

        /// <summary>
        /// True only for actions owned by this instance's asset. An action with the same name from
        /// another wrapper instance returns false, because each instance builds its own asset.
        /// </summary>
        public bool Contains(UnityEngine.InputSystem.InputAction action) => asset.Contains(action);

        /// <summary>
        /// Enumerates every action map by map in JSON order. That is eight vehicle maps of fourteen
        /// actions followed by the forty-four UI actions, 156 in total.
        /// </summary>
        public System.Collections.Generic.IEnumerator<UnityEngine.InputSystem.InputAction> GetEnumerator() => asset.GetEnumerator();

        /// <summary>
        /// The non-generic form forwards to the generic enumerator, so both yield the same
        /// sequence.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Enables all nine maps together, so the vehicle profiles and the UI map become active at
        /// the same time.
        /// </summary>
        public void Enable() => asset.Enable();

        /// <summary>
        /// Disables every map in the asset at once.
        /// </summary>
        public void Disable() => asset.Disable();

        /// <summary>
        /// Enumerates the bindings of all maps. The JSON declares none, so this is empty until
        /// bindings are added.
        /// </summary>
        public System.Collections.Generic.IEnumerable<UnityEngine.InputSystem.InputBinding> bindings => asset.bindings;

        /// <summary>
        /// A bare name returns the first match in map order. With the JSON above, Accelerate
        /// resolves to the VehicleProfile_default action. A map-qualified name such as
        /// VehicleGamepadProfile_3/Brake reaches one specific map.
        /// </summary>
        public UnityEngine.InputSystem.InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
            => asset.FindAction(actionNameOrId, throwIfNotFound);

        /// <summary>
        /// Returns the index of the first binding that matches the mask, and gives back its action
        /// through the out parameter. It returns -1 when no binding matches.
        /// </summary>
        public int FindBinding(UnityEngine.InputSystem.InputBinding bindingMask, out UnityEngine.InputSystem.InputAction action)
            => asset.FindBinding(bindingMask, out action);
    }
}
