namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Extra data attached to an event description (radio preferences, race objective...); the
    /// event looks entries up by their concrete type.
    /// </summary>
    public interface IEventExtraInfo
    {
    }
}
