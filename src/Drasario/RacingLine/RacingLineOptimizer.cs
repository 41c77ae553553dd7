/*
 * Runs an optimization pass over a RacingLine on a background Task and reports progress through
 * flags that callers poll. StartSimulationTask repeats simulation steps until it hits a step
 * limit, a weight-variation threshold in shortest-path mode, or cancellation.
 * StartEmpiricalMethodTask walks the line from one coefficient-locked item to the next. Both
 * starts reset the flags, create a fresh cancellation source and launch the task. TryStopTask
 * cancels the task, waits for it and releases both. Weight and Curvature are sums over all items
 * of the line.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.RacingLine
{
    public class RacingLineOptimizer
    {
        #region Fields

        /// <summary>
        /// Marked volatile, so each read from another thread sees the latest write made by the
        /// start or stop code.
        /// </summary>
        private volatile bool _isTaskStarted;
        private bool _isTaskCompleted;
        private bool _isTaskCancelled;

        private RacingLine _racingLine;
        private bool _isComputingShortestPath;
        private float _curvature;
        private float _weight;
        /// <summary>
        /// Records successive weight sums; its variation is the convergence test in shortest-path
        /// simulation.
        /// </summary>
        protected Common.ValueRecorder _weightRecorder;
        private CancellationTokenSource _taskCancellationTokenSource;
        private Task _task;
        private int _operationCount;

        #endregion Fields

        #region Constructors

        internal RacingLineOptimizer(RacingLine racingLine)
        {
            _racingLine = racingLine;
            _weightRecorder = new Common.ValueRecorder(1.0f, 0.02f, false);
        }

        #endregion Constructors

        #region Properties

        public bool IsTaskStarted { get { return _isTaskStarted; } }

        public bool IsTaskCompleted { get { return _isTaskCompleted; } }

        public bool IsTaskCancelled { get { return _isTaskCancelled; } }

        public bool IsTaskStopped { get { return !_isTaskStarted; } }

        [Common.ShowSubObjects]
        public RacingLine RacingLine { get { return _racingLine; } }

        public bool IsComputingShortestPath { get { return _isComputingShortestPath; } }

        public float Curvature { get { return _curvature; } }

        public float Weight { get { return _weight; } }

        [Common.ShowInDebug]
        public float WeightVariationTimeInterval { get { return _weightRecorder.TimeInterval; } set { _weightRecorder.TimeInterval = value; } }

        public int OperationCount { get { return _operationCount; } }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Releases the recorder, token source and task without cancelling anything. Task.Dispose
        /// throws when the task has not finished, so the task has to be stopped first.
        /// </summary>
        internal void Destroy()
        {
            _racingLine = null;
            if (_weightRecorder != null)
            {
                _weightRecorder.Destroy();
                _weightRecorder = null;
            }
            if (_taskCancellationTokenSource != null)
            {
                _taskCancellationTokenSource.Dispose();
                _taskCancellationTokenSource = null;
            }
            if (_task != null)
            {
                _task.Dispose();
                _task = null;
            }
        }

        /// <summary>
        /// Adds each item's weight output whatever TryComputeWeight returns, and stores the total
        /// in _weight as well as returning it.
        /// </summary>
        private float ComputeWeights()
        {
            _weight = 0;
            foreach (RacingLineItem item in _racingLine.Items)
            {
                item.TryComputeWeight(out float weight);
                _weight += weight;
            }
            return _weight;
        }

        internal void PreStart()
        {
        }

        private bool TrySimulate(RacingLineBuilderParams racingLineBuilderParams)
        {
            _operationCount = 0;
            _weightRecorder.Clear();
            int maxOperationCount = racingLineBuilderParams.GetMaxOperationCount(_isComputingShortestPath);
            float minWeightVariation = racingLineBuilderParams.GetMaxWeightVariation(_isComputingShortestPath);
            // The loop runs until the completed flag is set or maxOperationCount is reached; in
            // shortest-path mode it also stops once the recorded weight variation is no longer
            // above the threshold. With a limit of 3 outside shortest-path mode, it runs exactly
            // three steps unless cancelled.
            while (!_isTaskCompleted && _operationCount < maxOperationCount && (!_isComputingShortestPath || _weightRecorder.GetVariation() > minWeightVariation))
            {
                _racingLine.TrySimulatePosition(_isComputingShortestPath, racingLineBuilderParams);
                _operationCount++;
                _weightRecorder.AddValue(ComputeWeights());
                // Cancellation is checked only after a whole step and its weight update. On cancel
                // the completed flag stays false.
                if (_taskCancellationTokenSource.IsCancellationRequested)
                {
                    _isTaskCancelled = true;
                    return false;
                }
            }
            _isTaskCompleted = true;
            return true;
        }

        private void SimulationTaskDelegate(RacingLineBuilderParams racingLineBuilderParams)
        {
            TrySimulate(racingLineBuilderParams);
        }

        internal void StartSimulationTask(bool isComputingShortestPath, RacingLineBuilderParams racingLineBuilderParams)
        {
            // Weights are computed before launch so that Weight describes the starting line. The
            // flags are reset before StartNew because the task's loop reads _isTaskCompleted.
            ComputeWeights();
            _isComputingShortestPath = isComputingShortestPath;
            _isTaskStarted = true;
            _isTaskCompleted = false;
            _isTaskCancelled = false;
            _operationCount = 0;
            _taskCancellationTokenSource = new CancellationTokenSource();
            // Passing the token only prevents a task that has not yet started from running; once
            // running, the task stops through its own IsCancellationRequested checks.
            _task = Task.Factory.StartNew(() => { SimulationTaskDelegate(racingLineBuilderParams); }, _taskCancellationTokenSource.Token);
        }

        /// <summary>
        /// Find a locked item after this one
        /// </summary>
        private bool TrySmoothToNextApexItem(ref RacingLineItem item)
        {
            // On return, item is the next coefficient-locked item (true), or null when the
            // NextItem chain ends first (false). Each unlocked item passed gets
            // RacingLineItem.MaxCurvatureRadius, because clamping float.MaxValue yields the upper
            // bound.
            float maxCurvatureRadius = float.MaxValue;
            while(true)
            {
                item = item.NextItem;
                if (item == null)
                    return false;

                if (item.IsCoefficientLocked)
                    break;

                maxCurvatureRadius = Mathf.Clamp(maxCurvatureRadius, -RacingLineItem.MaxCurvatureRadius, RacingLineItem.MaxCurvatureRadius);
                if (item.TrySetPreviousItemCurvatureRadius(maxCurvatureRadius, 0.1f))
                    continue;
            }
            return true;
        }

        /// <summary>
        /// Smooth from this item to previous until locked items
        /// </summary>
        private void SmoothToPreviousApexItem(RacingLineItem item)
        {
            float maxCurvatureRadius = float.MaxValue;
            while (true)
            {
                item = item.PreviousItem;
                if (item.IsCoefficientLocked)
                    break;

                maxCurvatureRadius = Mathf.Clamp(maxCurvatureRadius, -RacingLineItem.MaxCurvatureRadius, RacingLineItem.MaxCurvatureRadius);
                if (item.TrySetNextItemCurvatureRadius(maxCurvatureRadius, 0.1f))
                    continue;
            }
        }

        /// <summary>
        /// Smooth currently available next section 
        /// </summary>
        private bool TrySmoothNextSection(ref RacingLineItem item)
        {
            // Remembers the start of the section. On success item is left on the locked item, so
            // the next call continues from there.
            RacingLineItem previousItem = item;
            if (!TrySmoothToNextApexItem(ref item))
                return false;

            RacingLineItem lockedItem = item;
            item = previousItem;

            System.Collections.Generic.List<float> coefficients = new System.Collections.Generic.List<float>();
            coefficients.Add(item.Coefficient);
            do
            {
                item = item.NextItem;
                coefficients.Add(item.Coefficient);
            }
            while (item != lockedItem);
            item = lockedItem;

            return true;
        }

        private void EmpiricalMethodTaskDelegate()
        {
            // Advances to the first coefficient-locked item, so each section runs between two
            // locked items.
            RacingLineItem firstItem = _racingLine.Items.First();
            while (!firstItem.IsCoefficientLocked)
                firstItem = firstItem.NextItem;
            RacingLineItem item = firstItem;
            // Stops after coming back to the starting locked item or when a NextItem chain ends;
            // both cases mark the task completed. Cancellation is checked between sections.
            while (TrySmoothNextSection(ref item) && item != firstItem)
            {
                if (_taskCancellationTokenSource.IsCancellationRequested)
                {
                    _isTaskCancelled = true;
                    return;
                }
            }
            _isTaskCompleted = true;
        }

        internal void StartEmpiricalMethodTask()
        {
            ComputeWeights();
            _isTaskStarted = true;
            _isTaskCompleted = false;
            _isTaskCancelled = false;
            _operationCount = 0;
            _taskCancellationTokenSource = new CancellationTokenSource();
            _task = Task.Factory.StartNew(EmpiricalMethodTaskDelegate, _taskCancellationTokenSource.Token);
        }

        private void StopTask()
        {
            // Wait throws an AggregateException when the task ends by cancellation or failure. The
            // filter swallows it only when every inner exception is a cancellation. The finally
            // block runs either way: it releases everything and marks the run cancelled unless it
            // completed.
            _taskCancellationTokenSource.Cancel();
            try
            {
                _task.Wait();
            }
            catch (AggregateException e) when (e.InnerExceptions.All(x => x is OperationCanceledException))
            {
            }
            finally
            {
                if (!_isTaskCompleted)
                    _isTaskCancelled = true;
                _taskCancellationTokenSource.Dispose();
                _taskCancellationTokenSource = null;
                _task.Dispose();
                _task = null;
                _isTaskStarted = false;
            }
        }

        /// <summary>
        /// Returns false when no task is started, so repeated calls are harmless.
        /// </summary>
        internal bool TryStopTask()
        {
            if (IsTaskStopped)
                return false;

            StopTask();

            return true;
        }

        internal void Wait()
        {
            // Blocks the calling thread, checking every 100 ms, until the task completes or is
            // cancelled.
            while (!_isTaskCompleted && !_isTaskCancelled)
                Thread.Sleep(100);
        }

        internal float ComputeCurvature()
        {
            _curvature = 0;
            foreach (RacingLineItem item in _racingLine.Items)
            {
                item.TryComputeCurvature(out float curvature);
                _curvature += curvature;
            }
            return _curvature;
        }

        internal void Dispose()
        {
            // Only suppresses finalization; the resources are released by Destroy.
            GC.SuppressFinalize(this);
        }

        #endregion Methods
    }
}
