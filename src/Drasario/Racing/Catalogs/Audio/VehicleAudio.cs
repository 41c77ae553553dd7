/*
 * Serialized audio data for a vehicle: engine event paths for the player and for opponents, a bank
 * path, and lists of alternate common event paths for each. Every string path defaults to empty
 * and every list starts empty, so an unset vehicle yields empty values rather than null.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Audio
{
    public sealed class VehicleAudio
    {
        [DtdSerializeField]
        private string _engineEventPath = string.Empty;
        public string EngineEventPath => _engineEventPath;
        
        [DtdSerializeField]
        private string _opponentEngineEventPath = string.Empty;
        public string OpponentEngineEventPath => _opponentEngineEventPath;

        [DtdSerializeField]
        private string _bankPath = string.Empty;
        public string BankPath => _bankPath;

        [DtdSerializeField]
        private List<VehicleAudioCommonEventPath> _alternateEventPaths = new List<VehicleAudioCommonEventPath>();
        public List<VehicleAudioCommonEventPath> AlternateEventPaths => _alternateEventPaths;

        [DtdSerializeField]
        private List<VehicleAudioCommonEventPath> _opponentAlternateEventPaths = new List<VehicleAudioCommonEventPath>();
        public List<VehicleAudioCommonEventPath> OpponentAlternateEventPaths => _opponentAlternateEventPaths;
    }
}
