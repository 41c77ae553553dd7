namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// A clip the music track accepts (<see cref="GCU3MusicManagerTrack"/>): a music to play or a
    /// set of commands for the music manager.
    /// </summary>
    public interface IGCU3MusicPlayableAsset
    {
    }
}
