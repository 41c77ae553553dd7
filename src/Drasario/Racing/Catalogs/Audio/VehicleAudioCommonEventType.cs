/*
 * Common vehicle audio event kinds, explicitly int-backed, with NONE as zero and the default.
 */
namespace Drasario.Racing.Catalogs.Audio
{
    public enum VehicleAudioCommonEventType : int
    {
        NONE = 0,
        GEARBOX = 1,
        TRANSMISSION = 2,
        ROLLING = 3,
        AERO = 4,
        SKIDS = 5,
        COLLISION_HIT = 6,
        COLLISION_SLIDE = 7,
    }
}
