namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3GraphicsSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3GraphicsSaveModule
    {
        private GCU3GraphicsSaveData _graphicsSaveData;

        public GCU3GraphicsSaveModule(in ISaveStrategy strategy, in GCU3GraphicsSaveModuleSettings settings) :
            base(in strategy, in settings, "Graphics")
        {
        }
    }
}
