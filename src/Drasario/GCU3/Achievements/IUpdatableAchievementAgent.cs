/*
 * Contract for agents that AchievementManager ticks each frame while HasUpdate is true.
 */
namespace Drasario.GCU3.Achievements
{
    internal interface IUpdatableAchievementAgent
    {
        bool HasUpdate
        {
            get;
        }


        void OnUpdate(float deltaTime);
    }
}
