// Part of the stand-in for "the project's" business-entity assembly (see AsyncEntity.cs).
using System.Configuration;
using Npgsql;

namespace ProjectEntities
{
    /// <summary>
    /// Opens connections to the entity database named by the EntityDbContext connection string of the running program.
    /// </summary>
    internal static class EntityDbContext
    {
        public static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["EntityDbContext"].ConnectionString);
            connection.Open();
            return connection;
        }

        public static NpgsqlCommand Command(this NpgsqlConnection connection, string sqlText, params object[] parameters)
        {
            var command = new NpgsqlCommand(sqlText, connection);
            foreach (var parameter in parameters)
                command.Parameters.Add(new NpgsqlParameter { Value = parameter ?? System.DBNull.Value });
            return command;
        }
    }
}
