/*
 * Wraps an OracleCommand created on the connection of an OracleTransConn and binds its parameters
 * by name. OracleSafeParameterCollection adds each parameter both to the command's own collection
 * and to a list of wrappers, so the two stay in the same order. OracleSafeParameter turns Oracle
 * client values back into .NET values when read. OracleRunner and OracleSafeAdapter use the
 * internal Command property to execute readers and to fill or update tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Britevex.Server.Database
{
    /// <summary>
    /// A command on a connection, binding its parameters by name.
    /// </summary>
    public class OracleSafeCommand : IDisposable
    {
        private readonly OracleCommand command;
        private readonly OracleSafeParameterCollection parameters;

        public OracleSafeCommand(string text, OracleTransConn connection)
        {
            command = connection.Connection.CreateCommand();
            command.CommandText = text;
            // With BindByName set, parameters match the placeholders in the SQL text by name
            // rather than by the order they were added.
            command.BindByName = true;
            parameters = new OracleSafeParameterCollection(command.Parameters);
        }

        /// <summary>
        /// Internal for OracleRunner.ExecuteSafeReader and the OracleSafeAdapter setters.
        /// </summary>
        internal OracleCommand Command
        {
            get { return command; }
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set { command.CommandText = value; }
        }

        public CommandType CommandType
        {
            get { return command.CommandType; }
            set { command.CommandType = value; }
        }

        public OracleSafeParameterCollection Parameters
        {
            get { return parameters; }
        }

        /// <returns>The number of rows changed</returns>
        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public T ExecuteScalar<T>()
        {
            // A NULL result or no row gives default(T); any other value goes through
            // Convert.ChangeType with the invariant culture, using the underlying type for a
            // nullable T. For example, T = int? and a result of 5m gives 5.
            return OracleRunner.ConvertScalar<T>(command.ExecuteScalar());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class OracleSafeParameterCollection
    {
        private readonly OracleParameterCollection parameters;
        /// <summary>
        /// Mirrors the command's parameters in the order they were added. Count and the indexer
        /// read only this list, so a parameter added straight to the OracleCommand is not counted
        /// here.
        /// </summary>
        private readonly List<OracleSafeParameter> items = new List<OracleSafeParameter>();

        internal OracleSafeParameterCollection(OracleParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public OracleSafeParameter this[int index]
        {
            get { return items[index]; }
        }

        public OracleSafeParameter Add(OracleSafeParameter parameter)
        {
            parameters.Add(parameter.Parameter);
            items.Add(parameter);
            return parameter;
        }

        public OracleSafeParameter Add(string name, OracleDbType type)
        {
            return Add(new OracleSafeParameter(name, type));
        }

        public OracleSafeParameter Add(string name, OracleDbType type, int size)
        {
            OracleSafeParameter parameter = Add(name, type);
            // Size is set after the parameter is added. It matters for output and string
            // parameters.
            parameter.Parameter.Size = size;
            return parameter;
        }

        /// <param name="sourceColumn">The DataTable column an adapter takes the value from</param>
        public OracleSafeParameter Add(string name, OracleDbType type, int size, string sourceColumn)
        {
            OracleSafeParameter parameter = Add(name, type, size);
            // The adapter reads the value for this parameter from the named column of each row it
            // writes during Update.
            parameter.Parameter.SourceColumn = sourceColumn;
            return parameter;
        }

        public void Clear()
        {
            // Clears both collections so they stay in step.
            parameters.Clear();
            items.Clear();
        }
    }

    public class OracleSafeParameter
    {
        private readonly OracleParameter parameter;

        public OracleSafeParameter(string name, OracleDbType type)
        {
            parameter = new OracleParameter(name, type);
        }

        internal OracleParameter Parameter
        {
            get { return parameter; }
        }

        public ParameterDirection Direction
        {
            get { return parameter.Direction; }
            set { parameter.Direction = value; }
        }

        /// <summary>
        /// Values the client returns as its own types come back as .NET values: int for Int32,
        /// decimal for Decimal, DateTime for Date, and DBNull for null, but a null Decimal stays
        /// a null OracleDecimal, which a function's caller tests with IsNull.
        /// </summary>
        public object Value
        {
            get
            {
                object value = parameter.Value;
                // Example: an Int32 output parameter holding OracleDecimal 7 returns the int 7. A
                // null Decimal returns the null OracleDecimal itself, not DBNull.
                if (value is OracleDecimal)
                {
                    OracleDecimal number = (OracleDecimal)value;
                    if (parameter.OracleDbType == OracleDbType.Int32)
                        return number.IsNull ? DBNull.Value : (object)(int)number.Value;
                    return number.IsNull ? (object)number : number.Value;
                }
                if (value is OracleDate)
                {
                    OracleDate date = (OracleDate)value;
                    return date.IsNull ? DBNull.Value : (object)date.Value;
                }
                return value ?? DBNull.Value;
            }
            // A null value is stored as DBNull.Value, so reading Value back never returns null.
            set { parameter.Value = value ?? DBNull.Value; }
        }
    }
}
