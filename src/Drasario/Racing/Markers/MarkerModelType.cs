/*
 * Marker model kinds: start, checkpoint and end; Start is the default.
 */
namespace Drasario.Racing.Markers
{
    public enum MarkerModelType
    {
        Start,
        Checkpoint,
        End,
    }
}
