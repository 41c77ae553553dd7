/*
 * Holds one music layer's entry: the event GUID and the optional parameters to apply when that
 * layer is the top. Dispose clears only this copy's parameters, because copies of the struct kept
 * elsewhere are separate values.
 */
using Drasario.Core.Audio.FMOD;

namespace Drasario.GCU3.Audio
{
    public struct GCU3MusicManagerLayerData : System.IDisposable
    {
        private FMOD.GUID _eventGUID;
        private FMODParametersApplier _parametersApplier;

        public FMOD.GUID EventGUID => _eventGUID;
        public FMODParametersApplier ParametersApplier => _parametersApplier;

        public GCU3MusicManagerLayerData(FMOD.GUID eventGUID, FMODParametersApplier parametersApplier)
        {
            _eventGUID = eventGUID;
            _parametersApplier = parametersApplier;
        }

        public void Dispose()
        {
            _parametersApplier = null;
        }
    }
}
