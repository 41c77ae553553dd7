namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3DisplayedElementsSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3DisplayedElementsSaveModule
    {
        private GCU3DisplayedElementsSaveData _displayedElementsSaveData;

        public GCU3DisplayedElementsSaveModule(in ISaveStrategy strategy, in GCU3DisplayedElementsSaveModuleSettings settings) :
            base(in strategy, in settings, "DisplayedElements")
        {
        }
    }
}
