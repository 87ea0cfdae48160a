using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Amib.Threading;
using EvtaBex.AsyncProcessor.ProjectEntityWrapper;
using EvtaBex.AsyncProcessor.Utility;

namespace EvtaBex.AsyncProcessor.Processor
{
    /// <remarks>
    /// In general, all interactions with external systems (database, logging etc.) should occur in this thread,
    /// all threads executing async work should queue actions to be performed in this thread using the appropriate
    /// mechanism (see eventLogMessageQueue and traceMessageQueue).
    /// </remarks>
    public class AsyncProcessor
    {
        private int _completeEventCount = 0; // number of async events that have been successfully processed
        private int _errorEventCount = 0;    // number of async events that have failed to process
        /// <summary>
        /// Ticks of the last worker completion or pool reset. It is read through Interlocked.Read
        /// because a 64-bit read is not atomic on 32-bit processes.
        /// </summary>
        private long _heartbeat; // set during each cycle to determine if the thread pool has locked.
        private readonly DateTime _startDateTime;
        private SmartThreadPool _threadPool;

        /// <summary>
        /// Workers enqueue and the timer thread drains these queues in OutputWorkerStatistics.
        /// </summary>
        private readonly ConcurrentQueue<AsyncEntity> _asyncEntityUpdateQueue;
        private readonly ConcurrentQueue<EventLogQueueEntry> _eventLogMessageQueue;
        private readonly ConcurrentQueue<string> _traceMessageQueue;

        internal AsyncMachine AsyncMachine { get; private set; }

        public AsyncProcessor()
        {
            // Construct queues for results from worker threads to be executed in main thread.

            _asyncEntityUpdateQueue = new ConcurrentQueue<AsyncEntity>();
            _eventLogMessageQueue = new ConcurrentQueue<EventLogQueueEntry>();
            _traceMessageQueue = new ConcurrentQueue<string>();

            Trace.WriteLine(string.Format("Max Thread Count = {0}; Max Batch Size = {1}.", Settings.Current.ThreadCount, Settings.Current.BatchSize));

            InitializeThreadPool();
            
            _startDateTime = DateTime.Now;
            _completeEventCount = 0;
            _errorEventCount = 0;

            Log.Write("EvtaBex Async Processor started.", LogEntryType.Information);
        }

        /// <summary>
        /// The machine record must exist first, because LoadBatch later passes its Id.
        /// </summary>
        public void Initialize()
        {
            // Attach machine to database.

            InitializeMachine();

            // Ensure that system date is set before async processing commences.

            EnsureSystemDate();
        }

        /// <summary>
        /// An empty SystemDate is set to today, a missing one is added, and any other value is left
        /// unsaved. The "/" in the format becomes the current culture's date separator.
        /// </summary>
        private static void EnsureSystemDate()
        {
            // Open current configuration file.

            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // Get appSetting for SystemDate.

            KeyValueConfigurationElement systemDateElement = config.AppSettings.Settings["SystemDate"];

            if (systemDateElement != null)
            {
                // Check if SystemDate is not explicitly set (empty string).

                if (systemDateElement.Value == string.Empty)
                {
                    // Set SystemDate to current date.

                    systemDateElement.Value = DateTime.Now.ToString("MM/dd/yyyy");
                }
                else
                {
                    // Nothing to save: Mono's Save(Modified) drops an unmodified appSettings section from the file.
                    return;
                }
            }
            else
            {
                // Add a new SystemDate element if there isn't one.

                config.AppSettings.Settings.Add("SystemDate", DateTime.Now.ToString("MM/dd/yyyy"));
            }

            // Save modified configuration file in place.

            config.Save(ConfigurationSaveMode.Modified);

            // Force a reload of the changed section.

            ConfigurationManager.RefreshSection("appSettings");
        }

        #region Processing Methods

        protected int ProcessingEntityCount
        {
            // Work in the pool, counting both running and queued items: 3 in use plus 5 waiting
            // gives 8.
            get { return _threadPool.InUseThreads + _threadPool.WaitingCallbacks; }
        }

