/*
 * Supplies the path creation parameters, holding a driving settings index.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public interface IPathCreationParametersProvider
    {
        PathCreationParameters PathCreationParameters { get; }
    }
}
