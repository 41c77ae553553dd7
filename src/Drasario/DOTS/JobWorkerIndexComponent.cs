/*
 * Shared component that tags entities with a job worker index handed out round-robin from a static
 * counter, so entities group into chunks per index.
 */
using Unity.Entities;
using Unity.Jobs.LowLevel.Unsafe;

namespace Drasario.DOTS
{
    public struct JobWorkerIndexComponent : ISharedComponentData
    {
        #region Static Fields
        public static int CurrentJobWorkerIndex = 0;
        #endregion // Static Fields

        #region Static Methods
        public static JobWorkerIndexComponent CreateWithAutoIncrement()
        {
            JobWorkerIndexComponent newJobWorkerIndexComponent = new JobWorkerIndexComponent { Value = CurrentJobWorkerIndex };

            if (JobsUtility.JobWorkerCount > 0)
            {
                // With 3 workers, successive calls return 0, 1, 2, 0; with no workers the counter
                // stays at 0.
                CurrentJobWorkerIndex = (CurrentJobWorkerIndex + 1) % JobsUtility.JobWorkerCount;
            }
            else
            {
                CurrentJobWorkerIndex = 0;
            }

            return newJobWorkerIndexComponent;
        }
        #endregion // Static Methods

        #region Fields
        public int Value;
        #endregion // Fields
    }
}
