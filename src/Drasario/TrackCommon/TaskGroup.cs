/*
 * Runs a batch of callbacks on the project's thread pool, each with its own pooled Data object.
 * Add reserves an item and returns its Data for the caller to fill; nothing is dispatched until
 * IsDone is polled, which queues every unqueued item and then finalizes a finished one. Wait and
 * WaitIsDone spin on IsDone, so finalizers run on the waiting thread.
 */
using Drasario.Common;
using Drasario.Multithreading;
using System;
using System.Collections.Generic;
using System.Threading;
using ThreadPool = Drasario.Multithreading.ThreadPool;

namespace Drasario.TrackCommon
{
    public class TaskGroup<Data> where Data : new()
    {
        private class Item : IResetable
        {
            public bool Done;
            public bool Queued;
            public Action<Data> Run;
            public Action<Data> Finalize;
            public Data Data = new Data();

            /// <summary>
            /// Clears only the flags; Data is not replaced, so if the pool hands a stored item out
            /// again, Add returns the same Data object holding the values its last job left.
            /// </summary>
            public virtual void Reset()
            {
                Done = false;
                Queued = false;
            }
        }

        private ObjectPool<Item> _itemPool;
        private List<Item> _items;

        private WaitCallback _task;

        public TaskGroup(int initialCapacity = 64)
        {
            _itemPool = new ObjectPool<Item>(initialCapacity);
            _items = new List<Item>(initialCapacity);
            // Cached once so every dispatch passes the same delegate instead of creating one per
            // call.
            _task = Task;

            ThreadPool.TryInitInstance();
        }

        public Data Add(Action<Data> run, Action<Data> finalize = null)
        {
            Item item = _itemPool.New();
            item.Run = run;
            item.Finalize = finalize;

            _items.Add(item);
            return item.Data;
        }

        public bool WaitIsDone(float milliseconds)
        {
            var start = DateTime.Now;

            while (!IsDone)
            {
                // Elapsed time is checked only between polls, so a slow Finalize can push the
                // return past the limit.
                if((DateTime.Now - start).TotalMilliseconds > milliseconds)
                {
                    return false;
                }
            }

            return true;
        }

        public void Wait()
        {
            do
            { }
            while (!IsDone);
        }

        private static void Task(object state)
        {
            Item item = (Item)state;
            item.Run(item.Data);
            // Set only after Run returns, on the pool thread; the poller reads it to decide
            // finalization.
            item.Done = true;
        }

        /// <summary>
        /// Each call dispatches every item not yet queued to the pool, and finalizes and recycles
        /// at most one finished item, because the loop breaks after the first. Finalize runs on the
        /// polling thread.
        /// </summary>
        public bool IsDone
        {
            get
            {
                // An empty group reports done; items added after this point will be dispatched on
                // the next poll.
                if(_items.Count == 0)
                {
                    return true;
                }

                // Run queued task
                for (int i = 0; i < _items.Count; i++)
                {
                    var item = _items[i];
                    if (!item.Queued)
                    {
                        item.Queued = true;
                        ThreadPool.QueueUserWorkItem(_task, item);
                    }
                }

                for (int i = 0; i < _items.Count; i++)
                {
                    var item = _items[i];
                    if (item.Done)
                    {
                        if (item.Finalize != null)
                        {
                            item.Finalize(item.Data);
                        }

                        _itemPool.Store(item);
                        _items.RemoveAt(i);
                        i--;
                        break;
                    }
                }

                // Returns false even when this call finalized the last item; only a later call
                // that finds the list empty returns true. Example: three finished items take four
                // polls.
                return false;
            }
        }
    }
}
