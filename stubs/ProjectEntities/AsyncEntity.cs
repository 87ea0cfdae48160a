// Stand-in for "the project's" business-entity assembly, which the user hands to EvtaBex.AsyncProcessor
// through its ProjectDllFilePath setting. It holds only the members that the processor's reflected wrappers
// call, and keeps its rows in PostgreSQL (schema.sql) through the EntityDbContext connection string.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using Npgsql;

namespace ProjectEntities
{
    /// <summary>
    /// An entity queued for asynchronous processing.
    /// </summary>
    public class AsyncEntity
    {
        private const string Columns = "id, entity_name, entity_id, effective_date, async_machine_id, execution_start, execution_end, status_id";

        public int Id { get; set; }
        public string EntityName { get; set; }
        public int EntityId { get; set; }
        public DateTime EffectiveDate { get; set; }
        public int AsyncMachineId { get; set; }
        public DateTime? ExecutionStart { get; set; }
        public DateTime? ExecutionEnd { get; set; }
        public int StatusId { get; set; }

        /// <summary>
        /// Loads the entities whose status has the specified name.
        /// </summary>
        public static IEnumerable<AsyncEntity> LoadByStatus(string statusName)
        {
            return Query($"select {Columns} from async_entity where status_id = (select id from async_status where name = $1) order by id", statusName);
        }

        /// <summary>
        /// Adds a pending entity, effective today.
        /// </summary>
        public static void AddEntity(string entityName, int entityId)
        {
            using (var connection = EntityDbContext.Open())
                connection.Command("insert into async_entity (entity_name, entity_id) values ($1, $2)", entityName, entityId).ExecuteNonQuery();
        }

        /// <summary>
        /// Gives up to maxEntityCount pending entities, effective at the SystemDate setting, to the machine as Processing.
        /// </summary>
        public static IEnumerable<AsyncEntity> LoadBatch(int asyncMachineId, int maxEntityCount)
        {
            // Read from the file each time: the processor writes SystemDate at start, and Mono does not refresh ConfigurationManager.AppSettings.
            var systemDateText = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["SystemDate"].Value;
            var systemDate = DateTime.ParseExact(systemDateText, "MM/dd/yyyy", CultureInfo.CurrentCulture);
            return Query($@"update async_entity set status_id = 4, async_machine_id = $1
                            where id in (select id from async_entity where status_id = 3 and effective_date <= $2
                                         order by effective_date, id limit $3 for update skip locked)
                            returning {Columns}", asyncMachineId, systemDate, maxEntityCount);
        }

        /// <summary>
        /// Writes the entity back to its row.
        /// </summary>
        public void Save()
        {
            using (var connection = EntityDbContext.Open())
                connection.Command(@"update async_entity set entity_name = $2, entity_id = $3, effective_date = $4, async_machine_id = $5,
                                     execution_start = $6, execution_end = $7, status_id = $8 where id = $1",
                    Id, EntityName, EntityId, EffectiveDate, AsyncMachineId, ExecutionStart, ExecutionEnd, StatusId).ExecuteNonQuery();
        }

        /// <summary>
        /// Processes the entity, stamping when its execution starts and ends.
        /// </summary>
        /// <exception cref="InvalidOperationException">The entity has no entity name.</exception>
        public void Process()
        {
            ExecutionStart = DateTime.Now;
            try
            {
                if (string.IsNullOrEmpty(EntityName))
                    throw new InvalidOperationException($"Async entity {Id} has no entity name.");
            }
            finally
            {
                ExecutionEnd = DateTime.Now;
            }
        }

        private static List<AsyncEntity> Query(string sqlText, params object[] parameters)
        {
            var entities = new List<AsyncEntity>();
            using (var connection = EntityDbContext.Open())
            using (var reader = connection.Command(sqlText, parameters).ExecuteReader())
            {
                while (reader.Read())
                {
                    entities.Add(new AsyncEntity
                    {
                        Id = reader.GetInt32(0),
                        EntityName = reader.IsDBNull(1) ? null : reader.GetString(1),
                        EntityId = reader.GetInt32(2),
                        EffectiveDate = reader.GetDateTime(3),
                        AsyncMachineId = reader.GetInt32(4),
                        ExecutionStart = reader.IsDBNull(5) ? (DateTime?)null : reader.GetDateTime(5),
                        ExecutionEnd = reader.IsDBNull(6) ? (DateTime?)null : reader.GetDateTime(6),
                        StatusId = reader.GetInt32(7)
                    });
                }
            }
            return entities;
        }
    }
}