        /// <summary>
        /// Worker output is drained first, so finished entities are saved before a new batch is
        /// loaded.
        /// </summary>
        public void ProcessAsyncEntities()
        {
            OutputWorkerStatistics();

            List<AsyncEntity> queuedEntities = new List<AsyncEntity>();

            try
            {
                // Check that the thread pool is not idle for too long.

                if (Settings.Current.IdleHeartbeatTimeout > 0 &&
                    TimeSpan.FromTicks(DateTime.Now.Ticks - Interlocked.Read(ref _heartbeat)).TotalSeconds > Settings.Current.IdleHeartbeatTimeout &&
                    _threadPool.InUseThreads > 0)
                {
                    // Thread pool is likely to be deadlocked, reset.

                    queuedEntities.AddRange(ResetThreadPool());
                }

                // An idle thread pool finishes no work: restart the heartbeat for the work queued below.

                if (_threadPool.InUseThreads == 0)
                {
                    Interlocked.Exchange(ref _heartbeat, DateTime.Now.Ticks);
                }
                
                // Check if over 50% of thread capacity left.

                if (ProcessingEntityCount <= Settings.Current.BatchSize / 2)
                {
                    // Retrieve batch of relevant async event entities.

                    queuedEntities.AddRange(RetrieveAsyncEntityBatch());

                    // With BatchSize 20, a refill happens only when at most 10 items are in the
                    // pool.
                    if (queuedEntities.Count > 0)
                    {
                        string message = $"Replenished batch with {queuedEntities.Count} async events.";
                        Log.Write(message);
                        Trace.WriteLine(message);
                    }
                }

                // Create and queue the actions for each async event.

                foreach (AsyncEntity asyncEntity in queuedEntities)
                {
                    try
                    {
                        // Entities re-queued by a pool reset are queued here too. A queueing
                        // failure stops the rest of this tick; items already queued stay queued.
                        _threadPool.QueueWorkItem(ProcessAsyncEntityAsync, asyncEntity, WorkItemPriority.Normal);
                    }
                    catch (Exception exception)
                    {
                        throw new ApplicationException(string.Format("Failed to queue async work item (ID = {0}).", asyncEntity.EntityId), exception);
                    }
                }
            }
            catch(Exception exception)
            {
                // Logged rather than rethrown, so the Dispatcher keeps polling.
                Log.Write("Error Processing entitites "+ exception, LogEntryType.Error);
            }
        }

        private IEnumerable<AsyncEntity> RetrieveAsyncEntityBatch()
        {
            try
            {
                // Loads up to the free capacity: 20 minus 7 in the pool asks for 13.
                return AsyncEntity.LoadBatch(AsyncMachine, (Settings.Current.BatchSize - ProcessingEntityCount));
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Error Retrieving Async Event Batch.", exception);
            }
        }

        /// <summary>
        /// The order matters. The old pool is shut down, waiting up to the configured timeout,
        /// before stuck entities are reset to Pending. The new pool then gets a fresh heartbeat.
        /// </summary>
        private IEnumerable<AsyncEntity> ResetThreadPool()
        {
            Log.Write("Heartbeat Timeout expired. Thread Pool restart commenced.", LogEntryType.Warning);
            
            // Shutdown thread pool. Running threads will be shut down after a maximum time.

            _threadPool.Shutdown(true, Settings.Current.IdleHeartbeatShutdownTimeout);
            
            // Get all async events that have been processing as they have to be restarted.

            List<AsyncEntity> retryEntities = AsyncEntity.LoadByStatus(AsyncStatus.Processing);

            foreach (AsyncEntity asyncEntity in retryEntities)
            {
                // Set status to 'Re-Queued' and save.

                asyncEntity.Status = (int)AsyncStatus.Pending;
                // Saved straight away, so the stored record no longer shows Processing.
                asyncEntity.Save();
            }

            Log.Write(string.Format("{0} entities marked to be re-queued.", retryEntities.Count), LogEntryType.Warning);

            // Initialize new thread pool.

            InitializeThreadPool();

            Log.Write("Thread Pool restart completed.", LogEntryType.Warning);

            return retryEntities;
        }

