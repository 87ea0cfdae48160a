// Stand-in for Amib.Threading's SmartThreadPool, which no package registry serves.
// It holds only the members that EvtaBex.AsyncProcessor calls, and runs the queued work on real threads,
// at most MaxThreads of them at once.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Amib.Threading
{
    /// <summary>
    /// The priority of a queued work item; this stand-in runs work items in the order they are queued.
    /// </summary>
    public enum WorkItemPriority
    {
        Lowest,
        BelowNormal,
        Normal,
        AboveNormal,
        Highest
    }

    /// <summary>
    /// A thread pool that starts up to <see cref="MaxThreads"/> threads for its queued work items.
    /// </summary>
    public class SmartThreadPool
    {
        private readonly Queue<Action> _workItems = new Queue<Action>();
        private readonly List<Thread> _threads = new List<Thread>();
        private int _inUseThreads;
        private bool _isShutdown;

        /// <summary>
        /// Gets or sets the number of threads kept for work; this stand-in starts threads only when work is queued.
        /// </summary>
        public int MinThreads { get; set; }

        /// <summary>
        /// Gets or sets the greatest number of threads that run work items at once.
        /// </summary>
        public int MaxThreads { get; set; } = 25;

        /// <summary>
        /// Gets the number of threads running a work item.
        /// </summary>
        public int InUseThreads
        {
            get { lock (_workItems) return _inUseThreads; }
        }

        /// <summary>
        /// Gets the number of work items waiting for a thread.
        /// </summary>
        public int WaitingCallbacks
        {
            get { lock (_workItems) return _workItems.Count; }
        }

        /// <summary>
        /// Gets the number of threads of the pool.
        /// </summary>
        public int ActiveThreads
        {
            get { lock (_workItems) return _threads.Count; }
        }

        /// <summary>
        /// Queues a work item that calls the action with the state.
        /// </summary>
        public void QueueWorkItem<T>(Action<T> action, T state, WorkItemPriority priority)
        {
            lock (_workItems)
            {
                if (_isShutdown)
                    throw new InvalidOperationException("The thread pool has been shut down.");

                _workItems.Enqueue(() => action(state));
                if (_threads.Count < Math.Min(MaxThreads, _inUseThreads + _workItems.Count))
                {
                    var thread = new Thread(Work) { IsBackground = true };
                    _threads.Add(thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Stops taking work and waits for the queued and running work items to finish.
        /// </summary>
        /// <param name="forceAbort">Whether threads still running when the timeout passes are aborted.</param>
        /// <param name="millisecondsTimeout">How long to wait; -1 waits until all work is done.</param>
        public void Shutdown(bool forceAbort, int millisecondsTimeout)
        {
            var stopwatch = Stopwatch.StartNew();
            lock (_workItems)
            {
                _isShutdown = true;
                while (_threads.Count > 0)
                {
                    var remaining = millisecondsTimeout < 0 ? Timeout.Infinite : Math.Max(0, millisecondsTimeout - (int)stopwatch.ElapsedMilliseconds);
                    if (!Monitor.Wait(_workItems, remaining))
                        break;
                }

                if (forceAbort)
                {
                    foreach (var thread in _threads)
                        thread.Abort();
                }

                _workItems.Clear();
            }
        }

        private void Work()
        {
            while (true)
            {
                Action workItem;
                lock (_workItems)
                {
                    if (_workItems.Count == 0)
                    {
                        _threads.Remove(Thread.CurrentThread);
                        Monitor.PulseAll(_workItems);
                        return;
                    }

                    workItem = _workItems.Dequeue();
                    _inUseThreads++;
                }

                try
                {
                    workItem();
                }
                catch (Exception exception) when (!(exception is ThreadAbortException))
                {
                    Trace.WriteLine(exception);
                }
                finally
                {
                    lock (_workItems)
                        _inUseThreads--;
                }
            }
        }
    }
}
