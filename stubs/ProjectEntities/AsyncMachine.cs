// Part of the stand-in for "the project's" business-entity assembly (see AsyncEntity.cs).
using System;
using Npgsql;

namespace ProjectEntities
{
    /// <summary>
    /// A machine that runs the async processor, with its statistics.
    /// </summary>
    public class AsyncMachine
    {
        private const string Columns = "id, machine_name, batch_size, active_thread_count, completed_event_count, processing_event_count, start_time, stop_time, last_update_time";

        public int Id { get; set; }
        public string MachineName { get; set; }
        public int BatchSize { get; set; }
        public int ActiveThreadCount { get; set; }
        public int CompletedEventCount { get; set; }
        public int ProcessingEventCount { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? StopTime { get; set; }
        public DateTime LastUpdateTime { get; set; }

        /// <summary>
        /// Stores a new machine.
        /// </summary>
        public static AsyncMachine Create(string machineName, int batchSize, int activeThreadCount, DateTime startTime, DateTime lastUpdateTime,
                                          int completedEventCount, int processingEventCount)
        {
            return Load($@"insert into async_machine (machine_name, batch_size, active_thread_count, start_time, last_update_time,
                                                      completed_event_count, processing_event_count)
                           values ($1, $2, $3, $4, $5, $6, $7) returning {Columns}",
                machineName, batchSize, activeThreadCount, startTime, lastUpdateTime, completedEventCount, processingEventCount);
        }

        /// <summary>
        /// Loads the machine with the specified name.
        /// </summary>
        /// <returns>Null when no machine has the name.</returns>
        public static AsyncMachine LoadByName(string machineName)
        {
            return Load($"select {Columns} from async_machine where machine_name = $1", machineName);
        }

        /// <summary>
        /// Writes the machine back to its row.
        /// </summary>
        public void Save()
        {
            using (var connection = EntityDbContext.Open())
                connection.Command(@"update async_machine set machine_name = $2, batch_size = $3, active_thread_count = $4, completed_event_count = $5,
                                     processing_event_count = $6, start_time = $7, stop_time = $8, last_update_time = $9 where id = $1",
                    Id, MachineName, BatchSize, ActiveThreadCount, CompletedEventCount, ProcessingEventCount, StartTime, StopTime, LastUpdateTime).ExecuteNonQuery();
        }

        private static AsyncMachine Load(string sqlText, params object[] parameters)
        {
            using (var connection = EntityDbContext.Open())
            using (var reader = connection.Command(sqlText, parameters).ExecuteReader())
            {
                if (!reader.Read())
                    return null;

                return new AsyncMachine
                {
                    Id = reader.GetInt32(0),
                    MachineName = reader.GetString(1),
                    BatchSize = reader.GetInt32(2),
                    ActiveThreadCount = reader.GetInt32(3),
                    CompletedEventCount = reader.GetInt32(4),
                    ProcessingEventCount = reader.GetInt32(5),
                    StartTime = reader.GetDateTime(6),
                    StopTime = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7),
                    LastUpdateTime = reader.GetDateTime(8)
                };
            }
        }
    }
}
