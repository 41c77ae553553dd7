/*
 * Carries the settings used to create one racer. The constructor fixes every value, and get-only
 * properties read them back, so nothing in this class changes them afterwards.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Racer
{
    public class RacerCreationData
    {
        public int RacerId => _racerId;
        public bool IsHero => _isHero;
        public bool IsHeroGhost => _isHeroGhost;

        /// <summary>
        /// Local and AllClients (this client's racer, sent to all clients) count as local.
        /// </summary>
        public bool IsLocal => _racerNetworkSettings == RacerNetworkSettings.Local || _racerNetworkSettings == RacerNetworkSettings.AllClients;
        /// <summary>
        /// Exposes the raw network setting. Any value other than Local or AllClients makes IsLocal
        /// false.
        /// </summary>
        public RacerNetworkSettings RacerNetworkSettings => _racerNetworkSettings;
        /// <summary>
        /// Reports whether the racer's input should start locked when it is created. This class
        /// only stores the flag and does not act on it.
        /// </summary>
        public bool IsLockedInputOnCreation => _lockInputOnCreation;
        public bool IsAutomatic => _isAutomatic;
        public Ai.DOTS.RacerAiCreationSettings RacerAiCreationSettings => _racerAiSettings;

        /// <summary>
        /// Holds -1 until the constructor runs. The constructor always overwrites it with the given
        /// id.
        /// </summary>
        private int _racerId = -1;
        private bool _isHero;
        private bool _isHeroGhost;
        private bool _isAutomatic;
        private RacerNetworkSettings _racerNetworkSettings;
        private bool _lockInputOnCreation;
        private Ai.DOTS.RacerAiCreationSettings _racerAiSettings;

        public RacerCreationData(int racerId, bool isHero, bool isHeroGhost, RacerNetworkSettings racerNetworkSettings, bool lockInputOnCreation, bool isAutomatic, Ai.DOTS.RacerAiCreationSettings racerAiSettings)
        {
            // Values are stored exactly as passed, with no checks. Any id is accepted, including a
            // negative one or a duplicate.
            _racerId = racerId;
            _isHero = isHero;
            _isHeroGhost = isHeroGhost;
            _racerNetworkSettings = racerNetworkSettings;
            _lockInputOnCreation = lockInputOnCreation;
            _isAutomatic = isAutomatic;
            _racerAiSettings = racerAiSettings;
        }
    }
}
