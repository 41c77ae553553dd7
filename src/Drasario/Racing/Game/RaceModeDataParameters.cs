/*
 * Race mode options as a [Flags] set of single bits, so several can be combined; for example
 * PracticeMode | NoPause is 1 + 128 = 129, and the empty set is 0.
 */
using System;

namespace Drasario.Racing.Game
{
    [Flags]
    public enum RaceModeDataParameters
    {
        PracticeMode = 1 << 0,
        ReadLocalGhost = 1 << 1,
        CinematicAutoStart = 1 << 2,
        MoveVehicleDuringCinematic = 1 << 3,
        ShoudPlayCinematicMusic = 1 << 4,
        ForbidCinematicSkip = 1 << 5,
        NoRewind = 1 << 6,
        NoPause = 1 << 7,
        NoInRaceRetry = 1 << 8,
        NoEndRaceRetry = 1 << 9,
    }
}
