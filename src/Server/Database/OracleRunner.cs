using System;
using System.Data;
using System.Globalization;
using Britevex.Core;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server.Database
{
    /// <summary>
    /// Runs SQL text and commands on a connection.
    /// </summary>
    public static class OracleRunner
    {
        public static int ExecuteNonQuery(string text, OracleTransConn connection)
        {
            using (OracleSafeCommand command = new OracleSafeCommand(text, connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        public static int ExecuteNonQuery(OracleSafeCommand command)
        {
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// The first column of the first row as text; null when there is no row or the value is
        /// NULL.
        /// </summary>
        public static void ExecuteScalar(string text, OracleTransConn connection, ref string value)
        {
            value = ExecuteScalar<string>(text, connection);
        }

        public static T ExecuteScalar<T>(string text, OracleTransConn connection)
        {
            using (OracleSafeCommand command = new OracleSafeCommand(text, connection))
            {
                return command.ExecuteScalar<T>();
            }
        }

        public static OracleSafeReader ExecuteSafeReader(string text, OracleTransConn connection)
        {
            OracleSafeCommand command = new OracleSafeCommand(text, connection);
            try
            {
                return new OracleSafeReader(command.Command.ExecuteReader(), command);
            }
            catch
            {
                command.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Wraps a reader that a command produced, for example from a cursor; the command stays
        /// the caller's.
        /// </summary>
        public static OracleSafeReader ExecuteSafeReader(OracleDataReader reader, OracleSafeCommand command)
        {
            return new OracleSafeReader(reader, null);
        }

        /// <returns>The number of rows read</returns>
        public static int Fill(OracleSafeAdapter adapter, DataTable table)
        {
            return adapter.Adapter.Fill(table);
        }

        /// <returns>The number of rows written</returns>
        public static int Update(OracleSafeAdapter adapter, DataTable table)
        {
            return adapter.Adapter.Update(table);
        }

        internal static T ConvertScalar<T>(object value)
        {
            if (value == null || value == DBNull.Value)
                return default(T);
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class OracleRunnerException
    {
        /// <summary>
        /// ORA-00001 anywhere in the chain of errors.
        /// </summary>
        public static bool IsUniqueKeyViolation(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException)
            {
                OracleException oracleException = ex as OracleException;
                if (oracleException != null && oracleException.Number == 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An adapter's update or delete that found no row, anywhere in the chain of errors.
        /// </summary>
        public static bool IsDBConcurrencyException(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException)
                if (ex is DBConcurrencyException)
                    return true;
            return false;
        }
    }
}
