// Stand-in for the Unity engine's start and player loop: not the engine; runs the load hooks, the scenes built in
// code, and frames of the player loop (time, FixedUpdate, Update, coroutines, awaited continuations, LateUpdate,
// end of frame, destruction), with the main-thread SynchronizationContext.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// The engine-side driver: start the game, register scenes and resources built in code, run frames.
    /// Typical use: <c>Engine.RegisterScene("Assets/Scenes/Boot.unity", scene => { ... build objects ... });</c>
    /// then <c>Engine.Start(gameAssembly, "Boot");</c> then <c>Engine.RunFrames(n)</c> or
    /// <c>Engine.RunUntil(() => done, maxFrames)</c>; <c>Engine.Reset()</c> between tests.
    /// </summary>
    public static class Engine
    {
        static bool s_Initialized;
        static int s_MainThreadId;
        static MainThreadContext s_Context;
        static readonly List<(float due, Action action)> s_Scheduled = new List<(float, Action)>();
        static readonly Dictionary<Type, Action> s_BuiltIn = new Dictionary<Type, Action>();
        static readonly List<Func<object, Func<bool>>> s_YieldHandlers = new List<Func<object, Func<bool>>>();
        static float s_FixedAccumulator;

        /// <summary>Seconds of unscaled time that each frame advances (default 1/60).</summary>
        public static float FrameStep { get; set; } = 1f / 60f;

        /// <summary>When true, each frame lasts at least FrameStep of real time (for code that waits on real time, e.g. Task.Delay).</summary>
        public static bool PaceToRealTime { get; set; }

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>True while a frame is running.</summary>
        public static bool InFrame { get; private set; }

        public static bool IsMainThread => !s_Initialized || Thread.CurrentThread.ManagedThreadId == s_MainThreadId;
        public static SynchronizationContext MainThreadContext => s_Context;

        /// <summary>Prepares the engine on the calling thread (which becomes the main thread). Called by the other calls.</summary>
        public static void Initialize()
        {
            if (s_Initialized) { InstallContext(); return; }
            s_Initialized = true;
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            s_Context = new MainThreadContext();
            InstallContext();
            RegisterBuiltIns();
        }

        static void InstallContext()
        {
            if (Thread.CurrentThread.ManagedThreadId != s_MainThreadId)
                s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (SynchronizationContext.Current != s_Context) SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        /// <summary>
        /// Starts the game as the engine does: runs the assembly's load hooks in their order and loads the first
        /// scene (registered with <see cref="RegisterScene"/>), if given, between BeforeSceneLoad and AfterSceneLoad.
        /// </summary>
        public static void Start(Assembly assembly, string firstScene = null, Action<MethodInfo> onHook = null)
        {
            Initialize();
            RunHooks(assembly, RuntimeInitializeLoadType.SubsystemRegistration, onHook);
            RunHooks(assembly, RuntimeInitializeLoadType.AfterAssembliesLoaded, onHook);
            RunHooks(assembly, RuntimeInitializeLoadType.BeforeSplashScreen, onHook);
            RunHooks(assembly, RuntimeInitializeLoadType.BeforeSceneLoad, onHook);
            if (firstScene != null) SceneManager.LoadFirstScene(firstScene);
            RunHooks(assembly, RuntimeInitializeLoadType.AfterSceneLoad, onHook);
        }

        // A hook that throws is logged and the others still run, as in the engine. The packages'
        // own hooks (in these stand-ins, e.g. the entities world bootstrap) run with the game's.
        static void RunHooks(Assembly assembly, RuntimeInitializeLoadType loadType, Action<MethodInfo> onHook)
        {
            var hooks = new List<MethodInfo>();
            if (assembly != typeof(Engine).Assembly) hooks.AddRange(LoadHooks.Find(typeof(Engine).Assembly, loadType));
            hooks.AddRange(LoadHooks.Find(assembly, loadType));
            foreach (MethodInfo hook in hooks)
            {
                onHook?.Invoke(hook);
                try { hook.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Registers a scene built in code, by its path (its name is the file name without extension).</summary>
        public static void RegisterScene(string path, Action<Scene> build) => SceneManager.Register(path, build);

        /// <summary>Registers an object that Resources.Load returns for the path (e.g. a prefab made with <see cref="CreatePrefab"/>).</summary>
        public static void RegisterResource(string path, Func<Object> load) => Resources.Register(path, load);

        /// <summary>Makes a GameObject that is an asset (a prefab): not in any scene, no lifecycle; Instantiate copies it.</summary>
        public static GameObject CreatePrefab(string name, Action<GameObject> build = null, bool rectTransform = false)
        {
            var go = new GameObject(name, true, rectTransform);
            build?.Invoke(go);
            return go;
        }

        /// <summary>
        /// Runs <paramref name="build"/> with the scripts' Awake and OnEnable held back until it returns, as when the
        /// engine loads objects with their fields already set (scenes are built this way).
        /// </summary>
        public static void Build(Action build) => Lifecycle.Deferred(build);

        /// <summary>Names a layer (0..31), as the project's settings do for the engine; LayerMask.NameToLayer finds it.</summary>
        public static void DefineLayer(int layer, string name)
        {
            if (layer < 0 || layer > 31) throw new ArgumentOutOfRangeException(nameof(layer));
            LayerMask.SetLayerName(layer, name);
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void RunFrame()
        {
            Initialize();
            if (InFrame) throw new InvalidOperationException("A frame is already running.");
            InFrame = true;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Time.BeginFrame(FrameStep);
                PlayerLoopSystem loop = LowLevel.PlayerLoop.GetCurrentPlayerLoop();
                RunSystem(loop);
            }
            finally { InFrame = false; }
            if (QuitRequested) { Shutdown(); return; }
            if (PaceToRealTime)
            {
                double left = FrameStep - watch.Elapsed.TotalSeconds;
                if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
            }
        }

        /// <summary>Runs <paramref name="frames"/> frames (fewer if Application.Quit is called).</summary>
        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames && !QuitRequested; i++) RunFrame();
        }

        /// <summary>Runs frames until <paramref name="condition"/> is true (checked before each frame); false if maxFrames ran out.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 10000)
        {
            Initialize();
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                if (QuitRequested) return false;
                RunFrame();
            }
            return condition();
        }

        /// <summary>Runs frames for <paramref name="seconds"/> of unscaled game time.</summary>
        public static void RunFor(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameStep));
            RunFrames(frames);
        }

        /// <summary>Calls the action after <paramref name="seconds"/> of game time (checked each frame).</summary>
        public static void Schedule(float seconds, Action action)
        {
            s_Scheduled.Add((Time.time + seconds, action));
        }

        /// <summary>Lets a stand-in area hook a built-in step of the player loop (e.g. typeof(PlayerLoop.FixedUpdate.PhysicsFixedUpdate)).</summary>
        public static void SetBuiltIn(Type playerLoopStep, Action run)
        {
            Initialize();
            if (s_BuiltIn.TryGetValue(playerLoopStep, out Action existing)) s_BuiltIn[playerLoopStep] = existing + run;
            else s_BuiltIn[playerLoopStep] = run;
        }


        internal static bool TryGetYieldWait(object value, out Func<bool> ready)
        {
            foreach (var h in s_YieldHandlers)
            {
                ready = h(value);
                if (ready != null) return true;
            }
            ready = null;
            return false;
        }

        // ---- events other stand-in areas may listen to ----
        public static event Action<Component> ComponentAdded;
        public static event Action<Object> ObjectDestroyed;
        public static event Action<Behaviour> BehaviourEnabledChanged;
        public static event Action<Transform> TransformChanged;
        public static event Action<GameObject, PrimitiveType> PrimitiveCreated;
        /// <summary>Raised by Instantiate for each copied component or object (source, copy) after its serialized fields are copied.</summary>
        public static event Action<Object, Object> ObjectCloned;
        internal static void RaiseObjectCloned(Object from, Object to) => ObjectCloned?.Invoke(from, to);
        internal static void RaiseComponentAdded(Component c) => ComponentAdded?.Invoke(c);
        internal static void RaiseObjectDestroyed(Object o) => ObjectDestroyed?.Invoke(o);
        internal static void RaiseBehaviourEnabledChanged(Behaviour b) => BehaviourEnabledChanged?.Invoke(b);
        internal static void RaiseTransformChanged(Transform t) => TransformChanged?.Invoke(t);
        internal static void RaisePrimitiveCreated(GameObject go, PrimitiveType t) => PrimitiveCreated?.Invoke(go, t);

        /// <summary>Destroys every object, entities world and scene and resets time: a fresh engine (for tests).</summary>
        public static void Reset()
        {
            Initialize();
            foreach (Object o in Object.AllLiveObjects())
                if (o is GameObject go && go.m_Transform.m_Parent == null) Lifecycle.DestroyNow(go);
            foreach (Object o in Object.AllLiveObjects())
                if (o is ScriptableObject) Lifecycle.DestroyNow(o);
            Lifecycle.ProcessDestroyQueue();
            // The next start's bootstrap makes a new default world (the old one, out of the reset player loop, would never update).
            Unity.Entities.StandIn.WorldPlayerLoop.Shutdown();
            // Nor its input: no device, action or listener of the old game, and the input update without the old input files.
            UnityEngine.InputSystem.InputSystem.ResetForNewProcess();
            s_BuiltIn[typeof(PlayerLoop.PreUpdate.NewInputUpdate)] = UnityEngine.InputSystem.InputSystem.Update;
            Coroutines.Clear();
            Invokes.Clear();
            LowLevel.PlayerLoop.SetPlayerLoop(LowLevel.PlayerLoop.GetDefaultPlayerLoop());
            SceneManager.ResetAll();
            s_Scheduled.Clear();
            s_FixedAccumulator = 0f;
            QuitRequested = false;
            s_ShutDown = false;
            Time.s_Time = Time.s_UnscaledTime = Time.s_DeltaTime = Time.s_UnscaledDeltaTime = 0f;
            Time.s_TimeAsDouble = Time.s_UnscaledTimeAsDouble = 0;
            Time.s_FixedTime = Time.s_FixedUnscaledTime = 0f;
            Time.s_FixedTimeAsDouble = 0;
            Time.s_FrameCount = 0;
            Time.s_LastRealtime = 0f;
            Time.timeScale = 1f;
            s_Context.Clear();
        }

        // ---- the loop ----
        static void RunSystem(PlayerLoopSystem system)
        {
            if (system.type == typeof(PlayerLoop.FixedUpdate))
            {
                RunFixedSteps(system);
                return;
            }
            RunOne(system);
        }

        static void RunOne(PlayerLoopSystem system)
        {
            if (system.type != null && s_BuiltIn.TryGetValue(system.type, out Action builtIn)) Guard(builtIn);
            if (system.updateDelegate != null) Guard(() => system.updateDelegate());
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem sub in system.subSystemList) RunSystem(sub);
        }

        static void RunFixedSteps(PlayerLoopSystem system)
        {
            float fixedStep = Time.fixedDeltaTime;
            if (fixedStep <= 0f) return;
            s_FixedAccumulator += Time.s_DeltaTime;
            int steps = 0;
            while (s_FixedAccumulator >= fixedStep - 1e-6f && steps < 20)
            {
                s_FixedAccumulator -= fixedStep;
                steps++;
                Time.s_FixedTime += fixedStep;
                Time.s_FixedTimeAsDouble += fixedStep;
                Time.s_FixedUnscaledTime += Time.fixedUnscaledDeltaTime;
                Time.s_InFixedTimeStep = true;
                try { RunOne(system); }
                finally { Time.s_InFixedTimeStep = false; }
            }
            if (steps == 20) s_FixedAccumulator = 0f;
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void ForBehaviours(Action<MonoBehaviour> each)
        {
            foreach (MonoBehaviour mb in Lifecycle.Snapshot())
            {
                if (mb.m_Destroyed || !mb.m_Enabled || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy) continue;
                each(mb);
            }
        }

        static void StartPending() => ForBehaviours(Lifecycle.StartIfNeeded);

        static void CallOnBehaviours(string message)
        {
            StartPending();
            ForBehaviours(mb =>
            {
                if (!mb.m_Started) return;
                if (Lifecycle.Has(mb, message)) Lifecycle.Call(mb, message);
            });
        }

        static void RunScheduled()
        {
            if (s_Scheduled.Count == 0) return;
            float now = Time.time;
            var due = s_Scheduled.FindAll(s => s.due <= now);
            if (due.Count == 0) return;
            s_Scheduled.RemoveAll(s => s.due <= now);
            foreach (var s in due) Guard(s.action);
        }

        static void RegisterBuiltIns()
        {
            s_BuiltIn[typeof(PlayerLoop.Initialization.PlayerUpdateTime)] = () => { };
            s_BuiltIn[typeof(PlayerLoop.EarlyUpdate.UpdatePreloading)] = SceneManager.ProcessPending;
            s_BuiltIn[typeof(PlayerLoop.PreUpdate.NewInputUpdate)] = UnityEngine.InputSystem.InputSystem.Update;
            s_BuiltIn[typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)] = () => CallOnBehaviours("FixedUpdate");
            s_BuiltIn[typeof(PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate)] = () => Coroutines.Resume(Coroutines.WaitKind.FixedUpdate);
            s_BuiltIn[typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate)] = () => CallOnBehaviours("Update");
            s_BuiltIn[typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)] = () =>
            {
                Coroutines.Resume(Coroutines.WaitKind.NextFrame);
                Invokes.Run();
                RunScheduled();
            };
            s_BuiltIn[typeof(PlayerLoop.Update.ScriptRunDelayedTasks)] = () => s_Context.Pump();
            s_BuiltIn[typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)] = () => CallOnBehaviours("LateUpdate");
            s_BuiltIn[typeof(PlayerLoop.PostLateUpdate.PlayerUpdateCanvases)] = Canvas.ForceUpdateCanvases;
            s_BuiltIn[typeof(PlayerLoop.PostLateUpdate.PlayerSendFrameStarted)] = Lifecycle.ProcessDestroyQueue;
            s_BuiltIn[typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering)] = () =>
            {
                Coroutines.Resume(Coroutines.WaitKind.EndOfFrame);
                Lifecycle.ProcessDestroyQueue();
            };
        }

        /// <summary>The exit code given to Application.Quit.</summary>
        public static int ExitCode => Application.ExitCode;

        /// <summary>Application.Quit: the engine quits at the end of the current frame (at once outside a frame).</summary>
        internal static void RequestQuit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            if (!InFrame) Shutdown();
        }

        /// <summary>
        /// The engine's shutdown: OnApplicationQuit to every script, Application.quitting, then every object is
        /// disabled and destroyed (OnDisable, OnDestroy).
        /// </summary>
        static bool s_ShutDown;

        static void Shutdown()
        {
            if (s_ShutDown) return;
            s_ShutDown = true;
            foreach (MonoBehaviour mb in Lifecycle.Snapshot())
                if (!mb.m_Destroyed) Lifecycle.Call(mb, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (Object o in Object.AllLiveObjects())
                if (o is GameObject go && !go.m_Destroyed && go.m_Transform.m_Parent == null && go.isPartOfScene) Lifecycle.DestroyNow(go);
            Lifecycle.ProcessDestroyQueue();
        }

    }

    /// <summary>The main thread's SynchronizationContext: posted continuations run inside the frame loop.</summary>
    public sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback cb, object state, ManualResetEventSlim done)> m_Queue =
            new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state, null));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Engine.IsMainThread) { d(state); return; }
            using var done = new ManualResetEventSlim(false);
            m_Queue.Enqueue((d, state, done));
            done.Wait();
        }

        internal void Pump()
        {
            int n = m_Queue.Count;
            for (int i = 0; i < n && m_Queue.TryDequeue(out var item); i++)
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { item.done?.Set(); }
            }
        }

        internal void Clear()
        {
            while (m_Queue.TryDequeue(out var item)) item.done?.Set();
        }
    }
}
