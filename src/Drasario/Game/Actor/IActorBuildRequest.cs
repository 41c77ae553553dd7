namespace Drasario.Game.Actor
{
    /// <summary>
    /// A request to build one actor, known by the id its creator gave it.
    /// </summary>
    public interface IActorBuildRequest
    {
        int Id { get; }
    }
}
