using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Objects
{
	/// <summary>
	/// Data type of a column: the parameter type used to bind its values.
	/// </summary>
	public sealed class PostObjectDataType
	{
		internal PostObjectDataType(OracleDbType parameterCode)
		{
			ParameterCode = parameterCode;
		}

		public OracleDbType ParameterCode { get; private set; }

		/// <summary>
		/// The .NET type that holds values of this column in PostObject.Content.
		/// </summary>
		internal Type ClrType
		{
			get
			{
				switch (ParameterCode)
				{
					case OracleDbType.Decimal:
					case OracleDbType.Int32:
						return typeof(decimal);
					case OracleDbType.Date:
					case OracleDbType.TimeStamp:
						return typeof(DateTime);
					case OracleDbType.Raw:
					case OracleDbType.Blob:
						return typeof(byte[]);
					default:
						return typeof(string);
				}
			}
		}
	}

	/// <summary>
	/// Column of a post object table.
	/// </summary>
	public sealed class PostObjectColumn
	{
		internal PostObjectColumn(string name, int primaryKey, bool notNull, int length, int numberScale,
			OracleDbType parameterCode)
		{
			Name = name;
			PrimaryKey = primaryKey;
			NotNull = notNull;
			Length = length;
			NumberScale = numberScale;
			DataType = new PostObjectDataType(parameterCode);
		}

		public string Name { get; private set; }

		/// <summary>
		/// Position of the column in the primary key, starting at 1; 0 when not a key column.
		/// </summary>
		public int PrimaryKey { get; private set; }

		public bool NotNull { get; private set; }

		public int Length { get; private set; }

		public int NumberScale { get; private set; }

		public bool IsBlob
		{
			get { return DataType.ParameterCode == OracleDbType.Blob; }
		}

		public PostObjectDataType DataType { get; private set; }
	}

	/// <summary>
	/// Table of a post object with its columns in table order.
	/// </summary>
	public sealed class PostObjectTable
	{
		internal PostObjectTable(string name, IList<PostObjectColumn> columns)
		{
			Name = name;
			Columns = new ReadOnlyCollection<PostObjectColumn>(new List<PostObjectColumn>(columns));
			foreach (PostObjectColumn column in Columns)
				IsBlob |= column.IsBlob;
		}

		public string Name { get; private set; }

		public ReadOnlyCollection<PostObjectColumn> Columns { get; private set; }

		/// <summary>
		/// True when any column is a BLOB.
		/// </summary>
		public bool IsBlob { get; private set; }

		/// <summary>
		/// The column of that name (case ignored), or null.
		/// </summary>
		public PostObjectColumn this[string columnName]
		{
			get
			{
				foreach (PostObjectColumn column in Columns)
				{
					if (string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase))
						return column;
				}
				return null;
			}
		}
	}

	/// <summary>
	/// The tables of a post object type, master table first.
	/// </summary>
	public sealed class PostObjectScheme
	{
		internal PostObjectScheme(IList<PostObjectTable> tables)
		{
			Tables = new ReadOnlyCollection<PostObjectTable>(new List<PostObjectTable>(tables));
		}

		public ReadOnlyCollection<PostObjectTable> Tables { get; private set; }

		/// <summary>
		/// The table of that name (case ignored), or null.
		/// </summary>
		public PostObjectTable this[string tableName]
		{
			get
			{
				foreach (PostObjectTable table in Tables)
				{
					if (string.Equals(table.Name, tableName, StringComparison.OrdinalIgnoreCase))
						return table;
				}
				return null;
			}
		}
	}
}
