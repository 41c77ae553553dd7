/*
 * Abstract base for scenario behaviours that react to race events: OnRaceStarted, OnRaceFinished
 * and OnRaceRestarted each forward to a protected virtual hook that does nothing unless a subclass
 * overrides it.
 */
using Drasario.Racing.Game;

namespace Drasario.GCU3.Game.ScenaricBehaviours
{
    public abstract class IRaceScenaricBehaviour : IScenaricBehaviour
    {
        protected Drasario.Racing.Game.RaceMode RaceMode => _raceMode;
        private Drasario.Racing.Game.RaceMode _raceMode;

        public void OnRaceStarted()
        {
            _OnRaceStarted();
        }
        
        public void OnRaceFinished()
        {
            _OnRaceFinished();
        }
        
        public void OnRaceRestarted()
        {
            _OnRaceRestarted();
        }
        
        protected virtual void _OnRaceStarted(){}
        protected virtual void _OnRaceFinished(){}
        protected virtual void _OnRaceRestarted(){}
    }
}
