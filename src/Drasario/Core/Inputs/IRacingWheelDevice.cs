namespace Drasario.Core.Inputs
{
    /// <summary>
    /// An input device that is a racing wheel, whatever the way it is reached (DirectInput, a
    /// maker's SDK); the input style and the force feedback settings tell wheels apart by it.
    /// </summary>
    public interface IRacingWheelDevice
    {
    }
}
