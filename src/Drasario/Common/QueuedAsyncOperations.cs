using System.Collections;

namespace Drasario.Common
{
    /// <summary>
    /// Runs its operations one after the other, in the order they were added.
    /// </summary>
    public class QueuedAsyncOperations : IAsyncOperationGroup
    {
        public override IEnumerator OnExecute()
        {
            // Operations added while the queue runs are run too.
            for (int i = 0; i < _operations.Count; i++)
            {
                yield return _operations[i];
            }
        }
    }
}
