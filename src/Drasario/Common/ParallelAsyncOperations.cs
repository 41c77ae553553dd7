using System.Collections;

namespace Drasario.Common
{
    /// <summary>
    /// Starts all its operations at once and ends when the last one is done.
    /// </summary>
    public class ParallelAsyncOperations : IAsyncOperationGroup
    {
        public override IEnumerator OnExecute()
        {
            for (int i = 0; i < _operations.Count; i++)
            {
                _operations[i].Execute();
            }

            for (int i = 0; i < _operations.Count; i++)
            {
                while (!_operations[i].IsDone)
                {
                    yield return null;
                }
            }
        }
    }
}
