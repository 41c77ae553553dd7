/*
 * Supplies the racing line creation parameters, holding one settings index.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public interface IRacingLineCreationParametersProvider
    {
        RacingLineCreationParameters RacingLineCreationParameters { get; }
    }
}
