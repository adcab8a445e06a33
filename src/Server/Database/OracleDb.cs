using System;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server.Database
{
    /// <summary>
    /// An Oracle session: its connection, through which commands and transactions are made.
    /// </summary>
    public interface IOracleDatabase : IDisposable
    {
        OracleTransConn Connection { get; }
    }

    /// <summary>
    /// Opens its own connection and closes it on Dispose.
    /// </summary>
    public class OracleDb : IOracleDatabase
    {
        private readonly OracleConnection connection;
        private readonly OracleTransConn transConn;

        public OracleDb(string connectionString, string clientId, bool open)
        {
            connection = new OracleConnection(connectionString);
            transConn = new OracleTransConn(connection);
            if (open)
                connection.Open();
        }

        public OracleTransConn Connection
        {
            get { return transConn; }
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Uses a caller's session and leaves closing it to the caller.
    /// </summary>
    public class OracleDbWrapper : IOracleDatabase
    {
        private readonly IOracleDatabase database;

        public OracleDbWrapper(IOracleDatabase database)
        {
            this.database = database;
        }

        public OracleTransConn Connection
        {
            get { return database.Connection; }
        }

        public void Dispose()
        {
        }
    }
}
