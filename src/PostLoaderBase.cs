/*
 * Holds the database connection, session parameter wrapper and post object scheme factory that
 * derived post loaders reach through protected properties. One initializer opens a new OracleDb
 * from name, user and password, then runs two session stored procedures before building the
 * factory. The other wraps an existing IOracleDatabase and runs no session procedures. Both call
 * Close first, so a second initialization releases the previous database and factory, and any
 * exception is logged and rethrown. Dispose only delegates to Close.
 */
using System;
using System.Data;
using Britevex.Core;
using Britevex.Server;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;
using Britevex.Post.Connection;
using Britevex.Objects;

namespace Britevex.Post
{
    public abstract class PostLoaderBase : IDisposable
    {
        protected void InitializeBase(
            string databaseName, string userName, string password,
            int processHandle, ISmPostSessionParams sessionParameters)
        {
            try
            {
                // Releases anything left from an earlier initialization before the fields are
                // replaced.
                Close();

                _sessionParameters = new PostSessionParameterWrapper(sessionParameters);
                var connectionParams
                    = new ConnectionParams(databaseName, userName, password);
                _database = new OracleDb(connectionParams.ToString(), null, true);

                // Must come after _database is assigned: NewZentemexSession reads Connection,
                // which returns null while _database is null.
                NewZentemexSession(processHandle);
                _factory = new PostObjectSchemeFactory(_database);
            }
            catch (Exception ex)
            {
                ServerErrorHandler.LogException(ex);
                // A bare throw keeps the original stack trace after logging.
                throw;
            }
        }

        protected void InitializeBase(IOracleDatabase connection, ISmPostSessionParams sessionParameters)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            try
            {
                Close();

                _sessionParameters = new PostSessionParameterWrapper(sessionParameters);
                // Unlike the other overload, no session stored procedures are run on this
                // connection.
                _database = new OracleDbWrapper(connection);
                _factory = new PostObjectSchemeFactory(_database);
            }
            catch (Exception ex)
            {
                ServerErrorHandler.LogException(ex);
                throw;
            }
        }

        /// <summary>
        /// Virtual so derived loaders can release their own resources; it is also the first step of
        /// both InitializeBase overloads.
        /// </summary>
        public virtual void Close()
        {
            _sessionParameters = null;
            _database.SafeDispose();
            _factory.SafeDispose();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Runs NewSession with the process handle, then SMStartSMPostSession, each as a separate
        /// stored procedure call on the same connection.
        /// </summary>
        private void NewZentemexSession(int processHandle)
        {
            using (OracleSafeCommand cmd = new OracleSafeCommand("Zentemex.Core.NewSession", Connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.Add("handle", OracleDbType.Decimal).Value = processHandle;

                OracleRunner.ExecuteNonQuery(cmd);
            }

            using (OracleSafeCommand cmd = new OracleSafeCommand("Zentemex.SMStartSMPostSession", Connection))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                OracleRunner.ExecuteNonQuery(cmd);
            }
        }

        protected bool IsCheckObjectVersionEnabled()
        {
            // The flag comes back as a string from a one-row select on dual and is turned into a
            // bool by Safe.ToBool.
            var result = OracleRunner.ExecuteScalar<string>("Select Post.IsCheckObjectVersionEnabled from dual", Database.Connection);
            return Safe.ToBool(result);
        }

        protected IOracleDatabase Database
        {
            get { return _database; }
        }

        /// <summary>
        /// Yields null before initialization instead of throwing.
        /// </summary>
        protected OracleTransConn Connection
        {
            get
            {
                if (_database == null)
                {
                    return null;
                }
                return _database.Connection;
            }
        }

        protected PostSessionParameterWrapper SessionParameters
        {
            get { return _sessionParameters; }
        }

        protected PostObjectSchemeFactory Factory
        {
            get { return _factory; }
        }

        /// <summary>
        /// Подключение к БД
        /// </summary>
        private IOracleDatabase _database;

        private PostSessionParameterWrapper _sessionParameters;

        private PostObjectSchemeFactory _factory;
    }
}
