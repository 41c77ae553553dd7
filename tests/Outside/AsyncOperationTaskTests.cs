using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// A game mode's required operation built from a task (as the engineers module builds it, with
    /// the function alone): it ends in the frame loop once the task has completed, not before.
    /// </summary>
    [Collection("Engine")]
    public class AsyncOperationTaskTests
    {
        [Fact]
        public void OperationEndsOnlyAfterItsTaskCompletes()
        {
            Engine.Reset();
            new GameObject("UpdateManager").AddComponent<SceneUpdateManager>();
            var taskSource = new TaskCompletionSource<bool>();
            int calls = 0;
            var operation = new AsyncOperationTask(() => { calls++; return taskSource.Task; });
            bool done = false;
            operation.Done += _ => done = true;

            operation.Execute();
            Engine.RunFrames(5);
            Assert.False(done);
            Assert.Equal(1, calls);

            taskSource.SetResult(true);
            Assert.True(Engine.RunUntil(() => done, 10));
            Assert.True(operation.IsDone);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void FunctionGivingNoTaskEndsTheOperationAtOnce()
        {
            Engine.Reset();
            new GameObject("UpdateManager").AddComponent<SceneUpdateManager>();
            var operation = new AsyncOperationTask(() => null, "no task");
            bool done = false;
            operation.Done += _ => done = true;

            operation.Execute();

            Assert.True(Engine.RunUntil(() => done, 3));
        }
    }
}
