namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3AnalyticsSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3AnalyticsSaveModule
    {
        private GCU3AnalyticsSaveData _analyticsSaveData;

        public GCU3AnalyticsSaveModule(in ISaveStrategy strategy, in GCU3AnalyticsSaveModuleSettings settings) :
            base(in strategy, in settings, "AnalyticsSaveData")
        {
        }
    }
}
