/*
 * Gives each device platform its own bit, from 1 << 0 to 1 << 29, so that [Flags] values can be
 * combined into sets with bitwise OR.
 */
namespace Drasario.Core.Platforms
{
    [System.Flags]
    public enum DevicePlatform
    {
        OSXEditor = 1 << 0,
        OSXPlayer = 1 << 1,
        WindowsPlayer = 1 << 2,
        OSXWebPlayer = 1 << 3,
        OSXDashboardPlayer = 1 << 4,
        WindowsWebPlayer = 1 << 5,
        WindowsEditor = 1 << 6,
        IPhonePlayer = 1 << 7,
        PS3 = 1 << 8,
        XBOX360 = 1 << 9,
        Android = 1 << 10,
        LinuxPlayer = 1 << 11,
        WebGLPlayer = 1 << 12,
        WSAPlayerX86 = 1 << 13,
        WSAPlayerX64 = 1 << 14,
        WSAPlayerARM = 1 << 15,
        WP8Player = 1 << 16,
        BlackBerryPlayer = 1 << 17,
        TizenPlayer = 1 << 18,
        PSP2 = 1 << 19,
        PS4 = 1 << 20,
        PSM = 1 << 21,
        GameCoreXboxOne = 1 << 22,
        SamsungTVPlayer = 1 << 23,
        tvOS = 1 << 24,
        Switch = 1 << 25,
        VisionOS = 1 << 26,
        PS5 = 1 << 27,
        GameCoreXboxSeries = 1 << 28,
        Switch2 = 1 << 29,
        /// <summary>
        /// All sets bits 0 to 29: (1 &lt;&lt; 30) - 1 is 1073741823, which covers every member up
        /// to Switch2; a member at bit 30 would fall outside it.
        /// </summary>
        All = (1 << 30) - 1
    }
}
