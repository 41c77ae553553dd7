/*
 * Tracks the load state of a tree node's data around the Load and Unload tasks that subclasses
 * implement. Subclasses call BeginLoad and then EndLoad or CancelLoad, and they call BeginUnload
 * and then EndUnload. Each step logs an error when it is entered from an unexpected state but
 * still sets its new state. A cancellation token source exists only from BeginLoad until the next
 * end or cancel step disposes it, and TriggerPendingLoadingCancellation signals it so that a
 * running Load can stop.
 */
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Streaming.BigFile
{
    // Helper class to load/unload data asynchronously
    public abstract class IBigFileTreeNodeDataLoader
    {
        public enum DataLoadState
        {
            DataUnloaded,
            DataLoading,
            DataLoaded,
            DataUnloading
        }

        // Owner Tree Node
        private IBigFileTreeNode _owner;
        // Loading flag
        private DataLoadState _loadState;
        // Cancellation token used when loading is canceled
        private CancellationTokenSource _cancellationTokenSource; 

        public abstract System.Threading.Tasks.Task Load();
        public abstract System.Threading.Tasks.Task Unload();

        /// <summary>
        /// The public setter changes the state without any of the checks or token handling done by
        /// the Begin and End methods.
        /// </summary>
        public DataLoadState LoadState
        {
            get { return _loadState; }
            set { _loadState = value; }
        }
        public IBigFileTreeNode Owner
        {
            get { return _owner; }
        }
        /// <summary>
        /// Null outside a load; a Load task can read it after calling BeginLoad.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource
        {
            get { return _cancellationTokenSource; }
        }

        public IBigFileTreeNodeDataLoader(IBigFileTreeNode owner)
        {
            _owner = owner;
            _loadState = DataLoadState.DataUnloaded;
        }

        public void TriggerPendingLoadingCancellation()
        {
            // Signals only while loading and only if not already signalled; disposing the source
            // is left to CancelLoad, EndLoad or EndUnload.
            if(LoadState == DataLoadState.DataLoading)
            {
                if(_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
            }
        }

        protected void BeginLoad()
        {
            if (_loadState != DataLoadState.DataUnloaded)
            {
                IDrasarioLogger.LogError<StreamingTags>(this.GetType().Name, $"BeginLoad() : \"_loadState\" should equal {DataLoadState.DataUnloaded} but it's not. It's value is {_loadState.ToString()}");
            }
            _loadState = DataLoadState.DataLoading;
            // A new source is created for each load, so a cancel from an earlier load cannot reach
            // this one.
            _cancellationTokenSource = new CancellationTokenSource();
        }

        protected void EndLoad()
        {
            if (_loadState != DataLoadState.DataLoading)
            {
                IDrasarioLogger.LogError<StreamingTags>(this.GetType().Name, $"EndLoad() : \"_loadState\" should equal {DataLoadState.DataLoading} but it's not. It's value is {_loadState.ToString()}");
            }
            _loadState = DataLoadState.DataLoaded;
            if(_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        protected void CancelLoad()
        {
            // Unloaded is also accepted, so cancelling when nothing is loading is not reported.
            if ((_loadState != DataLoadState.DataLoading) && (_loadState != DataLoadState.DataUnloaded))
            {
                IDrasarioLogger.LogError<StreamingTags>(this.GetType().Name, $"CancelLoad() : \"_loadState\" should equal {DataLoadState.DataLoading} or {DataLoadState.DataUnloaded} but it's not. It's value is {_loadState.ToString()}");
            }
            _loadState = DataLoadState.DataUnloaded;
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        protected void BeginUnload()
        {
            // Unloading during a load signals the token first; the state then moves to unloading
            // right away, and the source stays alive until EndUnload disposes it.
            if(LoadState == DataLoadState.DataLoading)
            {
                // Cancel loading
                TriggerPendingLoadingCancellation();
            }            
            _loadState = DataLoadState.DataUnloading;
        }

        protected void EndUnload()
        {
            if (_loadState != DataLoadState.DataUnloading)
            {
                IDrasarioLogger.LogError<StreamingTags>(this.GetType().Name, $"EndUnload() : \"_loadState\" should equal {DataLoadState.DataUnloading} but it's not. It's value is {_loadState.ToString()}");
            }
            // Disposing here also covers a token source left behind by a load that BeginUnload
            // interrupted.
            _loadState = DataLoadState.DataUnloaded;
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }
    }
}
