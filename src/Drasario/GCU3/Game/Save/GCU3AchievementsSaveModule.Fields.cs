namespace Drasario.GCU3.Game.Save
{
    using Drasario.GCU3.Save;

    /// <summary>
    /// State of <see cref="GCU3AchievementsSaveModule"/>: its data and the JSON serializer of its
    /// file.
    /// </summary>
    public sealed partial class GCU3AchievementsSaveModule
    {
        private GCU3AchievementsSaveData _achievementsSaveData;
        private SaveDataSerializerJSON _serializer;
    }
}
