/*
 * Supplies the motion creation parameters for an AI.
 */
namespace Drasario.Racing.Ai.DOTS
{
    using Unity.Entities;

    public interface IAiMotionCreationParametersProvider
    {
        MotionCreationParameters MotionCreationParameters { get; }
    }
}
