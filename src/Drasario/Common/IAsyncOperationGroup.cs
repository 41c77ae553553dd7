/*
 * Holds child operations in a list and reports their average progress as the group's own.
 * AddOperation ignores null, and Abort aborts every child before aborting the group itself.
 */
using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// An operation made of other operations; it is done when all of them are.
    /// </summary>
    public abstract class IAsyncOperationGroup : IAsyncOperation
    {
        protected readonly List<IAsyncOperation> _operations = new List<IAsyncOperation>();

        public int OperationCount => _operations.Count;

        public IAsyncOperation GetOperation(int index)
        {
            return _operations[index];
        }

        public void AddOperation(IAsyncOperation operation)
        {
            if (operation != null)
            {
                _operations.Add(operation);
            }
        }

        public void RemoveAllOperations()
        {
            _operations.Clear();
        }

        public override bool HasProgress => true;

        public override float Progress
        {
            get
            {
                // A done group reports 1 and an empty group reports 0. Otherwise the children are
                // averaged: children at 1, 0.5 and 0 give 1.5 / 3 = 0.5.
                if (IsDone || _operations.Count == 0)
                {
                    return IsDone ? 1.0f : 0.0f;
                }

                float progress = 0.0f;
                foreach (IAsyncOperation operation in _operations)
                {
                    progress += operation.Progress;
                }
                return progress / _operations.Count;
            }
        }

        public override void Abort()
        {
            foreach (IAsyncOperation operation in _operations)
            {
                operation.Abort();
            }
            base.Abort();
        }
    }
}
