namespace Drasario.Core.Inputs
{
    /// <summary>
    /// The explicit values are fixed numbers, so new members must take new values rather than
    /// renumber existing ones.
    /// </summary>
    public enum InputStyle
    { 
	/// <summary>
	/// The device is unknown
	/// </summary>
	Unknown = 0,

	/// <summary>
	/// The device is keyboard/mouse
	/// </summary>
	KeyboardMouse = 1,

	/// <summary>
	/// The device is Android
	/// </summary>
	Android = 2,

	/// <summary>
	/// The device is iOS
	/// </summary>
	iOS = 3,

	/// <summary>
	/// The device is PlayStation 3
	/// </summary>
	PS3 = 4,

	/// <summary>
	/// The device is PlayStation 4
	/// </summary>
	PS4 = 5,

	/// <summary>
	/// The device is PlayStation 5
	/// </summary>
	PS5 = 6,

	/// <summary>
	/// The device is XBox 360 (XInput)
	/// </summary>
	XBox360 = 7,

	/// <summary>
	/// The device is XBox One
	/// </summary>
	XBoxOne = 8,

	/// <summary>
	/// The Nintendo Switch is in handheld mode
	/// </summary>
	SwitchHandheld = 9,

	/// <summary>
	/// The Nintendo Switch is Dual mode
	/// </summary>
	SwitchDual = 10,

	/// <summary>
	/// The device is Switch Pro Controller
	/// </summary>
	SwitchPro = 11,

	/// <summary>
	/// The device is Switch JoyCon Left
	/// </summary>
	SwitchJoyconLeft = 12,

	/// <summary>
	/// The device is Switch JoyCon Right
	/// </summary>
	SwitchJoyconRight = 13,

	/// <summary>
	/// The device is Apple TV Siri Remote
	/// </summary>
	SiriRemote = 14,

	/// <summary>
	/// The device is Generic HID Gamepad
	/// </summary>
	DefaultGamepad = 15,

    /// <summary>
    /// The device is Apple Game Vice
    /// </summary>
    AppleGameVice = 16,

    /// <summary>
    /// The device is Racing Wheel
    /// </summary>
    RacingWheel = 17,

    /// <summary>
    /// The device is XBox Series
    /// </summary>
    XBoxSeries = 18,
}
}
