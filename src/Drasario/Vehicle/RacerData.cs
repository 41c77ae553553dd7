/*
 * A race participant record of player id, starting rank, and local and hero flags, set once in the
 * constructor with hero defaulting to false.
 */
namespace Drasario.Vehicle
{
 public class RacerData
    {
        private int _playerId;
        private int _initialRaceRanking;
        private bool _isLocal;
        private bool _isHero;

        public int PlayerId => _playerId;
        public int InitialRaceRanking => _initialRaceRanking;
        public bool IsLocal => _isLocal;
        public bool IsHero => _isHero;
        
        public RacerData(int playerId, int initialRaceRanking, bool isLocal, bool isHero = false)
        {
            _playerId = playerId;
            _initialRaceRanking = initialRaceRanking;
            _isLocal = isLocal;
            _isHero = isHero;
        }
        
        
    }
}
