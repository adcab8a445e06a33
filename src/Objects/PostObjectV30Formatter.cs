using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Britevex.Core;

namespace Britevex.Objects
{
	/// <summary>
	/// Moves post object content to and from a virtual package.
	/// </summary>
	public class PostObjectV30Formatter : IDisposable
	{
		public IVirtualPackageWriter VirtualPackageWriter { get; set; }

		public IVirtualPackageReader VirtualPackageReader { get; set; }

		/// <summary>
		/// Hands the tables of the object's RealScheme, with the columns it carries, and their rows
		/// to the writer; they are written with the next RegisterObject of the object's id.
		/// </summary>
		public void Serialize(PostObject post)
		{
			var writer = (VirtualPackageData)VirtualPackageWriter;
			var tables = new List<DataTable>();
			foreach (PostObjectTable table in post.RealScheme.Tables)
			{
				var names = new string[table.Columns.Count];
				for (int i = 0; i < names.Length; i++)
					names[i] = table.Columns[i].Name;
				// A copy, since the object is usually disposed before it is registered; deleted
				// rows are left out.
				DataTable copy = post.Content.Tables[table.Name].DefaultView.ToTable(table.Name, false, names);
				tables.Add(copy);
			}
			writer.SetContent(post.Id, tables);
		}

		/// <summary>
		/// Builds the object from the tables read from the package (PostObjectInfo.RealFillData).
		/// Its RealScheme holds only the tables and columns that both the package and this
		/// database's scheme have, in scheme order; values are converted to the column types.
		/// </summary>
		public PostObject Deserialize(PostObjectSchemeFactory factory, ZentemexObject id, IDictionary realFillData)
		{
			var post = new PostObject(factory, id);
			var realTables = new List<PostObjectTable>();
			foreach (PostObjectTable table in post.Scheme.Tables)
			{
				DataTable source = realFillData[table.Name] as DataTable;
				if (source == null)
					continue;
				var columns = new List<PostObjectColumn>();
				foreach (PostObjectColumn column in table.Columns)
				{
					if (source.Columns.Contains(column.Name))
						columns.Add(column);
				}
				realTables.Add(new PostObjectTable(table.Name, columns));

				DataTable target = post.Content.Tables[table.Name];
				foreach (DataRow sourceRow in source.Rows)
				{
					DataRow row = target.NewRow();
					foreach (PostObjectColumn column in columns)
						row[column.Name] = ConvertValue(sourceRow[column.Name], target.Columns[column.Name].DataType);
					target.Rows.Add(row);
				}
			}
			post.RealScheme = new PostObjectScheme(realTables);
			return post;
		}

		/// <summary>
		/// Owns neither the writer nor the reader.
		/// </summary>
		public void Dispose()
		{
			VirtualPackageWriter = null;
			VirtualPackageReader = null;
		}

		private static object ConvertValue(object value, Type type)
		{
			if (value == null || value == DBNull.Value)
				return DBNull.Value;
			if (type.IsInstanceOfType(value))
				return value;
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
	}
}
