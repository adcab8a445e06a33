/*
 * Builds SQL text with string.Format, passing every argument through SqlFormatter so that it
 * becomes a literal.
 */
using System;
using System.Globalization;

namespace Britevex.Core
{
    /// <summary>
    /// Formatting of SQL text: {0:S} writes a quoted string literal, {0:N} an invariant number;
    /// null gives NULL.
    /// </summary>
    public static class SqlText
    {
        public static readonly IFormatProvider Formatter = new SqlFormatter();

        public static string Format(string format, params object[] args)
        {
            return string.Format(Formatter, format, args);
        }

        private class SqlFormatter : IFormatProvider, ICustomFormatter
        {
            public object GetFormat(Type formatType)
            {
                // string.Format asks for ICustomFormatter and then sends every placeholder to
                // Format below; returning null for other types leaves no other path.
                return formatType == typeof(ICustomFormatter) ? this : null;
            }

            public string Format(string format, object arg, IFormatProvider formatProvider)
            {
                if (arg == null || arg == DBNull.Value)
                    return "NULL";
                // Only format "N" gives a number, e.g. {0:N} with 1.50m gives 1.50; "S", no format
                // or any other format gives a quoted string, e.g. {0:S} with a'b gives 'a''b'.
                if (format == "N")
                    return Safe.ToSqlNumber(Convert.ToDecimal(arg, CultureInfo.InvariantCulture));
                return Safe.ToSqlString(Convert.ToString(arg, CultureInfo.InvariantCulture));
            }
        }
    }
}
