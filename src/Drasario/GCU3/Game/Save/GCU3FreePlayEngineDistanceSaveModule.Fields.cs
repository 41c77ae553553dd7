namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3FreePlayEngineDistanceSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3FreePlayEngineDistanceSaveModule
    {
        private GCU3FreePlayEngineDistanceSaveData _saveData;

        public GCU3FreePlayEngineDistanceSaveModule(in ISaveStrategy strategy, in GCU3FreePlayEngineDistanceSaveModuleSettings settings) :
            base(in strategy, in settings, "FreePlayEngineDistances")
        {
        }
    }
}
