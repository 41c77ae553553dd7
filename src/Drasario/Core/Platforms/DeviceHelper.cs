using System;
using Drasario.Core.Inputs;
using Drasario.Core.Savegame;
using UnityEngine;

namespace Drasario.Core.Platforms
{
    /// <summary>
    /// Device and platform queries. Most capability checks return fixed values for this build.
    /// </summary>
    public static class DeviceHelper
    {
        private static float DefaultDPI = 200.0f;
        private static DevicePlatform? _currentPlatform = null;

        /// <summary>
        /// Returns the screen diagonal in inches, or -1 when Unity reports an unknown DPI of 0. For
        /// example, 1920x1080 at 96 DPI gives 20 by 11.25 inches, which is about 22.9 inches.
        /// </summary>
        public static float ComputeScreenPhysicalSize()
        {
            if (Screen.dpi == 0.0f)
            {
                return -1.0f;
            }

            Resolution currentResolution = Screen.currentResolution;
            float widthInches = currentResolution.width / Screen.dpi;
            float heightInches = currentResolution.height / Screen.dpi;
            return Mathf.Sqrt(widthInches * widthInches + heightInches * heightInches);
        }

        public static float InchesToPixels(float inches)
        {
            if (Screen.dpi == 0.0f)
            {
                // Falls back to 200 DPI when Unity cannot report one. ScreenUtils uses 90 for the
                // same case, so the two helpers disagree on unknown screens.
                return DefaultDPI * inches;
            }

            return Screen.dpi * inches;
        }

        public static bool IsPremiumConsoleGamePlay()
        {
            return false;
        }

        public static bool IsAppleTV()
        {
            return false;
        }

        public static bool IsAppleDevice()
        {
            return false;
        }

        public static bool IsCyclicMenuNavigation()
        {
            return false;
        }

        public static bool IsSwitch()
        {
            return false;
        }

        public static bool IsPersonalComputer()
        {
            RuntimePlatform platform = Application.platform;
            return
                platform == RuntimePlatform.WindowsPlayer ||
                platform == RuntimePlatform.WindowsEditor ||
                platform == RuntimePlatform.OSXPlayer ||
                platform == RuntimePlatform.OSXEditor ||
                platform == RuntimePlatform.LinuxPlayer ||
                platform == RuntimePlatform.LinuxEditor;
        }

        /// <summary>
        /// Check if it is Touch or Mouse
        /// </summary>
        public static bool HasTouchOrClickCapability()
        {
            return HasTouchCapability() || HasClickCapability();
        }

        /// <summary>
        /// Check if current device has touch capability
        /// </summary>
        public static bool HasTouchCapability()
        {
            return false;
        }

        /// <summary>
        /// Check if current device has mouse capability
        /// </summary>
        public static bool HasClickCapability()
        {
            return true; //Mouse and Trackpad are supported on PC and Mac
        }

        public static bool IsGamePadConnected()
        {
            return IInputManager.Instance.HasMainDevice;
        }

        public static bool HasLocalStorage()
        {
            return SavegameWriter.IsMounted;
        }

        /// <summary>
        /// Retrieve the corresponding platform for the current device
        /// </summary>
        /// <returns>The corresponding platform</returns>
        public static DevicePlatform GetDevicePlatform()
        {
            TryDetermineDevicePlatform();
            return _currentPlatform.Value;
        }

        /// <summary>
        /// DevicePlatform is used as a bit flag, so any shared bit counts as a match.
        /// </summary>
        public static bool MatchPlatform(DevicePlatform platformFlag)
        {
            return (platformFlag & GetDevicePlatform()) > 0;
        }

        private static void TryDetermineDevicePlatform()
        {
            // Parsed once, then cached for the rest of the process. A runtime platform with no
            // DevicePlatform of its name (the Linux editor, a server) gives none, which matches no flag.
            if (_currentPlatform == null)
            {
                Enum.TryParse(Application.platform.ToString(), out DevicePlatform platform);
                _currentPlatform = platform;
            }
        }
    }
}
