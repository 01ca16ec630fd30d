// Stand-in for Enterprise Library Data's Database (Microsoft.Practices.EnterpriseLibrary.Data),
// which no registry here serves: only the members that the library calls, written from its calls.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// A database reached through an ADO.NET provider factory and a connection string.
    /// </summary>
    public class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory factory;

        /// <summary>
        /// A database of the factory's provider at the connection string.
        /// </summary>
        public Database(string connectionString, DbProviderFactory factory)
        {
            this.connectionString = connectionString;
            this.factory = factory;
        }

        /// <summary>
        /// A new connection of the factory, not yet opened.
        /// </summary>
        public DbConnection CreateConnection()
        {
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connectionString;
            return conn;
        }

        /// <summary>
        /// A text command for the SQL.
        /// </summary>
        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand cmd = factory.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = query;
            return cmd;
        }

        /// <summary>
        /// Adds an input parameter; the name gets the '@' prefix and null becomes DBNull.
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = factory.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Runs the command and returns the rows changed.
        /// </summary>
        public int ExecuteNonQuery(DbCommand command)
        {
            return Execute(command, command.ExecuteNonQuery);
        }

        /// <summary>
        /// Runs the command and returns the first column of its first row.
        /// </summary>
        public object ExecuteScalar(DbCommand command)
        {
            return Execute(command, command.ExecuteScalar);
        }

        /// <summary>
        /// Runs the command and fills a DataSet, its tables named Table, Table1, ...
        /// </summary>
        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Execute(command, () =>
            {
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            });
        }

        /// <summary>
        /// Runs the command and returns its reader; a connection opened for the call is closed
        /// with the reader.
        /// </summary>
        public IDataReader ExecuteReader(DbCommand command)
        {
            DbConnection own = PrepareConnection(command);
            try
            {
                return command.ExecuteReader(own == null ? CommandBehavior.Default : CommandBehavior.CloseConnection);
            }
            catch (Exception)
            {
                ReleaseConnection(command, own);
                throw;
            }
        }

        private T Execute<T>(DbCommand command, Func<T> run)
        {
            DbConnection own = PrepareConnection(command);
            try
            {
                return run();
            }
            finally
            {
                ReleaseConnection(command, own);
            }
        }

        /// <summary>
        /// Opens the command's own connection when it is closed, or gives the command a new open
        /// connection, which is returned so that the caller can release it.
        /// </summary>
        private DbConnection PrepareConnection(DbCommand command)
        {
            if (command.Connection != null)
            {
                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }
                return null;
            }
            DbConnection own = CreateConnection();
            own.Open();
            command.Connection = own;
            return own;
        }

        private static void ReleaseConnection(DbCommand command, DbConnection own)
        {
            if (own != null)
            {
                command.Connection = null;
                own.Dispose();
            }
        }
    }
}
