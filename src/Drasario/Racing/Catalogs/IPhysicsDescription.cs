namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Marks the descriptions that carry vehicle physics data (the vehicle, legacy and context physics descriptions).
    /// </summary>
    public interface IPhysicsDescription
    {
    }
}
