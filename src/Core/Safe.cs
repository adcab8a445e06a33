/*
 * Builds literals for Oracle SQL text and for DataTable.Select expressions, plus lenient
 * conversions used by other code. SQL strings double single quotes, numbers and dates are written
 * with the invariant culture, and CreateInStatement splits long value lists to stay within the IN
 * list limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Britevex.Core
{
    /// <summary>
    /// Literals for SQL text and for DataTable.Select expressions, and lenient conversions.
    /// </summary>
    public static class Safe
    {
        /// <summary>
        /// Oracle accepts at most 1000 values in one IN list.
        /// </summary>
        private const int MaxInListSize = 1000;

        public static string ToSqlString(string value)
        {
            if (value == null)
                return "NULL";
            // Doubling quotes escapes them, e.g. it's becomes 'it''s'; a null value becomes the
            // bare keyword NULL.
            return "'" + value.Replace("'", "''") + "'";
        }

        public static string ToSqlNumber(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToSqlNumber(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToSqlDate(DateTime value)
        {
            // A fixed format and an explicit to_date mask keep the literal independent of both
            // client culture and session date settings.
            return "to_date('" + value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "','YYYY-MM-DD HH24:MI:SS')";
        }

        public static string ToHexString(byte[] value)
        {
            return value == null ? string.Empty : Convert.ToHexString(value);
        }

        public static bool ToBool(string value)
        {
            // Only the exact text "1" is true; null, "0", "true" and " 1" are all false.
            return value == "1";
        }

        public static string ToDotNetSqlString(string value)
        {
            // Unlike ToSqlString, null gives the empty literal '' here, since Select expressions
            // have no NULL keyword.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        public static string ToDotNetSqlDateTime(DateTime value)
        {
            // Select expressions write dates between # signs, in month/day/year order.
            return "#" + value.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture) + "#";
        }

        public static string ToSafeString(object value)
        {
            // Null and DBNull become "", byte arrays become hex digits, and anything else becomes
            // invariant text.
            if (value == null || value == DBNull.Value)
                return string.Empty;
            byte[] bytes = value as byte[];
            if (bytes != null)
                return ToHexString(bytes);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "column in ('a','b')"; longer lists are split into several IN lists joined by "or".
        /// </summary>
        public static string CreateInStatement(string column, ICollection<string> values)
        {
            StringBuilder sql = new StringBuilder("(");
            int count = 0;
            foreach (string value in values)
            {
                // A new IN list starts at every 1000th value, e.g. 1001 values give "(c in
                // (...1000 values...) or c in ('v1001'))".
                if (count % MaxInListSize == 0)
                {
                    if (count > 0)
                        sql.Append(") or ");
                    sql.Append(column);
                    sql.Append(" in (");
                }
                else
                    sql.Append(",");
                sql.Append(ToSqlString(value));
                count++;
            }
            sql.Append("))");
            return sql.ToString();
        }

        public static bool IsEmpty(Array array)
        {
            // Null counts as empty, so callers need no separate null check.
            return array == null || array.Length == 0;
        }
    }
}
