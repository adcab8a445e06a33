using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Britevex.Core;

namespace Britevex.Objects
{
	/// <summary>
	/// A post object: its id, post data, scheme and content (one DataTable per scheme table).
	/// </summary>
	public class PostObject : IDisposable
	{
		private readonly ZentemexObject id;
		private readonly PostObjectScheme scheme;
		private readonly DataSet content;
		private PostObjectScheme realScheme;
		private PostInfo info = new PostInfo();

		public PostObject(PostObjectSchemeFactory factory, ZentemexObject id)
		{
			this.id = id;
			scheme = factory.GetScheme(id.ObjectType);
			realScheme = scheme;
			content = CreateContent(scheme);
		}

		public ZentemexObject Id
		{
			get { return id; }
		}

		/// <summary>
		/// Starts as an empty PostInfo.
		/// </summary>
		public PostInfo Info
		{
			get { return info; }
			set { info = value; }
		}

		/// <summary>
		/// All tables and columns of the object type.
		/// </summary>
		public PostObjectScheme Scheme
		{
			get { return scheme; }
		}

		/// <summary>
		/// The tables and columns actually carried; starts as Scheme.
		/// </summary>
		public PostObjectScheme RealScheme
		{
			get { return realScheme; }
			set { realScheme = value; }
		}

		/// <summary>
		/// One table per scheme table, in scheme order, with all scheme columns and the primary key.
		/// </summary>
		public DataSet Content
		{
			get { return content; }
		}

		public void Dispose()
		{
			content.Dispose();
		}

		private static DataSet CreateContent(PostObjectScheme scheme)
		{
			// Case-sensitive like the database, so keys "a" and "A" are different rows.
			var result = new DataSet("PostObject");
			result.Locale = CultureInfo.InvariantCulture;
			result.CaseSensitive = true;
			foreach (PostObjectTable table in scheme.Tables)
			{
				DataTable dataTable = result.Tables.Add(table.Name);
				var keys = new SortedList<int, DataColumn>();
				foreach (PostObjectColumn column in table.Columns)
				{
					DataColumn dataColumn = dataTable.Columns.Add(column.Name, column.DataType.ClrType);
					if (column.PrimaryKey > 0)
						keys.Add(column.PrimaryKey, dataColumn);
				}
				var primaryKey = new DataColumn[keys.Count];
				keys.Values.CopyTo(primaryKey, 0);
				dataTable.PrimaryKey = primaryKey;
			}
			return result;
		}
	}
}
