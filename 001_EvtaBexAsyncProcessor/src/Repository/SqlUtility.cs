/*
 * Runs SQL Server queries, commands and metadata lookups, each on its own connection that is
 * opened, used and closed within one call. Queries load their rows into a DataTable. Commands run
 * without results, either singly or as a list inside one transaction that is rolled back on any
 * failure. The overloads without a parameter list pass null to the parameterized ones, which bind
 * values through PopulateParameters. Extension readers on IDataRecord map DBNull to null or an
 * integer column to an enum, and the nested Schema class wraps ADO.NET GetSchema collections.
 * Failures surface as ApplicationException, with the original exception as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using EvtaBex.Framework.DataStructures;

namespace EvtaBex.AsyncProcessor.Repository {
    public static class SqlUtility {
        /// <summary>
        /// Inserts the four values verbatim into a SqlClient connection string with multiple active
        /// result sets enabled. For example, server "db01" and database "Main" yield "data
        /// source=db01;initial catalog=Main;...".
        /// </summary>
        public static string BuildConnectionString(string serverName, string databaseName,
                                                   string userId, string password) {
            return string.Format("data source={0};initial catalog={1};user id={2};password={3};multipleActiveResultSets=True",
                                 serverName, databaseName, userId, password);
        }

        public static DataTable ExecuteSqlQuery(string connectionString, string sqlText) {
            return ExecuteSqlQuery(connectionString, sqlText, null);
        }

        /// <summary>
        /// Binds the parameters before the connection is opened, then reads the whole result into a
        /// new DataTable and returns it. The table holds its own rows, so it stays usable after the
        /// connection closes.
        /// </summary>
        public static DataTable ExecuteSqlQuery(string connectionString, string sqlText,
                                                List<IDataParameter> parameters) {
            using (var connection = new SqlConnection(connectionString)) {
                try {
                    var command = new SqlCommand(sqlText, connection);
                    PopulateParameters(command, parameters);
                    connection.Open();
                    var dataReader = command.ExecuteReader();
                    var dataTable = new DataTable();
                    // Load reads the rows into the table, and the reader is then closed before the
                    // connection is.
                    dataTable.Load(dataReader);
                    dataReader.Close();
                    return dataTable;
                } catch (Exception exception) {
                    throw new ApplicationException("SQL query execution failed.", exception);
                } finally {
                    connection.Close();
                }
            }
        }

        public static void ExecuteSqlCommand(string connectionString, string sqlText) {
            ExecuteSqlCommand(connectionString, sqlText, null);
        }

        /// <summary>
        /// Uses the same connection and error handling as ExecuteSqlQuery, but runs the statement
        /// with ExecuteNonQuery and discards the affected-row count.
        /// </summary>
        public static void ExecuteSqlCommand(string connectionString, string sqlText,
                                             List<IDataParameter> parameters) {
            using (var connection = new SqlConnection(connectionString)) {
                try {
                    var command = new SqlCommand(sqlText, connection);
                    PopulateParameters(command, parameters);
                    connection.Open();
                    command.ExecuteNonQuery();
                } catch (Exception exception) {
                    throw new ApplicationException("SQL command execution failed.", exception);
                } finally {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Runs every statement in order on one connection under one transaction, and commits only
        /// after all of them have succeeded. The first failure stops the loop, rolls back the
        /// earlier statements and reports which command failed.
        /// </summary>
        public static void ExecuteSqlCommand(string connectionString, IEnumerable<string> sqlTexts) {
            using (var connection = new SqlConnection(connectionString)) {
                SqlTransaction transaction = null;
                // Holds the 1-based position of the statement being run. It advances only after a
                // success, so on failure it names the failing statement. With three statements
                // where the second fails, the message says command #2. A failure in Open or
                // BeginTransaction reports #1, and a failed Commit reports one past the count.
                var commandNumber = 1;
                try {
                    connection.Open();
                    transaction = connection.BeginTransaction();
                    // One command object is reused for every statement; only its text changes, and
                    // it stays bound to the transaction.
                    var command = new SqlCommand {
                        Connection = connection,
                        Transaction = transaction
                    };
                    foreach (var sqlText in sqlTexts) {
                        command.CommandText = sqlText;
                        try {
                            command.ExecuteNonQuery();
                            commandNumber++;
                        } catch (Exception exception) {
                            throw new ApplicationException("SQL command execution failed.", exception);
                        }
                    }
                    // With an empty list, nothing runs and an empty transaction is committed.
                    transaction.Commit();
                } catch (Exception exception) {
                    // The transaction is null when Open or BeginTransaction failed, so there is
                    // nothing to roll back.
                    if (transaction != null) transaction.Rollback();
                    throw new ApplicationException(string.Format("SQL command list execution failed (command #{0}).",
                                                                 commandNumber), exception);
                } finally {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns null for a database NULL instead of calling GetInt32 on it. The decimal and date
        /// readers below follow the same pattern.
        /// </summary>
        public static int? GetNullableInt32(this IDataRecord dataRecord, int columnIndex) {
            return dataRecord.IsDBNull(columnIndex) ? (int?) null : dataRecord.GetInt32(columnIndex);
        }

        public static decimal? GetNullableDecimal(this IDataRecord dataRecord, int columnIndex) {
            return dataRecord.IsDBNull(columnIndex) ? (decimal?) null : dataRecord.GetDecimal(columnIndex);
        }

        public static DateTime? GetNullableDateTime(this IDataRecord dataRecord, int columnIndex) {
            return dataRecord.IsDBNull(columnIndex) ? (DateTime?) null : dataRecord.GetDateTime(columnIndex);
        }

        /// <summary>
        /// Reads the column as Int32 with no DBNull check, unlike the readers above, and converts
        /// it through the framework's EnumExtension.Parse.
        /// </summary>
        public static T GetEnum<T>(this IDataRecord dataRecord, int columnIndex) {
            int value = dataRecord.GetInt32(columnIndex);
            return Framework.DataStructures.EnumExtension.Parse<T>(value);
        }

        private static void PopulateParameters(SqlCommand command, List<IDataParameter> parameters) {
            // The overloads without parameters pass null, and that null reaches this guard.
            if (parameters.IsNullOrEmpty()) return;
            foreach (IDataParameter parameter in parameters) {
                var name = string.Format("@{0}", parameter.ParameterName.Trim('[', ']'));
                // Binary values get an explicit VarBinary type. All other values let AddWithValue
                // infer the SQL type from the value's runtime type.
                if (parameter.DbType == DbType.Binary) {
                    var sqlparameter = new SqlParameter(name, SqlDbType.VarBinary) {Value = parameter.Value};
                    command.Parameters.Add(sqlparameter);
                } else {
                    command.Parameters.AddWithValue(name, parameter.Value);
                }
            }
        }

        /// <summary>
        /// Each wrapper picks a metadata collection and passes its arguments to GetSchema as
        /// restriction values, in the collection's restriction order. A null restriction puts no
        /// filter on its position, so ExecuteTablesSchemaQuery(cs, null, "dbo", null, null) lists
        /// all tables in schema dbo.
        /// </summary>
        public static class Schema {
            public static DataTable ExecuteUsersSchemaQuery(string connectionString, string userName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Users, userName);
            }

            public static DataTable ExecuteDatabasesSchemaQuery(string connectionString, string databaseName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Databases, databaseName);
            }

            public static DataTable ExecuteTablesSchemaQuery(string connectionString, string catalogName,
                                                             string schemaName, string tableName, string tableType) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Tables, catalogName,
                                          schemaName,
                                          tableName, tableType);
            }

            public static DataTable ExecuteColumnsSchemaQuery(string connectionString, string catalogName,
                                                              string schemaName, string tableName, string columnName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Columns, catalogName,
                                          schemaName,
                                          tableName, columnName);
            }

            /// <summary>
            /// The collection name is a literal string, passed to GetSchema the same way as the
            /// constants.
            /// </summary>
            public static DataTable ExecuteStructuredTypeMembersSchemaQuery(string connectionString, string catalogName,
                                                                            string schemaName, string tableName,
                                                                            string columnName) {
                return ExecuteSchemaQuery(connectionString, "StructuredTypeMembers", catalogName,
                                          schemaName,
                                          tableName, columnName);
            }

            public static DataTable ExecuteViewsSchemaQuery(string connectionString, string catalogName,
                                                            string schemaName, string tableName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Views, catalogName,
                                          schemaName,
                                          tableName);
            }

            public static DataTable ExecuteViewColumnsSchemaQuery(string connectionString, string catalogName,
                                                                  string schemaName, string tableName,
                                                                  string columnName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.ViewColumns, catalogName,
                                          schemaName,
                                          tableName, columnName);
            }

            /// <summary>
            /// The restrictions run catalog, schema, procedure name, then the parameter name, which
            /// is passed here as columnName.
            /// </summary>
            public static DataTable ExecuteProcedureParametersSchemaQuery(string connectionString, string catalogName,
                                                                          string schemaName, string procedureName,
                                                                          string columnName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Parameters, catalogName,
                                          schemaName,
                                          procedureName, columnName);
            }

            public static DataTable ExecuteProceduresSchemaQuery(string connectionString, string catalogName,
                                                                 string schemaName, string procedureName,
                                                                 string procedureType) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Procedures, catalogName,
                                          schemaName,
                                          procedureName, procedureType);
            }

            public static DataTable ExecuteIndexColumnsSchemaQuery(string connectionString, string catalogName,
                                                                   string schemaName, string tableName,
                                                                   string constraintName, string columnName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.IndexColumns, catalogName,
                                          schemaName, tableName, constraintName, columnName);
            }

            public static DataTable ExecuteIndexesSchemaQuery(string connectionString, string catalogName,
                                                              string schemaName, string tableName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.Indexes, catalogName,
                                          schemaName, tableName);
            }

            /// <summary>
            /// User-defined types are restricted by assembly name and type name instead of catalog
            /// and schema.
            /// </summary>
            public static DataTable ExecuteUserDefinedTypesSchemaQuery(string connectionString, string assemblyName,
                                                                       string udtName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.UserDefinedTypes, assemblyName,
                                          udtName);
            }

            public static DataTable ExecuteForeignKeysSchemaQuery(string connectionString, string catalogName,
                                                                  string schemaName, string tableName,
                                                                  string constraintName) {
                return ExecuteSchemaQuery(connectionString, SqlClientMetaDataCollectionNames.ForeignKeys, catalogName,
                                          schemaName, tableName, constraintName);
            }

            public static DataTable ExecuteColumnSetColumnsSchemaQuery(string connectionString, string catalogName,
                                                                       string schemaName, string tableName) {
                return ExecuteSchemaQuery(connectionString, "ColumnSetColumns", catalogName,
                                          schemaName, tableName);
            }

            public static DataTable ExecuteAllColumnsSchemaQuery(string connectionString, string catalogName,
                                                                 string schemaName, string tableName,
                                                                 string columnName) {
                return ExecuteSchemaQuery(connectionString, "AllColumns", catalogName,
                                          schemaName, tableName, columnName);
            }

            /// <summary>
            /// Opens a connection only for the lookup. The returned DataTable does not depend on
            /// the connection, which finally closes even after the return. Failures are wrapped
            /// like those of the other helpers, but with a schema-specific message.
            /// </summary>
            private static DataTable ExecuteSchemaQuery(string connectionString, string sqlClientMetaDataCollectionName,
                                                        params string[] args) {
                using (var connection = new SqlConnection(connectionString)) {
                    try {
                        connection.Open();
                        return connection.GetSchema(sqlClientMetaDataCollectionName, args);
                    } catch (Exception exception) {
                        throw new ApplicationException("SQL schema query failed.", exception);
                    } finally {
                        connection.Close();
                    }
                }
            }
        }
    }
}
