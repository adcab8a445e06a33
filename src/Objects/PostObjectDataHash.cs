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
	/// columns are taken by name, rows in the order of their text, values as invariant text.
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

					var rows = new List<string>();
					foreach (DataRow row in table.Rows)
					{
						if (row.RowState == DataRowState.Deleted)
							continue;
						text.Clear();
						foreach (DataColumn column in columns)
							AppendValue(text, row[column]);
						rows.Add(text.ToString());
					}
					rows.Sort(string.CompareOrdinal);
					foreach (string row in rows)
						sha.AppendData(Encoding.UTF8.GetBytes("R" + row));
				}
				return Convert.ToHexString(sha.GetHashAndReset());
			}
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
