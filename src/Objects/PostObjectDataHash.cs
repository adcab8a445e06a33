using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Britevex.Objects
{
	/// <summary>
	/// Hash of a post object's content, the same for the same data in any database: tables and
	/// columns are taken by name, rows in key order, values as invariant text.
	/// </summary>
	public class PostObjectDataHash
	{
		private readonly string hash;

		public PostObjectDataHash(PostObject post)
		{
			hash = Compute(post.Content);
		}

		/// <summary>
		/// The SHA-256 of the content as 64 hex digits.
		/// </summary>
		public override string ToString()
		{
			return hash;
		}

		private static string Compute(DataSet content)
		{
			var tables = new List<DataTable>();
			foreach (DataTable table in content.Tables)
				tables.Add(table);
			tables.Sort((a, b) => string.CompareOrdinal(a.TableName, b.TableName));

			using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
			{
				foreach (DataTable table in tables)
				{
					// Columns by name, so a different column order in another database gives the
					// same hash.
					var columns = new List<DataColumn>();
					foreach (DataColumn column in table.Columns)
						columns.Add(column);
					columns.Sort((a, b) => string.CompareOrdinal(a.ColumnName, b.ColumnName));

					var text = new StringBuilder();
					Append(text, 'T', table.TableName);
					foreach (DataColumn column in columns)
						Append(text, 'C', column.ColumnName);
					sha.AppendData(Encoding.UTF8.GetBytes(text.ToString()));

					var rows = new List<KeyValuePair<DataRow, string>>();
					foreach (DataRow row in table.Rows)
					{
						if (row.RowState == DataRowState.Deleted)
							continue;
						text.Clear();
						foreach (DataColumn column in columns)
							AppendValue(text, row[column]);
						rows.Add(new KeyValuePair<DataRow, string>(row, text.ToString()));
					}
					DataColumn[] key = table.PrimaryKey;
					rows.Sort((a, b) => CompareRows(a, b, key));
					foreach (KeyValuePair<DataRow, string> row in rows)
						sha.AppendData(Encoding.UTF8.GetBytes("R" + row.Value));
				}
				return Convert.ToHexString(sha.GetHashAndReset());
			}
		}

		private static int CompareRows(KeyValuePair<DataRow, string> a, KeyValuePair<DataRow, string> b, DataColumn[] key)
		{
			foreach (DataColumn column in key)
			{
				int result = CompareValues(a.Key[column], b.Key[column]);
				if (result != 0)
					return result;
			}
			// Rows of tables without a key keep a fixed order too.
			return string.CompareOrdinal(a.Value, b.Value);
		}

		private static int CompareValues(object a, object b)
		{
			bool aNull = a == null || a == DBNull.Value;
			bool bNull = b == null || b == DBNull.Value;
			if (aNull || bNull)
				return aNull == bNull ? 0 : (aNull ? -1 : 1);
			if (a is string && b is string)
				return string.CompareOrdinal((string)a, (string)b);
			if (a is byte[] && b is byte[])
				return ((ReadOnlySpan<byte>)(byte[])a).SequenceCompareTo((byte[])b);
			// Values of one column share its type (decimal or DateTime here).
			return ((IComparable)a).CompareTo(b);
		}

		// Every value is tagged and strings carry their length, so no two contents share a text.
		private static void AppendValue(StringBuilder text, object value)
		{
			if (value == null || value == DBNull.Value)
				text.Append("N;");
			else if (value is string)
				Append(text, 'S', (string)value);
			else if (value is decimal)
				// G29 drops trailing zeros: 1.50 and 1.5 are the same number.
				text.Append('D').Append(((decimal)value).ToString("G29", CultureInfo.InvariantCulture)).Append(';');
			else if (value is DateTime)
				text.Append('T').Append(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture)).Append(';');
			else if (value is byte[])
				text.Append('B').Append(Convert.ToHexString((byte[])value)).Append(';');
			else
				Append(text, 'O', Convert.ToString(value, CultureInfo.InvariantCulture));
		}

		private static void Append(StringBuilder text, char tag, string value)
		{
			text.Append(tag).Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
		}
	}
}
