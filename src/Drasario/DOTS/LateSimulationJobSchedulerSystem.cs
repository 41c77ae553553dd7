using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.DOTS
{
    /// <summary>
    /// May be used as an unjustified alternative of <see cref="SimulationSystemGroup"/>...<br/>
    /// This is a <see cref="SystemBase"/> that may be used as a place to schedule <see cref="JobHandle"/> in the UpdateGroup: <see cref="LateSimulationSystemGroup"/><br/>
    /// That is because of the 'Boomerang' effect between main thread (monoBehaviour) and jobified system. A monobehaviour should be straight forward in its use of a DOTS system or components.<br/>
    /// May be use to check the state of <see cref="JobHandle"/> (after callback), or if data are not ready to perform an operation (eg. NativeArray.Dispose are then need to be perform by DOTS system) <br/>
    /// </summary>
    [UpdateInGroup(typeof(LateSimulationSystemGroup))]
    public partial class LateSimulationJobSchedulerSystem : IJobSchedulerSystem
    {
        #region Methods
        /// <summary>
        /// Preserve keeps this constructor, which the world reaches only through reflection, when
        /// managed code is stripped.
        /// </summary>
        [Preserve]
        public LateSimulationJobSchedulerSystem()
        {

        }
        #endregion
    }
}
