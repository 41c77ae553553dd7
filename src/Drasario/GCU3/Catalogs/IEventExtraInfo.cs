namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Extra information an event description carries (radio preferences, race objective...);
    /// readers pick the first one of the kind they need.
    /// </summary>
    public interface IEventExtraInfo
    {
    }
}
