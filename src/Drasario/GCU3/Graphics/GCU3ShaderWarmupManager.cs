/*
 * Warms up shader pipeline states from two GraphicsStateCollections in turn, a serialized local
 * one and one loaded through Addressables, spreading the work over many yields. OnEnable registers
 * the static instance and starts PreloadWarmupProgressive, which loads the bundle collection, sums
 * the state counts of both, then awaits WarmUp on each. WarmUp schedules batches of states as
 * jobs, keeps their handles in a FIFO queue and yields between calls, while RetireCompletedHandles
 * advances the warmed count as jobs finish. The static properties and object-returning getters
 * expose progress to readers such as the progress widget.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Experimental.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using Debug = UnityEngine.Debug;

namespace Drasario.GCU3.Graphics
{
    public class GCU3ShaderWarmupManager : MonoBehaviour
    {
        /// <summary>
        /// Target main-thread time for one scheduling call; WarmUp rescales the batch size toward
        /// it.
        /// </summary>
        const float WARMUP_MAIN_THREAD_BUDGET_SECONDS = 0.004f;
        /// <summary>
        /// Caps in-flight states at worker count times this value: with 4 workers, at most 32
        /// states may be scheduled but not yet warmed.
        /// </summary>
        const int WARMUP_QUEUED_PSOS_PER_WORKER = 8;
        /// <summary>
        /// Upper clamp for the adaptive batch size.
        /// </summary>
        const int WARMUP_MAX_BATCH_SIZE = 1024;
        public const string BUNDLE_COLLECTION_ADDRESS = "ShaderWarmupData_Shaders";
        /// <summary>
        /// Set by OnEnable and cleared by OnDisable or at the end of a warmup; every static member
        /// reads through it.
        /// </summary>
        public static GCU3ShaderWarmupManager _Instance;

        public static GCU3ShaderWarmupManager Instance
        {
            get => _Instance;
        }

        public static bool HasInstance
        {
            get => Instance != null;
        }

        /// <summary>
        /// Ratio of warmed to total states in 0..1, or 0 with no instance or no states; 50 warmed
        /// of 200 gives 0.25.
        /// </summary>
        public static float WarmupProgress
        {
            get
            {
                if (!HasInstance || Instance._totalStateCount <= 0)
                    return 0f;

                return Mathf.Clamp01(Instance._warmedStateCount / (float)Instance._totalStateCount);
            }
        }

        public static int PreloadVariantCount
        {
            get => HasInstance && Instance._preloadCollection != null ? Instance._preloadCollection.variantCount : 0;
        }

        public static int PreloadGraphicsStateCount
        {
            get => HasInstance && Instance._preloadCollection != null ? Instance._preloadCollection.totalGraphicsStateCount : 0;
        }

        public static int PreloadWarmupProcessedCount
        {
            get => HasInstance && Instance._preloadCollection != null ? Instance._preloadCollection.completedWarmupCount : 0;
        }

        public static bool IsWarmingUp
        {
            get => HasInstance && Instance._isWarmingUp;
        }

        public const int CURRENT_GRAPHICSSTATE_VERSION = 0;

        /// <summary>
        /// Local collection, warmed before the bundle collection.
        /// </summary>
        [SerializeField] GraphicsStateCollection _preloadCollection;

        private AsyncOperationHandle<GraphicsStateCollection> _bundleCollectionHandle;
        private bool                                          _isWarmingUp;
        /// <summary>
        /// _scheduledStateCount counts states handed to jobs and _warmedStateCount those whose jobs
        /// have completed; both accumulate across both collections, so their difference is the
        /// number in flight.
        /// </summary>
        private int                                           _scheduledStateCount;
        private int                                           _warmedStateCount;
        private int                                           _totalStateCount;

        /// <summary>
        /// These getters box the property values as object; GetWarmingProgression formats warmed
        /// over total, or "0 / 0" without an instance.
        /// </summary>
        public static object GetPreloadVariantCount()
        {
            return PreloadVariantCount;
        }

        public static object GetPreloadGraphicsStateCount()
        {
            return PreloadGraphicsStateCount;
        }

        public static object GetWarmingProgression()
        {
            if (!HasInstance) return "0 / 0";
            return $"{Instance._warmedStateCount} / {Instance._totalStateCount}";
        }

        public static object GetIsWarmingUp()
        {
            return IsWarmingUp;
        }

        /// <summary>
        /// Recomputed at each warmup start from the job worker count; _batchSize then adapts inside
        /// WarmUp and carries over from the local to the bundle collection.
        /// </summary>
        private int _workerCount = 1;
        private int _batchSize   = 1;

        public static async Task PreloadWarmupProgressive()
        {
            // Returns at once with no instance or while a warmup is already running, so
            // overlapping calls never interleave batches.
            if (!HasInstance || Instance._isWarmingUp)
                return;

            IDrasarioLogger.Log<GraphicsLogTag>("GCU3ShaderWarmupManager", "Starting Warmup");

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            Instance._isWarmingUp  = true;
            // At least one worker even if the job system reports zero; the batch starts at two per
            // worker, so 4 workers give 8.
            Instance._workerCount  = Mathf.Max(1, Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount);
            Instance._batchSize    = Instance._workerCount * 2;

            // A handle that is already valid is reused, so a later warmup does not load the
            // collection again.
            if (!Instance._bundleCollectionHandle.IsValid())
            {
                Instance._bundleCollectionHandle = Addressables.LoadAssetAsync<GraphicsStateCollection>(BUNDLE_COLLECTION_ADDRESS);
            }

            await Instance._bundleCollectionHandle.Task;

            GraphicsStateCollection bundleCollection = null;

            // A failed load only logs; the local collection is still warmed.
            if (Instance._bundleCollectionHandle.Status == AsyncOperationStatus.Succeeded)
            {
                bundleCollection = Instance._bundleCollectionHandle.Result;
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("GCU3ShaderWarmupManager", "Failed to load ShaderWarmupData_Shaders");
            }

            GraphicsStateCollection localCollection           = Instance._preloadCollection;
            Instance._scheduledStateCount = 0;
            Instance._warmedStateCount    = 0;
            // The total covers both collections up front, so progress runs from 0 to 1 over the
            // whole warmup rather than restarting per collection.
            Instance._totalStateCount     = (localCollection != null ? localCollection.totalGraphicsStateCount : 0) + (bundleCollection != null ? bundleCollection.totalGraphicsStateCount : 0);

            if (localCollection != null)
            {
                await WarmUp(localCollection);
            }

            if (bundleCollection != null)
            {
                await WarmUp(bundleCollection);
            }

            Instance._isWarmingUp = false;

            stopwatch.Stop();
            IDrasarioLogger.Log<GraphicsLogTag>("GCU3ShaderWarmupManager", $"Warmup in {stopwatch.ElapsedMilliseconds}ms (last batch {Instance._batchSize})");

            // Clears the instance here when the component was disabled or destroyed during the
            // warmup, because OnDisable left it set.
            if (Instance == null || !Instance.isActiveAndEnabled)
                _Instance = null;
        }

        static async Task WarmUp(GraphicsStateCollection collection)
        {
            int maxQueuedCount = Instance._workerCount * WARMUP_QUEUED_PSOS_PER_WORKER;
            Queue<KeyValuePair<Unity.Jobs.JobHandle, int>> pendingHandles = new Queue<KeyValuePair<Unity.Jobs.JobHandle, int>>();
            int                                            callCount      = 0;

            while (true)
            {
                // Back-pressure: waits, retiring finished jobs, until fewer than maxQueuedCount
                // states are in flight, which keeps requestedCount below at 1 or more.
                while (Instance._scheduledStateCount - Instance._warmedStateCount >= maxQueuedCount)
                {
                    await Task.Yield();
                    RetireCompletedHandles(pendingHandles);
                }

                // Asks for the adaptive batch size but no more than the free room; with a cap of
                // 32 and 30 in flight, at most 2.
                int requestedCount = Mathf.Min(Instance._batchSize, maxQueuedCount - (Instance._scheduledStateCount - Instance._warmedStateCount));
                int previousCompleted = collection.completedWarmupCount;
                long scheduleStart = Stopwatch.GetTimestamp();
                Unity.Jobs.JobHandle handle = collection.WarmUpProgressively(requestedCount);
                float scheduleSeconds = (Stopwatch.GetTimestamp() - scheduleStart) / (float)Stopwatch.Frequency;
                // The rise in completedWarmupCount is taken as the number of states this call
                // scheduled.
                int scheduledCount = collection.completedWarmupCount - previousCompleted;
                Instance._scheduledStateCount += scheduledCount;
                // Each handle stores the cumulative scheduled total at this moment, which becomes
                // the warmed count when the handle retires.
                pendingHandles.Enqueue(new KeyValuePair<Unity.Jobs.JobHandle, int>(handle, Instance._scheduledStateCount));
                // Scales the next batch by budget over measured time, clamped so it at most halves
                // or doubles: 8 states taking 2 ms give scale 2 and a batch of 16, while 16 ms
                // gives 0.25, clamped to 0.5, and a batch of 4. The 0.1 ms floor avoids dividing
                // by zero.
                float scale = Mathf.Clamp(WARMUP_MAIN_THREAD_BUDGET_SECONDS / Mathf.Max(scheduleSeconds, 0.0001f), 0.5f, 2f);
                // The batch stays between the worker count and WARMUP_MAX_BATCH_SIZE.
                Instance._batchSize = Mathf.Clamp(Mathf.RoundToInt(requestedCount * scale), Instance._workerCount, WARMUP_MAX_BATCH_SIZE);
                callCount++;

                await Task.Yield();
                RetireCompletedHandles(pendingHandles);

                // Fewer states scheduled than requested means the collection has run out, which
                // ends scheduling.
                if (scheduledCount != requestedCount)
                {
                    break;
                }
            }

            // Drains every outstanding job before returning, so the next collection starts with
            // nothing in flight.
            while (pendingHandles.Count > 0)
            {
                await Task.Yield();
                RetireCompletedHandles(pendingHandles);
            }

            IDrasarioLogger.Log<GraphicsLogTag>("GCU3ShaderWarmupManager", $"{collection.name}: {collection.completedWarmupCount} / {collection.totalGraphicsStateCount} states warmed in {callCount} calls");
        }

        /// <summary>
        /// Retires handles in queue order and stops at the first unfinished one even if later ones
        /// are done, so the warmed count only moves forward. Complete is called on each retired
        /// handle before its stored total is taken.
        /// </summary>
        static void RetireCompletedHandles(Queue<KeyValuePair<Unity.Jobs.JobHandle, int>> pendingHandles)
        {
            while (pendingHandles.Count > 0 && pendingHandles.Peek().Key.IsCompleted)
            {
                var pending = pendingHandles.Dequeue();
                pending.Key.Complete();
                Instance._warmedStateCount = pending.Value;
            }
        }

        void OnEnable()
        {
            _Instance = this;
            // Started without awaiting, so enabling returns at once and the warmup continues over
            // later yields.
            PreloadWarmupProgressive();
        }

        void OnDisable()
        {
            // Clearing the instance makes HasInstance false; while a warmup runs it still
            // dereferences Instance, so the warmup clears it when it ends.
            if (!_isWarmingUp)
                _Instance = null;
        }
    }
}
