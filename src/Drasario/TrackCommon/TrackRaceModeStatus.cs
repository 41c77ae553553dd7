/*
 * Race mode states; Play to Rewind are fixed at 0–4, Editing to Finished continue at 5–9.
 */
namespace Drasario.TrackCommon
{
    public enum TrackRaceModeStatus
    {
        Play = 0,
        Stop = 1,
        Replay = 2,
        Pause = 3,
        Rewind = 4,
        Editing,
        Starting,
        Running,
        Finishing,
        Finished
    }
}
