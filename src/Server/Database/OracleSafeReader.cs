/*
 * Wraps an OracleDataReader and turns database NULL into null in GetValues and GetString, and into
 * 0 in GetInt. When an owning command is passed in, disposing the reader disposes that command
 * too, so a caller can hand out only the reader.
 */
using System;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server.Database
{
    /// <summary>
    /// Reads rows of a query; NULL comes back as null from GetValues and the getters.
    /// </summary>
    public class OracleSafeReader : IDisposable
    {
        private readonly OracleDataReader reader;
        private readonly OracleSafeCommand ownCommand;

        /// <param name="ownCommand">A command to dispose with the reader, or null</param>
        internal OracleSafeReader(OracleDataReader reader, OracleSafeCommand ownCommand)
        {
            this.reader = reader;
            this.ownCommand = ownCommand;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public int GetValues(object[] values)
        {
            // Only the first count slots are overwritten and cleaned of DBNull, in the caller's
            // own array; any slots past count keep whatever they held before.
            int count = reader.GetValues(values);
            for (int i = 0; i < count; i++)
                if (values[i] == DBNull.Value)
                    values[i] = null;
            return count;
        }

        public object GetValue(string name)
        {
            return reader.GetValue(reader.GetOrdinal(name));
        }

        public string GetString(int index)
        {
            // The invariant culture fixes the text of numbers and dates, so a decimal 1.5 always
            // reads as "1.5" whatever the thread's culture.
            return reader.IsDBNull(index) ? null : Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        public string GetString(string name)
        {
            return GetString(reader.GetOrdinal(name));
        }

        public int GetInt(string name)
        {
            int index = reader.GetOrdinal(name);
            // A NULL and a stored 0 both give 0. Convert.ToInt32 rounds half to even, so 2.5 gives
            // 2 and 3.5 gives 4, and a value outside the int range throws OverflowException.
            return reader.IsDBNull(index) ? 0 : Convert.ToInt32(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            // The reader is disposed before the command it came from.
            reader.Dispose();
            if (ownCommand != null)
                ownCommand.Dispose();
        }
    }
}
