/*
 * Holds the boot sequence until each given step reports IsDone, polling the steps in order and
 * yielding between polls; with no steps it finishes at once.
 */
using System.Threading.Tasks;

namespace Drasario.Core.Boot
{
    public class BootStepBlocker : IBootStep
    {
        private IBootStep[] _blockingSteps;

        public BootStepBlocker(params IBootStep[] blockingSteps) : base("BootStepBlocker")
        {
            _blockingSteps = blockingSteps;
        }

        protected override async Task InternalProcess()
        {
            int stepIndex = 0;
            while (stepIndex < _blockingSteps.Length)
            {
                if (!_blockingSteps[stepIndex].IsDone)
                {
                    await Task.Yield();
                }
                else
                {
                    stepIndex++;
                }
            }

            // Drops the step references once all steps are done.
            _blockingSteps = null;
        }
    }
}
