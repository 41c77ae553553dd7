/*
 * Rate manager that runs a group on every UpdateStepPeriod-th tick of the fixed-step group.
 * Timestep reports the fixed timestep times that period and cannot be set.
 */
using Unity.Entities;

namespace Drasario.DOTS
{
    public class SubFixedRateManager : IRateManager
    {
        public float Timestep
        {
            get
            {
                return _fixedStepSimulationGroup.Timestep * _updateStepPeriod;
            }
            set { throw new System.NotSupportedException(); }
        }
        
        public int UpdateStepPeriod
        {
            get { return _updateStepPeriod; }
            set { _updateStepPeriod = value; }
        }
        
        int _updateStepPeriod = 1;
        int _updateStepCounter;
        FixedStepSimulationSystemGroup _fixedStepSimulationGroup;

        public SubFixedRateManager(FixedStepSimulationSystemGroup fixedStepSimulationGroup)
        {
            _fixedStepSimulationGroup = fixedStepSimulationGroup;
        }
        
        public bool ShouldGroupUpdate(ComponentSystemGroup group)
        {
            // The counter runs from 0 to the period and returns true only at 0; the follow-up call
            // the group makes after a true also uses a count. With period 2, tick one gives true
            // then false, tick two gives false, and tick three gives true again.
            bool shouldGroupUpdate = _updateStepCounter == 0;
            
            if (_updateStepCounter >= _updateStepPeriod)
            {
                _updateStepCounter = 0;
                return shouldGroupUpdate;
            }
            else
            {
                _updateStepCounter++;
                return shouldGroupUpdate;
            }
        }
    }
}
