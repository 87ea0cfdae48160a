/*
 * Stores user accounts in a PostgreSQL table, one row per account, opening a new connection for
 * each call. Add and Update send the account's twelve fields as positional parameters, which
 * Values builds in the order of Columns. Query reads rows back by column ordinal in that same
 * order. GetTenants reads a single column directly. The column list, the $n numbers in the update
 * and the order in Values must therefore change together.
 */
using BrockAllen.MembershipReboot;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroLor.Membership.Core.Implementation
{
    /// <summary>
    /// The membership database on PostgreSQL (schema.sql of this project): one row of user_accounts per account.
    /// </summary>
    public class MembershipUserAccountRepository : IMembershipUserAccountRepository
    {
        #region Fields

        /// <summary>
        /// Query reads these columns by ordinal and Values supplies parameters in this order, so
        /// reordering or adding a column means changing both.
        /// </summary>
        private const string Columns = "id, tenant, username, hashed_password, mobile_phone_number, pending_mobile_phone_number, mobile_code, " +
                                       "mobile_code_sent, two_factor_auth_token, requires_password_reset, is_account_closed, created";

        private readonly string _connectionString;

        #endregion

        #region Constructor

        public MembershipUserAccountRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        #endregion

        #region IMembershipUserAccountRepository Implementations

        public void Add(UserAccount item)
        {
            Execute($"insert into user_accounts ({Columns}) values ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12)", Values(item));
        }

        public void Update(UserAccount item)
        {
            // The id in $1 picks the row. An id that matches no row updates nothing and raises no
            // error, because Execute ignores the count of affected rows.
            Execute(@"update user_accounts set tenant = $2, username = $3, hashed_password = $4, mobile_phone_number = $5,
                      pending_mobile_phone_number = $6, mobile_code = $7, mobile_code_sent = $8, two_factor_auth_token = $9,
                      requires_password_reset = $10, is_account_closed = $11, created = $12 where id = $1", Values(item));
        }

        public void Remove(UserAccount item)
        {
            // Only the ID is passed, so the statement has just one parameter, $1.
            Execute("delete from user_accounts where id = $1", item.ID);
        }

        public UserAccount GetByID(Guid id)
        {
            // Gives null when no row matches. SingleOrDefault throws if more than one row has the
            // id.
            return Query($"select {Columns} from user_accounts where id = $1", id).SingleOrDefault();
        }

        public UserAccount GetByUsername(string tenant, string username)
        {
            // Tenant and username are compared with SQL equality. Two rows sharing them make
            // SingleOrDefault throw.
            return Query($"select {Columns} from user_accounts where tenant = $1 and username = $2", tenant, username).SingleOrDefault();
        }

        public IEnumerable<UserAccount> GetAllByTenant(string tenant)
        {
            // The list is already filled and its connection closed when it is returned, so callers
            // can enumerate it freely.
            return Query($"select {Columns} from user_accounts where tenant = $1 order by username", tenant);
        }

        public List<string> GetTenants()
        {
            var tenants = new List<string>();
            using (var connection = Open())
            using (var reader = Command(connection, "select distinct tenant from user_accounts order by tenant").ExecuteReader())
            {
                // A null tenant in any row makes GetString throw.
                while (reader.Read())
                    tenants.Add(reader.GetString(0));
            }
            return tenants;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The positions here are $1 to $12 of Add and Update: ID is $1 and Created is $12.
        /// </summary>
        private static object[] Values(UserAccount item)
        {
            return new object[]
            {
                item.ID, item.Tenant, item.Username, item.HashedPassword, item.MobilePhoneNumber, item.PendingMobilePhoneNumber,
                item.MobileCode, item.MobileCodeSent, item.TwoFactorAuthToken, item.RequiresPasswordReset, item.IsAccountClosed, item.Created
            };
        }

        /// <summary>
        /// Rows are copied into a list before the reader and connection are disposed, because an
        /// enumerator left open would read from a closed connection.
        /// </summary>
        private List<UserAccount> Query(string sqlText, params object[] parameters)
        {
            var accounts = new List<UserAccount>();
            using (var connection = Open())
            using (var reader = Command(connection, sqlText, parameters).ExecuteReader())
            {
                while (reader.Read())
                {
                    // Tenant, username, hashed password, the two flags and created are read
                    // without a null check, so a NULL in those columns throws. The other columns
                    // map NULL to null, and the (DateTime?) cast gives the conditional a nullable
                    // type.
                    accounts.Add(new UserAccount
                    {
                        ID = reader.GetGuid(0),
                        Tenant = reader.GetString(1),
                        Username = reader.GetString(2),
                        HashedPassword = reader.GetString(3),
                        MobilePhoneNumber = reader.IsDBNull(4) ? null : reader.GetString(4),
                        PendingMobilePhoneNumber = reader.IsDBNull(5) ? null : reader.GetString(5),
                        MobileCode = reader.IsDBNull(6) ? null : reader.GetString(6),
                        MobileCodeSent = reader.IsDBNull(7) ? (DateTime?)null : reader.GetDateTime(7),
                        TwoFactorAuthToken = reader.IsDBNull(8) ? null : reader.GetString(8),
                        RequiresPasswordReset = reader.GetBoolean(9),
                        IsAccountClosed = reader.GetBoolean(10),
                        Created = reader.GetDateTime(11)
                    });
                }
            }
            return accounts;
        }

        /// <summary>
        /// The count of affected rows is discarded.
        /// </summary>
        private void Execute(string sqlText, params object[] parameters)
        {
            using (var connection = Open())
                Command(connection, sqlText, parameters).ExecuteNonQuery();
        }

        /// <summary>
        /// The caller owns the connection and must dispose it. Disposing it returns it to Npgsql's
        /// connection pool.
        /// </summary>
        private NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Unnamed parameters bind by position to $1, $2 and so on, in the order they are added.
        /// For example, Remove adds one parameter, item.ID, as $1.
        /// </summary>
        private static NpgsqlCommand Command(NpgsqlConnection connection, string sqlText, params object[] parameters)
        {
            var command = new NpgsqlCommand(sqlText, connection);
            foreach (var parameter in parameters)
                command.Parameters.Add(new NpgsqlParameter { Value = parameter ?? DBNull.Value });
            return command;
        }

        #endregion
    }
}
