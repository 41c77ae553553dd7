/*
 * Holds the reference to a common sound bank, the event paths for common vehicle sounds, and
 * Doppler settings in a ScriptableObject. Each serialized field is exposed through a read-only
 * property, so the values are edited in the inspector rather than by the code that reads them. The
 * FMODUnity BankRef and EventRef attributes mark which strings name a bank and which name events.
 */
using UnityEngine;
using FMODUnity;

namespace Drasario.Core.Audio.FMOD
{
    /// <summary>
    /// Settings related to the common vehicle sound events.
    /// </summary>
    public class VehicleCommonSoundEventSettings : ScriptableObject
    {
        //---------------------------
        // Properties
        //---------------------------
        public string CommonBankRef => _commonBankRef;
        /// <summary>
        /// Read-only getters over the serialized fields; nothing in this class writes those fields
        /// at runtime.
        /// </summary>
        public string GearboxEventPath => _gearboxEventPath;
        public string TransmissionEventPath => _transmissionEventPath;
        public string RollingEventPath => _rollingEventPath;
        public string AeroEventPath => _aeroEventPath;
        public string SkidsEventPath => _skidsEventPath;
        public string CollisionHitEventPath => _collisionHitEventPath;
        public string CollisionSlideEventPath => _collisionSlideEventPath;
        public bool UseDopplerEffect => _useDopplerEffect;
        public int DopplerAverageFrameCount => _dopplerAverageFrameCount;

        //---------------------------
        // Serialized Fields
        //---------------------------
        [Header("Common Bank")]
        [SerializeField][BankRef] private string _commonBankRef = string.Empty;

        /// <summary>
        /// Each event path defaults to a path under the common vehicles folder and can be
        /// overridden per asset in the inspector.
        /// </summary>
        [Header("Common Events")]
        [SerializeField][EventRef] private string _gearboxEventPath = "event:/Vehicles/Common/Gearbox";
        [SerializeField][EventRef] private string _transmissionEventPath = "event:/Vehicles/Common/TransmissionWhine";
        [SerializeField][EventRef] private string _rollingEventPath = "event:/Vehicles/Common/Rolling";
        [SerializeField][EventRef] private string _aeroEventPath = "event:/Vehicles/Common/Aerodynamic";
        [SerializeField][EventRef] private string _skidsEventPath = "event:/Vehicles/Common/Skids";
        [SerializeField][EventRef] private string _collisionHitEventPath = "event:/Vehicles/Common/CollisionHit";
        [SerializeField][EventRef] private string _collisionSlideEventPath = "event:/Vehicles/Common/CollisionSlide";

        [Header("Doppler")]
        [SerializeField] private bool _useDopplerEffect = true;
        /// <summary>
        /// Exposed unchanged through DopplerAverageFrameCount; nothing here clamps it, so a zero or
        /// negative value reaches callers as set.
        /// </summary>
        [SerializeField] private int _dopplerAverageFrameCount = 10;
    }

}
