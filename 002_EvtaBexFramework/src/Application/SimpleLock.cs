using System.Threading;

namespace EvtaBex.Framework.Application
{
    /// <summary>
    /// A mutual exclusion lock that is acquired and released explicitly.
    /// </summary>
    public class SimpleLock
    {
        private readonly object _sync = new object();

        /// <summary>
        /// Blocks until the lock is acquired.
        /// </summary>
        public void Acquire()
        {
            Monitor.Enter(_sync);
        }

        /// <summary>
        /// Releases the lock.
        /// </summary>
        public void Release()
        {
            Monitor.Exit(_sync);
        }
    }
}