        /// <summary>
        /// Runs on a pool thread. The status change is saved later on the timer thread through the
        /// update queue. The heartbeat advances on both success and failure.
        /// </summary>
        internal void ProcessAsyncEntityAsync(AsyncEntity asyncEntity)
        {
            // Record start of event.

            DateTime startTime = DateTime.Now;

            string text;

            try
            {
                // Execute the async event.

                asyncEntity.Process();

                // Set the status to 'Complete'.

                asyncEntity.Status = (int)AsyncStatus.Complete;

                // Increment the number of completed events.

                Interlocked.Increment(ref _completeEventCount);

                // The counters are read without Interlocked, so the figures are a snapshot.
                text = string.Format(
                    "{0}: Thread {1} finished processing entity {2}:{3} in {9} (Threads: Active = {4}; InUse = {5}; Queued = {6}; Error = {7}; Complete = {8}).",
                    DateTime.Now,
                    Thread.CurrentThread.ManagedThreadId,
                    asyncEntity.EntityName,
                    asyncEntity.EntityId,
                    _threadPool.ActiveThreads,
                    _threadPool.InUseThreads,
                    _threadPool.WaitingCallbacks,
                    _errorEventCount,
                    _completeEventCount,
                    DateTime.Now.Subtract(startTime));

                Log.Write(text);
            }
            catch (Exception exception)
            {
                // Set the status to 'Error'.

                asyncEntity.Status = (int)AsyncStatus.Error;

                // Increment the number of events with errors.

                Interlocked.Increment(ref _errorEventCount);

                // Queue the exception for output in the main thread.

                _eventLogMessageQueue.Enqueue(new EventLogQueueEntry(string.Format("Error processing async event for entity {0}:{1}.\n{2}", asyncEntity.EntityName, asyncEntity.EntityId, exception), LogEntryType.Error));
            }

            // Set the heartbeat to the current time.

            Interlocked.Exchange(ref _heartbeat, DateTime.Now.Ticks);

            try
            {
                // Record results back to the main thread.

                _asyncEntityUpdateQueue.Enqueue(asyncEntity);

            }
            catch (Exception exception)
            {
                Log.Write("Error Processing Entity"+ exception.StackTrace);

                text = string.Format(
                   "{0}: Thread {1} entity {2}:{3} in {9} (Threads: Active = {4}; InUse = {5}; Queued = {6}; Error = {7}; Complete = {8}).",
                   DateTime.Now,
                   Thread.CurrentThread.ManagedThreadId,
                   asyncEntity.EntityName,
                   asyncEntity.EntityId,
                   _threadPool.ActiveThreads,
                   _threadPool.InUseThreads,
                   _threadPool.WaitingCallbacks,
                   _errorEventCount,
                   _completeEventCount,
                   DateTime.Now.Subtract(startTime));

                Log.Write(text);
            }

           
        }

        #endregion

        #region Thread Pool Methods

        /// <summary>
        /// The heartbeat is reset so a new pool gets the full idle timeout before the next reset
        /// check.
        /// </summary>
        private void InitializeThreadPool()
        {
            // Create a smart thread pool.

            _threadPool = new SmartThreadPool
            {
                MinThreads = 1,
                MaxThreads = Settings.Current.ThreadCount
            };

            // Initialize the thread pool heartbeat.

            _heartbeat = DateTime.Now.Ticks;
        }

        #endregion

        #region Machine Methods

