namespace Drasario.GCU3.Game.Save
{
    using Drasario.Game.Save;

    /// <summary>
    /// Construction and state of <see cref="GCU3PlayerSaveModule"/>: the module saves its data in its own file,
    /// named after its save key.
    /// </summary>
    public sealed partial class GCU3PlayerSaveModule
    {
        private const string GCU3PLAYER_SAVE_KEY = "Player";

        private GCU3PlayerSaveData _playerSaveData;

        public GCU3PlayerSaveModule(in ISaveStrategy strategy, in GCU3PlayerSaveModuleSettings settings) :
            base(in strategy, in settings, GCU3PLAYER_SAVE_KEY)
        {
        }
    }
}
