/*
 * Drives Common's frame-based pieces through Engine. These cover root scene loading on game load,
 * queued async operations and time record replay. They also cover quality lookup by type and by
 * tag context, duplicate singleton handling and pruning of destroyed action subscribers. Engine
 * tests begin with Engine.Reset, because scenes and managers persist between tests. Private fields
 * are filled by reflection or the SceneFile helpers, since the types expose no setters for them.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Common.Record;
using Drasario.GCU3;
using Drasario.GCU3.Graphics.Water;
using Drasario.Terrain;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Common
{
    // The jobs of Common that run through the engine's frames share one collection: the engine
    // stand-in, the root manager and the operation manager are process-wide.
    [Collection("Engine")]
    public class CommonJobsTests
    {
        /// <summary>
        /// This must equal the root scene path in the shipped project variables, as the first test
        /// asserts against Project.RootManagerScenePath.
        /// </summary>
        const string RootScenePath = "Drasario/Runtime/Scenes/RootManagerScene";

        /// <summary>
        /// Walks up from the test binary folder to each parent until one holds
        /// src/Drasario/Common/Resources/ProjectVariables.json. It returns null if none does, which
        /// RegisterProjectAndRootScene then fails on.
        /// </summary>
        static string ShippedProjectVariables()
        {
            for (var dir = new DirectoryInfo(System.AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string file = Path.Combine(dir.FullName, "src", "Drasario", "Common", "Resources", "ProjectVariables.json");
                if (File.Exists(file)) return File.ReadAllText(file);
            }
            return null;
        }

        /// <summary>
        /// Serves the shipped JSON as the ProjectVariables resource and makes loading the root
        /// scene create a GameObject carrying a RootManager.
        /// </summary>
        static void RegisterProjectAndRootScene()
        {
            string json = ShippedProjectVariables();
            Assert.NotNull(json);
            Engine.RegisterResource("ProjectVariables", () => new TextAsset(json));
            Engine.RegisterScene(RootScenePath, scene => new GameObject("Managers").AddComponent<RootManager>());
        }

        [Fact]
        public void GameLoadHookLoadsTheRootSceneAndShowsTheOtherScenesOnceItsManagerIsFound()
        {
            Engine.Reset();
            RegisterProjectAndRootScene();
            Engine.RegisterScene("Menu", scene => new GameObject("MenuRoot"));
            // The menu scene is loaded and one frame run, so MenuRoot exists before the game-load
            // hook runs.
            SceneManager.LoadScene("Menu");
            Engine.RunFrame();
            GameObject menuRoot = GameObject.Find("MenuRoot");
            Assert.NotNull(menuRoot);

            Assert.Equal(RootScenePath, Project.RootManagerScenePath);
            // OnGameLoad hides the roots of scenes already open until the root manager is found.
            RootManager.OnGameLoad();
            Assert.False(menuRoot.activeSelf);

            // Frames run until IsReady holds, within the limit of 10, after which the menu root is
            // active again.
            Assert.True(Engine.RunUntil(RootManager.IsReady, 10));
            Assert.True(menuRoot.activeSelf);
            // GetSceneByName takes the short scene name, not the registered path.
            Scene rootScene = SceneManager.GetSceneByName("RootManagerScene");
            Assert.True(rootScene.isLoaded);
            Assert.True(RootManager.IsRootManagerScene(rootScene));
        }

        [Fact]
        public void RootSceneAlreadyOpenIsRecognisedAsTheRootScene()
        {
            Engine.Reset();
            RegisterProjectAndRootScene();
            // Here the root scene is open before OnGameLoad, so the manager already exists when
            // the hook runs.
            SceneManager.LoadScene(RootScenePath);
            Engine.RunFrame();

            RootManager.OnGameLoad();

            Scene rootScene = SceneManager.GetSceneByName("RootManagerScene");
            // No frame runs after OnGameLoad, so readiness must come from finding the existing
            // manager.
            Assert.True(RootManager.IsReady());
            // Scene loading leaves the root scene out of its unloads through this check.
            Assert.True(RootManager.IsRootManagerScene(rootScene));
        }

        /// <summary>
        /// Logs a start entry, waits one frame per count, then logs an end entry, so the log shows
        /// whether two steps overlap.
        /// </summary>
        static IEnumerator Step(List<string> log, string name, int frames)
        {
            log.Add(name + " start");
            for (int i = 0; i < frames; i++) yield return null;
            log.Add(name + " end");
        }

        [Fact]
        public void QueuedOperationsRunOneAfterAnotherInTheFrameLoop()
        {
            Engine.Reset();
            new GameObject("UpdateManager").AddComponent<SceneUpdateManager>();
            var log = new List<string>();
            var queue = new QueuedAsyncOperations();
            queue.AddOperation(new IAsyncOperation(Step(log, "a", 2), "a"));
            queue.AddOperation(new IAsyncOperation(Step(log, "b", 1), "b"));
            bool done = false;
            // Done fires when the queue finishes, which is what stops the frame loop below.
            queue.Done += op => done = true;

            queue.Execute();

            Assert.True(Engine.RunUntil(() => done, 20));
            // b starts only after a ends, so the queue runs its operations one at a time in the
            // order they were added.
            Assert.Equal(new[] { "a start", "a end", "b start", "b end" }, log);
            Assert.True(queue.GetOperation(0).IsDone && queue.GetOperation(1).IsDone);
        }

        [Fact]
        public void TimeRecordReplaysTheRecordedTimeBetweenSteps()
        {
            // A record with room for 8 steps.
            var record = new TimeRecordHandler<StepList<TimeStep>>(8);
            record.Run();
            // In write mode, each Execute(0.1) records a step. The three steps sit at 0, 0.1 and
            // 0.2, so step 2 has time 0.2.
            record.Execute(0.1f);
            record.Execute(0.1f);
            record.Execute(0.1f);
            Assert.Equal(3, record.StepsCount);
            Assert.Equal(0.2f, record.GetStepTime(2), 5);

            // With Write off the record replays. Time 0.15 falls between step 1 (0.1) and step 2
            // (0.2), so the current index is 1 and the time stays 0.15.
            record.Write = false;
            record.SetStepIndexAndRatio(0.15f);
            record.Execute(0f);

            Assert.Equal(1, record.CurrentStepIndex);
            Assert.Equal(0.15f, record.Time, 5);
        }

        /// <summary>
        /// Builds a ContextualQuality whose only set field is _quality, leaving its context at
        /// default.
        /// </summary>
        static ContextualQuality Contextual(Quality quality)
        {
            var contextual = new ContextualQuality();
            typeof(ContextualQuality).GetField("_quality", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(contextual, quality);
            return contextual;
        }

        [Fact]
        public void QualityManagerHandsOutTheFirstQualityOfTheAskedTypeElseADefaultOne()
        {
            Engine.Reset();
            var pilot = ScriptableObject.CreateInstance<PilotQuality>();
            var terrain = ScriptableObject.CreateInstance<TerrainQuality>();
            var manager = new GameObject("Quality").AddComponent<QualityManager>();
            // The list is filled before the first frame, so the manager's start-up sees both
            // qualities.
            typeof(QualityManager).GetField("_allQualities", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(manager, new List<ContextualQuality> { Contextual(pilot), Contextual(terrain) });
            Engine.RunFrame();

            // The terrain quality is the first of its type in the list, so that exact instance
            // comes back.
            Assert.Same(terrain, QualityManager.GetQuality<TerrainQuality>());
            // No water quality is listed, so each call makes a new default instance and two calls
            // give different objects.
            GCU3WaterQuality water = QualityManager.GetQuality<GCU3WaterQuality>();
            Assert.NotNull(water);
            Assert.NotSame(water, QualityManager.GetQuality<GCU3WaterQuality>());
        }

        /// <summary>
        /// Counts calls to Initialized; the static counter is reset at the start of its test.
        /// </summary>
        public class CountedSingleton : Singleton<CountedSingleton>
        {
            public static int Initializations;
            protected override void Initialized() { Initializations++; }
        }

        [Fact]
        public void GlobalSingletonKeepsTheFirstAndDoesNotInitializeTheDuplicate()
        {
            Engine.Reset();
            CountedSingleton.Initializations = 0;
            var first = new GameObject("First").AddComponent<CountedSingleton>();
            var second = new GameObject("Second").AddComponent<CountedSingleton>();

            // The duplicate component is destroyed, so it compares equal to null through Unity's
            // object equality.
            Assert.True(second == null);
            Assert.Same(first, Singleton<CountedSingleton>.TryGetInstance);
            Assert.Equal(1, CountedSingleton.Initializations);
            // Removing the first instance lets later tests create their own.
            Object.DestroyImmediate(first.gameObject);
        }

        /// <summary>
        /// Builds a TagSet asset with tag id 1 named Low and id 2 named High.
        /// </summary>
        static TagSet TagSetNamed(string name)
        {
            var tagSet = (TagSet)Drasario.Player.SceneFile.Asset("Drasario.Common.Quality.TagSet", ("_tags", new object[]
            {
                Drasario.Player.SceneFile.F(("_uniqueId", 1), ("_name", "Low")),
                Drasario.Player.SceneFile.F(("_uniqueId", 2), ("_name", "High")),
            }));
            tagSet.name = name;
            return tagSet;
        }

        /// <summary>
        /// A ContextualTag naming one tag id within a given set.
        /// </summary>
        static ContextualTag TagOf(TagSet tagSet, int id) => (ContextualTag)Drasario.Player.SceneFile.New("Drasario.Common.Quality.ContextualTag", ("_tagSet", tagSet), ("_tagUniqueId", id));

        [Fact]
        public void QualityContextIsNotPassedByATagSetFoundInAnEarlierFailedCheck()
        {
            Engine.Reset();
            TagSet platform = TagSetNamed("Platform"), user = TagSetNamed("User");
            var terrain = ScriptableObject.CreateInstance<TerrainQuality>();
            // The context requires Platform tag 1 and User tag 1.
            var context = Drasario.Player.SceneFile.New("Drasario.Common.Quality.QualityContext", ("_contextualTags", new object[] { TagOf(platform, 1), TagOf(user, 1) }));
            var contextual = Drasario.Player.SceneFile.New("Drasario.Common.Quality.ContextualQuality", ("_quality", terrain), ("_context", context));
            var manager = new GameObject("Quality").AddComponent<QualityManager>();
            // Only the Platform set is known to the manager, and its current tag is then set to 2
            // (High).
            Drasario.Player.SceneFile.Set(manager, ("_allQualities", new object[] { contextual }), ("_tagSets", new object[] { platform }));
            ((Dictionary<TagSet, int>)Drasario.Player.SceneFile.Get(manager, "_currentTags"))[platform] = 2;
            Engine.RunFrame();

            // Platform Low from the user's tag, and no User tag set: not this context.
            Assert.NotSame(terrain, QualityManager.GetQuality<TerrainQuality>(Drasario.Player.SceneFile.Set(new UserQualityTags(), ("_userTag", TagOf(platform, 1)))));
            // The current Platform High does not fit the context either.
            Assert.NotSame(terrain, QualityManager.GetQuality<TerrainQuality>(Drasario.Player.SceneFile.Set(new UserQualityTags(), ("_userTag", TagOf(user, 1)))));
        }

        class Listener : MonoBehaviour
        {
            public void OnEvent() { }
        }

        [Fact]
        public void ActionCheckPrunesADestroyedSubscriberBeforeALiveOne()
        {
            Engine.Reset();
            var dead = new GameObject("Dead").AddComponent<Listener>();
            var alive = new GameObject("Alive").AddComponent<Listener>();
            // The destroyed subscriber comes first in the invocation list, so pruning must get
            // past it to reach the live one.
            System.Action action = dead.OnEvent;
            action += alive.OnEvent;
            Object.DestroyImmediate(dead.gameObject);

            // IsActionValid rewrites the action through ref, leaving only the live subscriber.
            Assert.True(Drasario.Common.Utils.IsActionValid(ref action));
            Assert.Same(alive, Assert.Single(action.GetInvocationList()).Target);
        }
    }
}
