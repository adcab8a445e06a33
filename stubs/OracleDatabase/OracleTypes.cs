// Stand-in for the Oracle client's value types OracleDecimal, OracleDate and OracleRefCursor (not the real client).
using System;
using System.Data.SqlTypes;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;

namespace Oracle.ManagedDataAccess.Types
{
    /// <summary>
    /// Wraps a decimal, a date and a data reader, each OracleDecimal or OracleDate tracking null by
    /// a flag; unlike Oracle's client, which throws OracleNullValueException, reading Value on null
    /// throws InvalidOperationException.
    /// </summary>
    public struct OracleDecimal : INullable
    {
        public static readonly OracleDecimal Null = new OracleDecimal();

        private readonly decimal value;
        private readonly bool hasValue;

        public OracleDecimal(decimal value)
        {
            this.value = value;
            hasValue = true;
        }

        public bool IsNull => !hasValue;
        public decimal Value => hasValue ? value : throw new InvalidOperationException("OracleDecimal is null");

        public override string ToString() => hasValue ? value.ToString(CultureInfo.InvariantCulture) : "null";
    }

    public struct OracleDate : INullable
    {
        private readonly DateTime value;
        private readonly bool hasValue;

        internal OracleDate(DateTime value)
        {
            this.value = value;
            hasValue = true;
        }

        public bool IsNull => !hasValue;
        public DateTime Value => hasValue ? value : throw new InvalidOperationException("OracleDate is null");

        public override string ToString() => hasValue ? value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "null";
    }

    public sealed class OracleRefCursor : IDisposable
    {
        private readonly OracleDataReader reader;

        internal OracleRefCursor(OracleDataReader reader) => this.reader = reader;
        public OracleDataReader GetDataReader() => reader;
        public void Dispose() => reader.Dispose();
    }
}
