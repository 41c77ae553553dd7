/*
 * Tests PriorityManager's queue: requests tagged with a context and an element run in the order
 * the settings give, and execution preventers either hold or cancel that queue. Settings,
 * collections and parameters are filled through Set. StartManager resets the engine and builds the
 * settings. It adds the manager next to a GameModeManager and runs one frame, so the manager is
 * ready before requests arrive. Each request's task logs its name and may run an extra action, so
 * the log shows the order in which tasks ran.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PriorityManagement;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3Game
{
    [Collection("Engine")]
    public class PriorityManagerTests
    {
        /// <summary>
        /// Finds only non-public fields declared on the object's own type. For a field on a base
        /// type, GetField returns null and the SetValue call throws NullReferenceException.
        /// </summary>
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        static PriorityManagerSettings.ContextualElementsCollection Collection(int context, params int[] elements)
        {
            var collection = new PriorityManagerSettings.ContextualElementsCollection();
            Set(collection, "_contextId", (UniqueId)context);
            var ordered = new List<UniqueId>();
            foreach (int element in elements) ordered.Add((UniqueId)element);
            Set(collection, "_orderedElements", ordered);
            return collection;
        }

        /// <summary>
        /// The task ignores its token, logs the name, invokes during if one was given, and
        /// completes at once.
        /// </summary>
        static PriorityRequest Request(int context, int element, List<string> log, string name, System.Action during = null)
        {
            var parameters = new PriorityParameters();
            Set(parameters, "_priorityContext", (UniqueId)context);
            Set(parameters, "_priorityElement", (UniqueId)element);
            return new PriorityRequest(parameters, token => { log.Add(name); during?.Invoke(); return Task.CompletedTask; });
        }

        static PriorityManager StartManager()
        {
            Engine.Reset();
            var settings = ScriptableObject.CreateInstance<PriorityManagerSettings>();
            // Context 10 orders elements 1 then 2, and context 20 holds element 3. The list puts
            // context 10 before context 20.
            Set(settings, "_contextualElementCollections", new List<PriorityManagerSettings.ContextualElementsCollection>
            {
                Collection(10, 1, 2),
                Collection(20, 3),
            });

            var root = new GameObject("Managers");
            root.AddComponent<GameModeManager>();
            var manager = root.AddComponent<PriorityManager>();
            Set(manager, "_settings", settings);
            Engine.RunFrames(1);
            return manager;
        }

        [Fact]
        public void QueuedRequestsRunByContextThenElementOrder()
        {
            PriorityManager manager = StartManager();
            var log = new List<string>();

            // The requests are queued in mixed order and all run on the next frame.
            manager.RequestTaskExecution(Request(99, 1, log, "unknown context"));
            manager.RequestTaskExecution(Request(20, 3, log, "second context"));
            manager.RequestTaskExecution(Request(10, 99, log, "unknown element"));
            manager.RequestTaskExecution(Request(10, 2, log, "second element"));
            manager.RequestTaskExecution(Request(10, 1, log, "first element"));
            Engine.RunFrames(1);

            // Context 10's listed elements 1 and 2 run first in their listed order, then its
            // unknown element 99. Context 20 follows, and the unknown context 99 runs last.
            Assert.Equal(new[] { "first element", "second element", "unknown element", "second context", "unknown context" }, log);
        }

        [Fact]
        public void PreventerHoldsRunsAndCancellingDropsTheRestOfTheQueue()
        {
            PriorityManager manager = StartManager();
            var log = new List<string>();
            object blocker = new object();

            // false makes this preventer only hold the queue; the canceller below passes true.
            manager.AddExecutionPreventer(blocker, false);
            manager.RequestTaskExecution(Request(10, 1, log, "held"));
            // Two frames pass with the request queued but not run.
            Engine.RunFrames(2);
            Assert.Empty(log);

            // Removing the blocker lets "held" run first on the next frame, ahead of the two
            // requests queued after it.
            manager.RemoveExecutionPreventer(blocker);
            object canceller = new object();
            // While it runs, this task adds a cancelling preventer, which drops the requests still
            // waiting, so "dropped" never runs.
            manager.RequestTaskExecution(Request(10, 2, log, "cancels", () => manager.AddExecutionPreventer(canceller, true)));
            manager.RequestTaskExecution(Request(20, 3, log, "dropped"));
            Engine.RunFrames(1);
            Assert.Equal(new[] { "held", "cancels" }, log);

            // Removing the canceller does not bring the dropped request back.
            manager.RemoveExecutionPreventer(canceller);
            Engine.RunFrames(2);
            Assert.Equal(new[] { "held", "cancels" }, log);

            // A request made after that runs as usual.
            manager.RequestTaskExecution(Request(20, 3, log, "later"));
            Engine.RunFrames(1);
            Assert.Equal(new[] { "held", "cancels", "later" }, log);
        }
    }
}
