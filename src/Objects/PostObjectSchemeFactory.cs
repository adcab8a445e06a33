/*
 * Builds and caches the table and column layout of each post object type. GetScheme looks up the
 * type's cache and on a miss calls ReadScheme, which lists the type's tables in TableOrder and
 * takes each from a second cache keyed by table name, so types sharing a table share one
 * PostObjectTable. ReadTable reads the table's primary-key positions first and then its columns,
 * merging the two by column name. Every query goes through Select on the caller's connection.
 * Dispose empties both caches and drops the database reference.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Server.Database;

namespace Britevex.Objects
{
	/// <summary>
	/// Reads the scheme of each post object type from the database, once per type: its tables from
	/// SMPostTable and their columns and primary keys from the data dictionary. The database
	/// belongs to the caller and is not closed here.
	/// </summary>
	public class PostObjectSchemeFactory : IDisposable
	{
		private IOracleDatabase database;
		private readonly Dictionary<string, PostObjectScheme> schemes = new Dictionary<string, PostObjectScheme>(StringComparer.Ordinal);
		private readonly Dictionary<string, PostObjectTable> tables = new Dictionary<string, PostObjectTable>(StringComparer.Ordinal);
		private string dbaseVersion;

		public PostObjectSchemeFactory(IOracleDatabase database)
		{
			this.database = database;
		}

		/// <summary>
		/// The DBVERSION value of SSSysInfo, "" when absent; read once.
		/// </summary>
		public string DbaseVersion
		{
			get
			{
				// Null means not yet read; an absent row is cached as "", so it is not queried
				// again.
				if (dbaseVersion == null)
				{
					DataTable result = Select("Select ParamValue from Zentemex.SSSysInfo where ParamName=:pParamName",
						"pParamName", "DBVERSION");
					dbaseVersion = result.Rows.Count == 0 || result.Rows[0][0] == DBNull.Value ? ""
						: Convert.ToString(result.Rows[0][0], CultureInfo.InvariantCulture);
				}
				return dbaseVersion;
			}
		}

		/// <summary>
		/// True when the first table of the type is SMDOCUMENTS.
		/// </summary>
		public bool IsPostDocument(string objectType)
		{
			PostObjectScheme scheme = GetScheme(objectType);
			// A type without SMPostTable rows gives an empty scheme and so false. The ordinal
			// compare works because ReadScheme upper-cases table names.
			return scheme.Tables.Count > 0 && scheme.Tables[0].Name == "SMDOCUMENTS";
		}

		/// <summary>
		/// The scheme of the type; a type with no rows in SMPostTable has no tables.
		/// </summary>
		internal PostObjectScheme GetScheme(string objectType)
		{
			PostObjectScheme scheme;
			// The key is case-sensitive, so "doc" and "DOC" are read and cached apart. If
			// ReadScheme throws, nothing is cached and the next call reads again.
			if (!schemes.TryGetValue(objectType, out scheme))
			{
				scheme = ReadScheme(objectType);
				schemes.Add(objectType, scheme);
			}
			return scheme;
		}

		public void Dispose()
		{
			schemes.Clear();
			tables.Clear();
			database = null;
		}

		private PostObjectScheme ReadScheme(string objectType)
		{
			var result = new List<PostObjectTable>();
			DataTable rows = Select("Select TableName from Zentemex.SMPostTable where ObjType=:pObjType order by TableOrder",
				"pObjType", objectType);
			foreach (DataRow row in rows.Rows)
			{
				// Trimmed and upper-cased because Oracle keeps unquoted names in upper case in
				// User_Tab_Columns and User_Constraints, which ReadTable queries by exact name.
				string tableName = Convert.ToString(row[0], CultureInfo.InvariantCulture).Trim().ToUpperInvariant();
				PostObjectTable table;
				if (!tables.TryGetValue(tableName, out table))
				{
					table = ReadTable(tableName);
					tables.Add(tableName, table);
				}
				result.Add(table);
			}
			return new PostObjectScheme(result);
		}

		private PostObjectTable ReadTable(string tableName)
		{
			var keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			DataTable keyRows = Select("Select CC.Column_Name, CC.Position from User_Constraints C, User_Cons_Columns CC"
				+ " where C.Table_Name=:pTable and C.Constraint_Type=:pConstraintType"
				+ " and CC.Constraint_Name=C.Constraint_Name and CC.Table_Name=C.Table_Name",
				"pTable", tableName, "pConstraintType", "P");
			// Constraint type "P" is the primary key. Position starts at 1, which is the numbering
			// PostObjectColumn.PrimaryKey expects.
			foreach (DataRow row in keyRows.Rows)
				keys[Convert.ToString(row[0], CultureInfo.InvariantCulture)] = ToInt(row[1]);

			var columns = new List<PostObjectColumn>();
			DataTable columnRows = Select("Select Column_Name, Data_Type, Data_Length, Data_Scale, Nullable from User_Tab_Columns"
				+ " where Table_Name=:pTable order by Column_ID",
				"pTable", tableName);
			foreach (DataRow row in columnRows.Rows)
			{
				string name = Convert.ToString(row[0], CultureInfo.InvariantCulture);
				int keyPosition;
				// A column not in the key leaves keyPosition at 0, meaning no key column.
				keys.TryGetValue(name, out keyPosition);
				// Nullable "N" means the column is NOT NULL.
				columns.Add(new PostObjectColumn(name, keyPosition,
					"N".Equals(Convert.ToString(row[4], CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase),
					ToInt(row[2]), ToInt(row[3]),
					ToParameterCode(Convert.ToString(row[1], CultureInfo.InvariantCulture), tableName, name)));
			}
			return new PostObjectTable(tableName, columns);
		}

		private static OracleDbType ToParameterCode(string dataType, string tableName, string columnName)
		{
			// Oracle spells e.g. "TIMESTAMP(6)", so anything from the bracket on is dropped.
			string type = dataType.ToUpperInvariant();
			int bracket = type.IndexOf('(');
			if (bracket >= 0)
				type = type.Substring(0, bracket);
			type = type.Trim();
			// Also catches spellings without a bracket, such as "TIMESTAMP WITH TIME ZONE". Every
			// timestamp binds as Date and is held as DateTime.
			if (type.StartsWith("TIMESTAMP", StringComparison.Ordinal))
				return OracleDbType.Date;
			switch (type)
			{
				case "VARCHAR2":
				case "NVARCHAR2":
					return OracleDbType.Varchar2;
				case "CHAR":
				case "NCHAR":
					return OracleDbType.Char;
				case "NUMBER":
				case "INTEGER":
				case "FLOAT":
					return OracleDbType.Decimal;
				case "DATE":
					return OracleDbType.Date;
				case "RAW":
					return OracleDbType.Raw;
				case "BLOB":
					return OracleDbType.Blob;
				case "CLOB":
				case "NCLOB":
					return OracleDbType.Clob;
				default:
					// An unknown type stops the whole ReadScheme, so the type's scheme is not
					// cached.
					throw new BaseException(string.Format("Неподдерживаемый тип данных «{0}» поля «{1}» таблицы «{2}»", dataType, columnName, tableName));
			}
		}

		private static int ToInt(object value)
		{
			// Data_Scale is NULL for non-number columns and becomes 0 here.
			return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Runs a select with Varchar2 parameters given as name, value, name, value...
		/// </summary>
		private DataTable Select(string sql, params string[] parameters)
		{
			var result = new DataTable();
			using (var adapter = new OracleSafeAdapter(sql, database.Connection))
			{
				// Pairs are read as name, value: ("pTable", "X", "pConstraintType", "P") binds two
				// parameters, and a trailing name with no value is ignored.
				for (int i = 0; i + 1 < parameters.Length; i += 2)
					adapter.SelectCommand.Parameters.Add(parameters[i], OracleDbType.Varchar2).Value = parameters[i + 1];
				OracleRunner.Fill(adapter, result);
			}
			return result;
		}
	}
}
