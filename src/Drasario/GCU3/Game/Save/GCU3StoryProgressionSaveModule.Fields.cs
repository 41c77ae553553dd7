namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3StoryProgressionSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3StoryProgressionSaveModule
    {
        private const string GCU3STORY_PROGRESSION_SAVE_KEY = "StoryProgression";

        private System.Action _saveNewedEvent;

        private GCU3StoryProgressionSaveData _storyProgressionSaveData;

        public GCU3StoryProgressionSaveModule(in ISaveStrategy strategy, in GCU3StoryProgressionSaveModuleSettings settings) :
            base(in strategy, in settings, GCU3STORY_PROGRESSION_SAVE_KEY)
        {
        }
    }
}
