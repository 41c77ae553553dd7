namespace Drasario.Vehicle
{
    /// <summary>
    /// Marks a serialized tuning data set of the vehicle model; each kind copies another of its
    /// own kind through its Clone(IData).
    /// </summary>
    public interface IData
    {
    }
}
