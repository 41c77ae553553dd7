namespace Drasario.Physics.Processable
{
    /// <summary>
    /// Marks plain data that the physics processing reads as a whole (e.g. a dynamics data blob).
    /// </summary>
    public interface IProcessableData
    {
    }
}
