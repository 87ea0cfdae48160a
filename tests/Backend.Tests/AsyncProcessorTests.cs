/*
 * Drives the processor through Initialize, ProcessAsyncEntities and Terminate against the database
 * named by the EntityDbContext connection string, and checks each outcome by SQL counts and by the
 * log text written since the test began. Before every test the constructor empties async_entity
 * and async_machine, notes the log file's current length and leaves an empty SystemDate key in the
 * program's configuration file. Reflection reads and writes the processor's private _threadPool
 * and _heartbeat fields to set up stalled or idle pools. Because entities are handled on pool
 * threads, ProcessUntil and TestServers.WaitFor poll for results instead of expecting them at
 * once.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Amib.Threading;
using EvtaBex.AsyncProcessor;
using EvtaBex.AsyncProcessor.Processor;
using EvtaBex.AsyncProcessor.ProjectEntityWrapper;
using Npgsql;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The processor's jobs as the Dispatcher runs them, on the backend_test database through the business-entity stand-in.
    /// </summary>
    public class AsyncProcessorTests
    {
        private static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "AsyncProcessor.log");
        /// <summary>
        /// Byte length of the log file when the test began. LogSinceStart seeks here, so asserts
        /// see only lines written during this test; a missing file counts as 0.
        /// </summary>
        private readonly long _logStart;

        /// <summary>
        /// xUnit builds a new instance for each test, so this cleanup runs before every test.
        /// </summary>
        public AsyncProcessorTests()
        {
            // Both statements go through Execute, which hands them to Count and ignores the scalar
            // it returns.
            Execute("delete from async_entity; delete from async_machine");
            _logStart = File.Exists(LogFilePath) ? new FileInfo(LogFilePath).Length : 0;
            // Most tests start from an empty SystemDate value; the theory below applies its own
            // choice over this.
            UnsetSystemDate(true);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Initialize_RegistersTheMachineOnce_AndSetsAnUnsetSystemDate(bool systemDateKeyPresent)
        {
            // True leaves the key with an empty value and false removes it; either way Initialize
            // must end with today's date.
            UnsetSystemDate(systemDateKeyPresent);

            // Starting twice must reuse one machine row: both processors report the same id and
            // only one row exists for this machine name.
            var first = Started();
            var second = Started();

            Assert.Equal(first.AsyncMachine.Id, second.AsyncMachine.Id);
            Assert.Equal(1L, Count($"select count(*) from async_machine where machine_name = '{Environment.MachineName}' and batch_size = 20 and active_thread_count = 4"));
            // OpenExeConfiguration reads the file from disk, so this is the value Initialize
            // saved.
            var systemDate = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["SystemDate"].Value;
            Assert.Equal(DateTime.Now.ToString("MM/dd/yyyy"), systemDate);
        }

        [Fact]
        public void ProcessAsyncEntities_SavesCompleteOrError_AndLeavesLaterEntitiesPending()
        {
            var processor = Started();
            // Besides a plain entity, one has a null name, which the processor fails on, and one
            // is inserted directly with tomorrow's effective date so it must not be picked up.
            AsyncEntity.AddEntity("Invoice", 42);
            AsyncEntity.AddEntity(null, 7);
            Execute("insert into async_entity (entity_name, entity_id, effective_date) values ('Future', 9, current_date + 1)");

            // Waits until two rows reach status 1 or 2. Going by the test name and the asserts
            // below, 1 is complete, 2 is error, and 3 is the pending state the future row keeps.
            ProcessUntil(processor, "select count(*) from async_entity where status_id in (1, 2)", 2);

            // execution_end >= execution_start shows that both timestamps were written.
            Assert.Equal(1L, Count("select count(*) from async_entity where entity_id = 42 and status_id = 1 and execution_end >= execution_start"));
            Assert.Equal(1L, Count("select count(*) from async_entity where entity_id = 7 and status_id = 2"));
            Assert.Equal(1L, Count("select count(*) from async_entity where entity_id = 9 and status_id = 3"));
            Assert.Contains("Error processing async event for entity :7.", LogSinceStart());
        }

        [Fact]
        public void ProcessAsyncEntities_RequeuesEntitiesLeftProcessing_WhenTheHeartbeatTimesOut()
        {
            var processor = Started();
            AsyncEntity.AddEntity("Stalled", 1);
            // LoadBatch claims the entity for this machine, so it sits as processing with no work
            // running for it.
            AsyncEntity.LoadBatch(processor.AsyncMachine, 10);
            var threadPool = (SmartThreadPool)Field("_threadPool").GetValue(processor);
            // Thread.Sleep binds as Action<int>, and with Timeout.Infinite (-1) it never returns,
            // so one pool thread stays busy.
            threadPool.QueueWorkItem(Thread.Sleep, Timeout.Infinite, WorkItemPriority.Normal);
            TestServers.WaitFor(() => threadPool.InUseThreads == 1 ? threadPool : null);
            // An hour-old heartbeat plus a 100 timeout, set through reflection, make the next
            // ProcessAsyncEntities see the pool as timed out and requeue the claimed entity, which
            // then completes.
            Field("_heartbeat").SetValue(processor, DateTime.Now.AddHours(-1).Ticks);
            typeof(Settings).GetProperty("IdleHeartbeatShutdownTimeout").SetValue(Settings.Current, 100);

            ProcessUntil(processor, "select count(*) from async_entity where status_id = 1", 1);

            Assert.Contains("1 entities marked to be re-queued.", LogSinceStart());
        }

        [Fact]
        public void ProcessAsyncEntities_KeepsWorkRunning_ThatStartsAfterTheThreadPoolWasIdlePastTheHeartbeatTimeout()
        {
            var processor = Started();
            // The stale heartbeat is set while the pool is idle, and the first call sees that idle
            // state.
            Field("_heartbeat").SetValue(processor, DateTime.Now.AddHours(-1).Ticks);
            processor.ProcessAsyncEntities();
            var threadPool = (SmartThreadPool)Field("_threadPool").GetValue(processor);
            // Work that starts only after that call runs for one second; the second call must keep
            // the same pool instance rather than replace it under the running work.
            threadPool.QueueWorkItem(Thread.Sleep, 1000, WorkItemPriority.Normal);
            TestServers.WaitFor(() => threadPool.InUseThreads == 1 ? threadPool : null);

            processor.ProcessAsyncEntities();

            Assert.Same(threadPool, Field("_threadPool").GetValue(processor));
        }

        [Fact]
        public void AssemblyService_LeavesAnAssemblyMissingFromTheProjectFolderToOtherResolveHandlers()
        {
            Assert.NotNull(AssemblyService.Current.ProjectAssembly);
            // Handles only names starting with Backend.Tests.Plugins. Getting this test assembly
            // back from Assembly.Load shows the name reached this handler. It is removed in
            // finally so later tests never see it.
            ResolveEventHandler resolveFromTests = (sender, args) => args.Name.StartsWith("Backend.Tests.Plugins") ? typeof(AsyncProcessorTests).Assembly : null;
            AppDomain.CurrentDomain.AssemblyResolve += resolveFromTests;
            try
            {
                Assert.Same(typeof(AsyncProcessorTests).Assembly, Assembly.Load("Backend.Tests.Plugins"));
            }
            finally
            {
                AppDomain.CurrentDomain.AssemblyResolve -= resolveFromTests;
            }
        }

        [Fact]
        public void Terminate_WaitsForRunningWork_AndSavesTheFinalStatistics()
        {
            // Three entities are processed in one call, and Terminate follows at once. The counts
            // are read without polling, so Terminate must wait for all three.
            var processor = Started();
            for (var entityId = 1; entityId <= 3; entityId++)
                AsyncEntity.AddEntity("Invoice", entityId);
            processor.ProcessAsyncEntities();

            processor.Terminate();

            Assert.Equal(3L, Count("select count(*) from async_entity where status_id = 1"));
            Assert.Equal(1L, Count("select count(*) from async_machine where completed_event_count = 3 and processing_event_count = 0"));
            // The expected log text has a bare \n between its two lines.
            Assert.Contains("EvtaBex Async Processor stopped.\nProcessed 3 events.", LogSinceStart());
        }

        /// <summary>
        /// Empties or removes the SystemDate setting of this program's configuration file, so that a start sets it to today.
        /// </summary>
        private static void UnsetSystemDate(bool keepKey)
        {
            // The XML is edited directly. Every SystemDate add element is removed first, so at
            // most one remains.
            var configurationFilePath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var configuration = XDocument.Load(configurationFilePath);
            var appSettings = configuration.Root.Element("appSettings");
            appSettings.Elements().Where(element => (string)element.Attribute("key") == "SystemDate").Remove();
            if (keepKey)
                appSettings.Add(new XElement("add", new XAttribute("key", "SystemDate"), new XAttribute("value", "")));
            configuration.Save(configurationFilePath);
        }

        private static AsyncProcessor Started()
        {
            var processor = new AsyncProcessor();
            processor.Initialize();
            return processor;
        }

        /// <summary>
        /// Makes up to 50 rounds 200 ms apart, about 10 seconds. The last Assert reports the final
        /// count when the target is never reached.
        /// </summary>
        private static void ProcessUntil(AsyncProcessor processor, string countQuery, long count)
        {
            for (var attempt = 0; attempt < 50 && Count(countQuery) != count; attempt++)
            {
                processor.ProcessAsyncEntities();
                Thread.Sleep(200);
            }
            Assert.Equal(count, Count(countQuery));
        }

        private static FieldInfo Field(string name)
        {
            return typeof(AsyncProcessor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private string LogSinceStart()
        {
            // FileShare.ReadWrite lets the read open the file even while another handle has it
            // open for writing.
            using (var stream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = _logStart;
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Each call opens its own connection. A statement with no result gives a null scalar,
        /// which becomes 0.
        /// </summary>
        private static long Count(string sqlText)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["EntityDbContext"].ConnectionString))
            {
                connection.Open();
                return Convert.ToInt64(new NpgsqlCommand(sqlText, connection).ExecuteScalar() ?? 0L);
            }
        }

        private static void Execute(string sqlText)
        {
            Count(sqlText);
        }
    }
}
