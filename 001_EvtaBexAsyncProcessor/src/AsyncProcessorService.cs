using System.ServiceProcess;

namespace EvtaBex.AsyncProcessor
{
    /// <summary>
    /// Windows service that runs the async entity dispatcher from start to stop.
    /// </summary>
    public class AsyncProcessorService : ServiceBase
    {
        private Dispatcher _dispatcher;

        public AsyncProcessorService()
        {
            ServiceName = "EvtaBex.AsyncProcessor";
        }

        /// <summary>
        /// Runs the service.
        /// </summary>
        public static void Main()
        {
            Run(new AsyncProcessorService());
        }

        protected override void OnStart(string[] args)
        {
            _dispatcher = new Dispatcher();
        }

        protected override void OnStop()
        {
            _dispatcher?.Dispose();
            _dispatcher = null;
        }
    }
}
