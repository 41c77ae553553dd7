/*
 * Permission bit flags: each named permission takes its own bit, so values combine with bitwise OR
 * and are tested with AND or HasFlag.
 */
using System;

namespace Drasario.Core.Game
{
    [Flags]
    public enum GamePermissionFlags
    {
        /// <summary>
        /// HasFlag(None) is always true, so test for None by comparing with zero instead.
        /// </summary>
        None = 0,
        MapPerformanceShopIcon = 1,
        MapCarDealerIcon = 2,
        VehicleWear = 4,
        CanRepairVehicleOutsideWorkshop = 8,
        CanRepairWearBarFastTrack = 16, // 0x00000010
        ShowVehicleWearBar = 32, // 0x00000020
        MustPayFastTrack = 64, // 0x00000040
        MenuPauseOptions = 128, // 0x00000080
        MenuPauseGiveUp = 256, // 0x00000100
        MenuPauseRetry = 512, // 0x00000200
        EndRaceRetry = 1024, // 0x00000400
        EndRaceQuit = 2048, // 0x00000800
        ShowEventPvP = 4096, // 0x00001000
        ShowSocialEngineerMenu = 8192, // 0x00002000
        ShowDailyEvents = 16384, // 0x00004000
        LoyaltyProgram = 32768, // 0x00008000
        CanShareOnFacebook = 65536, // 0x00010000
        RegularWearDownRatio = 131072, // 0x00020000
        MustPayVehicleRepair = 262144, // 0x00040000
        EndRaceGoShop = 524288, // 0x00080000
        QuickRepairButtonWorks = 1048576, // 0x00100000
        CarDealerTestDrive = 2097152, // 0x00200000
        /// <summary>
        /// 0x7FFFFFFF sets all 31 non-sign bits, including bits with no named permission; for
        /// example, Everything &amp; CarDealerTestDrive is nonzero.
        /// </summary>
        Everything = 2147483647, // 0x7FFFFFFF
    }
}
