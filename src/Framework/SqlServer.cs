/*
 * Lets data access code written for SQL Server stored procedures run on MySQL through
 * MySqlConnector. CreateCommand makes a command, ISqlCommandWrapper fills it with SqlDbType
 * parameters that are mapped to MySQL types, and GetDataReader or ExecuteNonQuery runs it. Prepare
 * picks the connection at run time: the thread's shared transaction if BeginTransaction opened
 * one, otherwise the instance's own connection, which is opened on first use. DALBase gives each
 * data access class its own SqlDatabase and reads the user from SecurityFacade on every access.
 */
using Encore.BL.Facades;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;

namespace Encore.SqlServer.Contract
{
    /// <summary>
    /// A unit of work that every data access object on the thread joins until it ends.
    /// </summary>
    public interface IDALTransaction
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
    }

    /// <summary>
    /// A stored procedure call and its parameters.
    /// </summary>
    public interface ISqlCommandWrapper : IDisposable
    {
        void AddInParameter(string name, SqlDbType type, object value);
        void AddInParameter(string name, string typeName, DataTable table);
        void AddOutParameter(string name, SqlDbType type, int size = 0);
        object GetParameterValue(string name);
    }

    /// <summary>
    /// Creates the data layer's shared objects.
    /// </summary>
    public static class SqlFactory
    {
        /// <summary>
        /// T is never looked at and a new SqlDatabase is always made, so any T that SqlDatabase
        /// neither is nor implements fails the cast with InvalidCastException.
        /// </summary>
        public static T GetObject<T>() where T : class
        {
            return (T)(object)new SqlDatabase();
        }
    }

    /// <summary>
    /// Base of the data access classes: the database and the signed-in user.
    /// </summary>
    public abstract class DALBase
    {
        protected SqlDatabase DBEncore { get; } = new SqlDatabase();
        protected string Username => SecurityFacade.CurrentIdentity.Name;
        protected int UserID => SecurityFacade.CurrentIdentity.UserID;
        protected int CompanyID => SecurityFacade.CurrentIdentity.CompanyID;
    }

    /// <summary>
    /// The product's database, reached through MySqlConnector. A transaction is shared by every
    /// SqlDatabase on the thread: begin and commit nest, and only the outermost commit commits.
    /// </summary>
    public class SqlDatabase : IDALTransaction
    {
        /// <summary>
        /// ThreadStatic gives each thread its own transaction, connection and depth, starting as
        /// null and 0, so work on one thread never joins another thread's transaction.
        /// </summary>
        [ThreadStatic]
        private static MySqlConnection transactionConnection;
        [ThreadStatic]
        private static MySqlTransaction transaction;
        [ThreadStatic]
        private static int transactionDepth;
        /// <summary>
        /// Used only while no transaction is open on the thread; it stays open across calls until
        /// Disconnect.
        /// </summary>
        private MySqlConnection connection;

        /// <summary>
        /// The connection string: the setting ENCORE_DB_CONNECTION, by default the database on this machine.
        /// </summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("ENCORE_DB_CONNECTION") ?? "Server=localhost;Database=encore;User ID=encore;Password=encore";

        public ISqlCommandWrapper CreateCommand(string procedureName)
        {
            // Square-bracket quoting is dropped, so a name such as [pdm].[Name] is sent as
            // pdm.Name, which MySQL accepts.
            return new SqlCommandWrapper(procedureName.Replace("[", "").Replace("]", ""));
        }

        public IDataReader GetDataReader(ISqlCommandWrapper command)
        {
            // On the instance's own connection MySqlConnector allows one open reader at a time, so
            // the reader must be closed before this SqlDatabase runs another command.
            return Prepare(command).ExecuteReader();
        }

        public int ExecuteNonQuery(ISqlCommandWrapper command)
        {
            return Prepare(command).ExecuteNonQuery();
        }

        public void BeginTransaction()
        {
            // Every call counts one level, and only the first opens a connection and starts the
            // transaction; Begin, Begin, Commit, Commit moves the depth through 1, 2, 1, 0 and
            // commits once, on reaching 0.
            if (transactionDepth++ == 0)
            {
                transactionConnection = new MySqlConnection(ConnectionString);
                transactionConnection.Open();
                transaction = transactionConnection.BeginTransaction();
            }
        }

        public void CommitTransaction()
        {
            if (--transactionDepth == 0)
            {
                transaction.Commit();
                EndTransaction();
            }
        }

        public void RollbackTransaction()
        {
            // Rolls back at any depth: all work since the outermost begin is undone and the depth
            // goes back to 0. With no transaction on the thread it does nothing.
            if (transaction != null)
            {
                transaction.Rollback();
                EndTransaction();
            }
        }

        /// <summary>
        /// Closes this object's own connection; an open transaction keeps its connection.
        /// </summary>
        public void Disconnect()
        {
            connection?.Close();
        }

        private static void EndTransaction()
        {
            // Once transaction is cleared, Prepare goes back to per-instance connections on this
            // thread.
            transactionConnection.Close();
            transaction = null;
            transactionDepth = 0;
        }

        private MySqlCommand Prepare(ISqlCommandWrapper command)
        {
            // Only wrappers made by CreateCommand can be run; any other ISqlCommandWrapper fails
            // this cast.
            var sqlCommand = ((SqlCommandWrapper)command).Command;
            // The choice is made when the command runs, so a command created before
            // BeginTransaction still joins the transaction.
            if (transaction != null)
            {
                sqlCommand.Connection = transactionConnection;
                sqlCommand.Transaction = transaction;
            }
            else
            {
                connection ??= new MySqlConnection(ConnectionString);
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
                sqlCommand.Connection = connection;
            }
            return sqlCommand;
        }
    }

    /// <summary>
    /// A stored procedure command. A table parameter reaches the procedure as a JSON array of its rows.
    /// </summary>
    internal class SqlCommandWrapper : ISqlCommandWrapper
    {
        internal SqlCommandWrapper(string procedureName)
        {
            Command = new MySqlCommand(procedureName) { CommandType = CommandType.StoredProcedure };
        }

        internal MySqlCommand Command { get; }

        public void AddInParameter(string name, SqlDbType type, object value)
        {
            Command.Parameters.Add(new MySqlParameter(name, ToMySqlDbType(type)) { Value = value });
        }

        public void AddInParameter(string name, string typeName, DataTable table)
        {
            // Each row becomes an object mapping column name to value, with dates as text without
            // a zone and DBNull as null; a row with ID 3 and date 10 January 2026 goes into the
            // array as {"ID":3,"Date":"2026-01-10T00:00:00"}.
            var rows = table.Rows.Cast<DataRow>().Select(row => table.Columns.Cast<DataColumn>().ToDictionary(
                column => column.ColumnName,
                column => row[column] is DateTime date ? date.ToString("yyyy-MM-ddTHH:mm:ss") : row[column] == DBNull.Value ? null : row[column]));
            Command.Parameters.AddWithValue(name, JsonSerializer.Serialize(rows));
        }

        public void AddOutParameter(string name, SqlDbType type, int size = 0)
        {
            Command.Parameters.Add(new MySqlParameter(name, ToMySqlDbType(type)) { Direction = ParameterDirection.Output });
        }

        public object GetParameterValue(string name)
        {
            // Names match regardless of a leading @, surrounding spaces and case, so
            // "@InteractionID" finds "interactionid"; a name with no matching parameter makes
            // First throw InvalidOperationException.
            return Command.Parameters.Cast<MySqlParameter>().First(parameter => Normalize(parameter.ParameterName) == Normalize(name)).Value;
        }

        public void Dispose()
        {
            Command.Dispose();
        }

        private static string Normalize(string name)
        {
            return name.Trim().TrimStart('@').ToUpperInvariant();
        }

        /// <summary>
        /// Any type not listed here, such as NVarChar, is sent as VarChar.
        /// </summary>
        private static MySqlDbType ToMySqlDbType(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Int: return MySqlDbType.Int32;
                case SqlDbType.SmallInt: return MySqlDbType.Int16;
                case SqlDbType.TinyInt: return MySqlDbType.UByte;
                case SqlDbType.Bit: return MySqlDbType.Bool;
                case SqlDbType.DateTime: return MySqlDbType.DateTime;
                case SqlDbType.UniqueIdentifier: return MySqlDbType.Guid;
                default: return MySqlDbType.VarChar;
            }
        }
    }
}
