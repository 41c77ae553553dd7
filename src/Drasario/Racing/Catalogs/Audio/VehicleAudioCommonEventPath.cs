/*
 * Serialized pair of a common vehicle audio event type and its event reference string. ToString
 * prints the type name.
 */
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Audio
{
    public sealed class VehicleAudioCommonEventPath
    {
        [DtdSerializeField]
        private VehicleAudioCommonEventType _commonAudioEventType;
        /// <summary>
        /// Has no initializer, so it stays null unless deserialization sets it.
        /// </summary>
        [DtdSerializeField]
        private string _eventRef;
        
        public VehicleAudioCommonEventType CommonEventType => _commonAudioEventType;
        public string EventRef => _eventRef;

        public override string ToString()
        {
            return _commonAudioEventType.ToString();
        }
    }
}
