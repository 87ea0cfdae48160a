/*
 * Drives an entity processor from a one-shot System.Timers timer that re-arms itself after each
 * tick. The constructor schedules a first tick after 15 seconds, and that tick initializes the
 * processor and switches to polling mode. Once initialization succeeds, each later tick asks the
 * processor to work through queued entities. Each tick stops the timer, runs the work for the
 * current mode, logs and rethrows any exception, then restarts the timer unless Dispose has begun.
 * Dispose and the tick handler share the _disposing flag under a lock on the timer, so a stopped
 * timer is never started again.
 */
using System;
using System.Collections.Concurrent;
using System.Timers;
using EvtaBex.AsyncProcessor.ProjectEntityWrapper;
using EvtaBex.AsyncProcessor.Processor;
using EvtaBex.AsyncProcessor.Utility;


namespace EvtaBex.AsyncProcessor
{
    /// <summary>
    /// Async entity dispatcher.
    /// </summary>
    public class Dispatcher : IDisposable
    {
        private readonly Timer _timer;
        private TimerMode _timerMode;
        private TimerMode _previousTimerMode;
        /// <summary>
        /// Set only inside lock (_timer); read under the same lock in the tick handler's finally
        /// block.
        /// </summary>
        private bool _disposing;
        private readonly global::EvtaBex.AsyncProcessor.Processor.AsyncProcessor _asyncProcessor;

        public Dispatcher()
        {
            _asyncProcessor = new global::EvtaBex.AsyncProcessor.Processor.AsyncProcessor();
            // AutoReset is false, so the timer fires once per Start; the handler's finally block
            // re-arms it.
            _timer = new Timer(15000) { AutoReset = false };
            _timer.Elapsed += TimerOnElapsed;
            _timerMode = TimerMode.Initialization;
            _timer.Start();
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            _timer.Stop();

            // _previousTimerMode starts at the enum default, Initialization (0), so nothing is
            // logged on the first tick. The first log line appears when the mode changes to
            // Polling.
            if (_timerMode != _previousTimerMode)
            {
                _previousTimerMode = _timerMode;
                Log.Write(string.Format("Timer event {0}.", _timerMode));
            }

            try
            {
                switch (_timerMode)
                {
                    case TimerMode.Initialization:
                        _asyncProcessor.Initialize();
                        // Set only after Initialize returns. If it throws, the mode stays
                        // Initialization and the next tick retries initialization.
                        _timerMode = TimerMode.Polling;
                        break;
                    case TimerMode.Polling:
                        _asyncProcessor.ProcessAsyncEntities();
                        break;
                    case TimerMode.RunAtTime:
                        _asyncProcessor.ProcessAsyncEntities();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(string.Format("Unknown Timer Mode (Value = {0}).", _timerMode));
                }
            }
            catch (Exception exception)
            {
                Log.Write(BuildExceptionStack(exception), LogEntryType.Error);
                // The error is logged before the rethrow, and the finally block still re-arms the
                // timer.
                throw;
            }
            finally
            {
                // Once Dispose has stopped the timer, it stays stopped.

                lock (_timer)
                {
                    if (!_disposing)
                    {
                        // TimerInterval is in seconds; for example, 60 becomes 60000 ms.
                        _timer.Interval = Settings.Current.TimerInterval*1000;
                        _timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the milliseconds until the next run at runAtTime, capped at the polling
        /// interval, and sets the mode to match.
        /// </summary>
        private int CalculateNextInterval(TimeSpan runAtTime)
        {
            // Check runAtTime argument.

            Framework.Application.Guard.Condition((runAtTime > new TimeSpan(24, 0, 0)), "runAtTime", runAtTime, "TimeSpan must be less than or equal to 24 hours.");
            
            // Calculate time interval to next run.

            TimeSpan nextInterval = runAtTime - DateTime.Now.TimeOfDay;

            // For example, with a target of 02:00 at 23:00, -21h becomes 3h, which is 10,800,000
            // ms.
            if (nextInterval < TimeSpan.Zero)
            {
                // Add one day to push interval to tomorrow.

                nextInterval += TimeSpan.FromDays(1.0);
            }

            int nextIntervalMilliseconds = Convert.ToInt32(nextInterval.TotalMilliseconds);
            int timerIntervalMilliseconds = Settings.Current.TimerInterval*1000;

            // With TimerInterval 60, 30 seconds to go (30000 < 60000) selects RunAtTime and
            // returns 30000. Three hours to go falls back to Polling and returns 60000.
            if (nextIntervalMilliseconds < timerIntervalMilliseconds)
            {
                // Return time interval as milliseconds to next run.

                _timerMode = TimerMode.RunAtTime;
                return nextIntervalMilliseconds;
            }

            _timerMode = TimerMode.Polling;
            return timerIntervalMilliseconds;
        }

        private static string BuildExceptionStack(Exception exception)
        {
            string stackText = string.Empty;

            if (exception != null)
            {
                System.Text.StringBuilder stackBuilder = new System.Text.StringBuilder();

                stackBuilder.AppendLine(exception.Message);
                stackBuilder.AppendLine(exception.StackTrace);
                // Recurses through inner exceptions. A null exception yields an empty string, so
                // the innermost level adds one blank line.
                stackBuilder.AppendLine(BuildExceptionStack(exception.InnerException));

                stackText = stackBuilder.ToString();
            }

            return stackText;
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, 
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Stop the timer to prevent background events.

            try
            {
                // Setting the flag and stopping the timer under the lock keeps a tick that is
                // finishing from restarting the timer.
                lock (_timer)
                {
                    _disposing = true;
                    _timer.Stop();
                }

                // Terminate the async processor.

                if (_asyncProcessor != null)
                {
                    Log.Write("Stop command received. Waiting for running threads to complete.");
                    // Runs after the timer has stopped, so no new tick can begin processing while
                    // the processor terminates.
                    _asyncProcessor.Terminate();
                }
            }
            finally
            {
                if (_timer != null)
                {
                    _timer.Close();
                    _timer.Dispose();
                }
            }
        }

        #endregion

        #region Nested Type: TimerMode

        private enum TimerMode
        {
            Initialization = 0,
            Polling = 1,
            RunAtTime = 2
        }

        #endregion
    }
}
