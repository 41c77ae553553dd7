namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3ScoresSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3ScoresSaveModule
    {
        private const string GCU3SCORES_SAVE_KEY = "Scores";

        private GCU3ScoresSaveData _scoresSaveData;

        public GCU3ScoresSaveModule(in ISaveStrategy strategy, in GCU3ScoresSaveModuleSettings settings) :
            base(in strategy, in settings, GCU3SCORES_SAVE_KEY)
        {
        }
    }
}
