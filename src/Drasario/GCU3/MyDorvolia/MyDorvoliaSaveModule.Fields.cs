namespace Drasario.GCU3.MyDorvolia
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="MyDorvoliaSaveModule"/>: the module saves its data in its own file, named
    /// after its save key.
    /// </summary>
    public sealed partial class MyDorvoliaSaveModule
    {
        private MyDorvoliaSaveData _myDorvoliaSaveData;

        public MyDorvoliaSaveModule(in ISaveStrategy strategy, in GCU3MyDorvoliaSaveModuleSettings settings) :
            base(in strategy, in settings, "MyDorvoliaSaveData")
        {
        }
    }
}