        private void InitializeMachine()
        {
            try
            {
                // An InvalidOperationException from the lookup is reported as duplicate machine
                // records.
                AsyncMachine = AsyncMachine.LoadByName(Environment.MachineName);
            }
            catch (InvalidOperationException exception)
            {
                throw new ApplicationException(string.Format("Multiple records found for machine '{0}'.", Environment.MachineName), exception);
            }

            if (AsyncMachine == null)
            {
                // Machine record not found. Create new record.

                DateTime currentDateTime = DateTime.Now;
                // Created with zero batch size and thread count; both are overwritten just below.
                AsyncMachine = AsyncMachine.Create(Environment.MachineName, 0, 0, currentDateTime, currentDateTime);
            }

            AsyncMachine.BatchSize = Settings.Current.BatchSize;
            AsyncMachine.ActiveThreadCount = Settings.Current.ThreadCount;
            AsyncMachine.StartTime = _startDateTime;

            // Update machine statistics.

            UpdateMachine(false);
        }

        /// <summary>
        /// A final update zeroes the processing count and stamps StopTime. Otherwise StopTime is
        /// cleared, marking the machine as running.
        /// </summary>
        private void UpdateMachine(bool final = false)
        {
            Trace.WriteLine(new String('-', 120));
            Trace.WriteLine(DateTime.Now + " Updating Machine Statistics");

            // Update processing entity count.

            if (AsyncMachine != null)
            {
                DateTime currentDateTime = DateTime.Now;

                // check terminating call
                if (final)
                {
                    AsyncMachine.ProcessingEventCount = 0;
                    AsyncMachine.StopTime = currentDateTime;
                }
                else
                {
                    AsyncMachine.ProcessingEventCount = ProcessingEntityCount;
                    AsyncMachine.StopTime = null;
                }

                // update last used time.

                AsyncMachine.CompletedEventCount = _completeEventCount;
                AsyncMachine.LastUpdateTime = currentDateTime;

                Trace.WriteLine("Storing Machine Statistics");
                AsyncMachine.Save();
            }
            Trace.WriteLine("Done Machine Statistics");
        }

        public void Terminate()
        {
            // Shutdown the thread pool and wait for the pending tasks to complete.

            if (_threadPool != null)
            {
                // A timeout of -1 waits with no limit for running and queued items.
                _threadPool.Shutdown(true, -1);
            }

            // Drained after shutdown, so the results of the last work items are saved before the
            // final statistics.
            OutputWorkerStatistics();
            UpdateMachine(true);
            Log.Write(string.Format("EvtaBex Async Processor stopped.\n{0}", BuildMachineStatisticsText()), LogEntryType.Information);
        }

        private string BuildMachineStatisticsText()
        {
            return string.Format("Processed {0} events.", _completeEventCount);
        }

        #endregion

        /// <remarks>
        /// The methods below output information generated by the worker threads. Event log messages, trace messages
        /// and async entity updates are each queued by the worker threads for output in the main thread.
        /// </remarks>
        #region Async Worker Thread Output Methods

        private void OutputWorkerStatistics()
        {
            OutputAsyncEntityUpdates();
            OutputEventLogMessages();
            OutputTraceMessages();
        }

        private void OutputAsyncEntityUpdates()
        {
            // Store async event results from worker threads.

            while (_asyncEntityUpdateQueue.TryDequeue(out var asyncEntity))
            {
                // The save runs on the calling thread, not on the worker that produced the entity.
                asyncEntity.Save();
            }
        }

        private void OutputEventLogMessages()
        {
            // Output errors from worker threads.

            while (_eventLogMessageQueue.TryDequeue(out var entry))
            {
                Log.Write(entry.Message, entry.LogEntryType);
            }
        }

        private void OutputTraceMessages()
        {
            // Output trace messages from worker threads.

            while (_traceMessageQueue.TryDequeue(out var trace))
            {
                Trace.WriteLine(trace);
            }
        }

        #endregion

        /// <remarks>
        /// The events is logged by the logging infrastructure in the main thread. Worker threads cannot log directly
        /// into the event log, and must queue the message as below for output in the main thread.
        /// </remarks>
        #region Nested Type: EventLogQueueEntry

        private struct EventLogQueueEntry
        {
            public string Message { get; private set; }
            public LogEntryType LogEntryType { get; private set; }

            public EventLogQueueEntry(string message, LogEntryType logEntryType)
                : this()
            {
                Message = message;
                LogEntryType = logEntryType;
            }
        }

        #endregion
    }
}
