namespace Drasario.Dtd
{
    /// <summary>
    /// Marks data that is prepared when the game is built (DtdInstance, with its build GUID).
    /// Nothing calls a member through it; only the type matters.
    /// </summary>
    public interface IBuildable
    {
    }
}
