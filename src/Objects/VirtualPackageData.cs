using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;
using Britevex.Core;

namespace Britevex.Objects
{
	/// <summary>
	/// Writes a virtual package file.
	/// </summary>
	public interface IVirtualPackageWriter : IDisposable
	{
		void Create(string fileName, DateTime created, string packageVersion, string dbaseVersion,
			int virtualPackageId, string dbaseGuid);

		/// <summary>
		/// Writes the object with its post data and the content serialized for it, if any.
		/// </summary>
		void RegisterObject(ZentemexObject id, PostInfo info);

		void Close();
	}

	/// <summary>
	/// Reads a virtual package file.
	/// </summary>
	public interface IVirtualPackageReader : IDisposable
	{
		/// <summary>
		/// Reads the file. With overrideSourceDbId every PostInfo.SourceDBId becomes sourceDbId,
		/// otherwise the value written in the file is kept.
		/// </summary>
		void Open(string fileName, int sourceDbId, bool overrideSourceDbId);

		VirtualPackageHeader HeaderData { get; }

		/// <summary>
		/// The objects (PostObjectInfo) in the order they were registered.
		/// </summary>
		ICollection Objects { get; }
	}

	public sealed class VirtualPackageHeader
	{
		internal VirtualPackageHeader(string packageVersion, int virtualPackageId, string dbaseGuid)
		{
			PackageVersion = packageVersion;
			VirtualPackageId = virtualPackageId;
			DbaseGuid = dbaseGuid;
		}

		public string PackageVersion { get; private set; }

		public int VirtualPackageId { get; private set; }

		public string DbaseGuid { get; private set; }
	}

	/// <summary>
	/// An object read from a package.
	/// </summary>
	public sealed class PostObjectInfo
	{
		internal PostObjectInfo(ZentemexObject id, PostInfo info, IDictionary realFillData)
		{
			Id = id;
			Info = info;
			RealFillData = realFillData;
		}

		public ZentemexObject Id { get; private set; }

		public PostInfo Info { get; private set; }

		/// <summary>
		/// The tables the package carries for the object, in package order: table name to a
		/// DataTable with the carried columns and the rows. Empty for an object written without
		/// content (e.g. a removed one).
		/// </summary>
		public IDictionary RealFillData { get; private set; }
	}

	/// <summary>
	/// The package file, plain XML:
	/// <code>
	/// &lt;VirtualPackage PackageVersion DbaseVersion VirtualPackageId DbaseGuid Created&gt;
	///   &lt;Object Type Id SourceDBId ParamInt ParamStr Action Commentary ObjectVersion QueueId&gt;
	///     &lt;Table Name&gt;
	///       &lt;Column Name Type/&gt;...
	///       &lt;Row&gt;&lt;V&gt;value&lt;/V&gt; &lt;N/&gt; &lt;X&gt;hex&lt;/X&gt;...&lt;/Row&gt;...
	/// </code>
	/// Column types are string, decimal, dateTime and base64Binary. N is null, V a value as
	/// invariant text (bytes in base64), X a string holding characters XML can't carry, as 4 hex
	/// digits per UTF-16 unit. A string attribute that XML can't carry is written as name + "Hex";
	/// a null string attribute is left out.
	/// </summary>
	public class VirtualPackageData : IVirtualPackageWriter, IVirtualPackageReader
	{
		private const string DateFormat = "yyyy-MM-ddTHH:mm:ss.FFFFFFF";

		private XmlWriter writer;
		private readonly Dictionary<ZentemexObject, IList<DataTable>> pending = new Dictionary<ZentemexObject, IList<DataTable>>();
		private VirtualPackageHeader header;
		private List<PostObjectInfo> objects;

		/// <summary>
		/// The queue id as an int; 0 when it doesn't fit.
		/// </summary>
		public static int SafeQueueId(decimal queueId)
		{
			if (queueId < int.MinValue || queueId > int.MaxValue || queueId != decimal.Truncate(queueId))
				return 0;
			return (int)queueId;
		}

		#region Writer

		public void Create(string fileName, DateTime created, string packageVersion, string dbaseVersion,
			int virtualPackageId, string dbaseGuid)
		{
			var settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			settings.Indent = true;
			// \r and \t come back as written, and a file not closed stays unfinished XML.
			settings.NewLineHandling = NewLineHandling.Entitize;
			settings.WriteEndDocumentOnClose = false;
			writer = XmlWriter.Create(fileName, settings);
			writer.WriteStartDocument();
			writer.WriteStartElement("VirtualPackage");
			WriteString("PackageVersion", packageVersion);
			WriteString("DbaseVersion", dbaseVersion);
			writer.WriteAttributeString("VirtualPackageId", XmlConvert.ToString(virtualPackageId));
			WriteString("DbaseGuid", dbaseGuid);
			writer.WriteAttributeString("Created", created.ToString(DateFormat, CultureInfo.InvariantCulture));
		}

		public void RegisterObject(ZentemexObject id, PostInfo info)
		{
			writer.WriteStartElement("Object");
			WriteString("Type", id.ObjectType);
			WriteString("Id", id.ObjectId);
			writer.WriteAttributeString("SourceDBId", XmlConvert.ToString(info.SourceDBId));
			writer.WriteAttributeString("ParamInt", XmlConvert.ToString(info.ParamInt));
			WriteString("ParamStr", info.ParamStr);
			writer.WriteAttributeString("Action", XmlConvert.ToString((int)info.Action));
			WriteString("Commentary", info.Commentary);
			if (info.ObjectVersion.HasValue)
				writer.WriteAttributeString("ObjectVersion", info.ObjectVersion.Value.ToString(DateFormat, CultureInfo.InvariantCulture));
			writer.WriteAttributeString("QueueId", info.QueueId.ToString(CultureInfo.InvariantCulture));
			IList<DataTable> tables;
			if (pending.TryGetValue(id, out tables))
			{
				pending.Remove(id);
				foreach (DataTable table in tables)
					WriteTable(table);
			}
			writer.WriteEndElement();
		}

		public void Close()
		{
			if (writer == null)
				return;
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Dispose();
			writer = null;
			pending.Clear();
		}

		/// <summary>
		/// Keeps the tables to be written with the next RegisterObject of the id.
		/// </summary>
		internal void SetContent(ZentemexObject id, IList<DataTable> tables)
		{
			pending[id] = tables;
		}

		private void WriteTable(DataTable table)
		{
			writer.WriteStartElement("Table");
			WriteString("Name", table.TableName);
			foreach (DataColumn column in table.Columns)
			{
				writer.WriteStartElement("Column");
				WriteString("Name", column.ColumnName);
				writer.WriteAttributeString("Type", TypeName(column.DataType));
				writer.WriteEndElement();
			}
			foreach (DataRow row in table.Rows)
			{
				writer.WriteStartElement("Row");
				foreach (object value in row.ItemArray)
				{
					string text = value == null || value == DBNull.Value ? null : ValueText(value);
					if (text == null)
						writer.WriteElementString("N", "");
					else if (IsXmlText(text))
						writer.WriteElementString("V", text);
					else
						writer.WriteElementString("X", ToHex(text));
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		private void WriteString(string name, string value)
		{
			if (value == null)
				return;
			if (IsXmlText(value))
				writer.WriteAttributeString(name, value);
			else
				writer.WriteAttributeString(name + "Hex", ToHex(value));
		}

		#endregion

		#region Reader

		public void Open(string fileName, int sourceDbId, bool overrideSourceDbId)
		{
			objects = new List<PostObjectInfo>();
			using (XmlReader xml = XmlReader.Create(fileName))
			{
				xml.MoveToContent();
				header = new VirtualPackageHeader(ReadString(xml, "PackageVersion"),
					XmlConvert.ToInt32(xml.GetAttribute("VirtualPackageId")), ReadString(xml, "DbaseGuid"));
				ReadChildren(xml, delegate
				{
					objects.Add(ReadObject(xml, sourceDbId, overrideSourceDbId));
				});
			}
		}

		public VirtualPackageHeader HeaderData
		{
			get { return header; }
		}

		public ICollection Objects
		{
			get { return objects; }
		}

		private static PostObjectInfo ReadObject(XmlReader xml, int sourceDbId, bool overrideSourceDbId)
		{
			var id = new ZentemexObject(ReadString(xml, "Type") ?? "", ReadString(xml, "Id") ?? "");
			string version = xml.GetAttribute("ObjectVersion");
			var info = new PostInfo(
				overrideSourceDbId ? sourceDbId : XmlConvert.ToInt32(xml.GetAttribute("SourceDBId")),
				XmlConvert.ToInt32(xml.GetAttribute("ParamInt")),
				ReadString(xml, "ParamStr"),
				(PostAction)XmlConvert.ToInt32(xml.GetAttribute("Action")),
				ReadString(xml, "Commentary"),
				version == null ? (DateTime?)null : ParseDate(version),
				decimal.Parse(xml.GetAttribute("QueueId"), NumberStyles.Number, CultureInfo.InvariantCulture));
			var tables = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
			ReadChildren(xml, delegate
			{
				DataTable table = ReadTable(xml);
				tables[table.TableName] = table;
			});
			return new PostObjectInfo(id, info, tables);
		}

		private static DataTable ReadTable(XmlReader xml)
		{
			var table = new DataTable(ReadString(xml, "Name") ?? "");
			table.Locale = CultureInfo.InvariantCulture;
			ReadChildren(xml, delegate
			{
				if (xml.LocalName == "Column")
				{
					table.Columns.Add(ReadString(xml, "Name"), ClrType(xml.GetAttribute("Type")));
					xml.Skip();
				}
				else
				{
					var values = new List<object>(table.Columns.Count);
					ReadChildren(xml, delegate
					{
						switch (xml.LocalName)
						{
							case "N":
								values.Add(DBNull.Value);
								xml.Skip();
								break;
							case "V":
								values.Add(ParseValue(xml.ReadElementContentAsString(), table.Columns[values.Count].DataType));
								break;
							case "X":
								values.Add(ParseValue(FromHex(xml.ReadElementContentAsString()), table.Columns[values.Count].DataType));
								break;
						}
					});
					table.Rows.Add(values.ToArray());
				}
			});
			table.AcceptChanges();
			return table;
		}

		/// <summary>
		/// Calls readChild on each child element of the current element (readChild must move past
		/// it) and leaves the reader after the element.
		/// </summary>
		private static void ReadChildren(XmlReader xml, Action readChild)
		{
			if (xml.IsEmptyElement)
			{
				xml.Read();
				return;
			}
			int depth = xml.Depth;
			xml.Read();
			while (!(xml.NodeType == XmlNodeType.EndElement && xml.Depth == depth))
			{
				if (xml.NodeType == XmlNodeType.Element)
					readChild();
				else if (!xml.Read())
					throw new XmlException("Неожиданный конец файла");
			}
			xml.Read();
		}

		private static string ReadString(XmlReader xml, string name)
		{
			string value = xml.GetAttribute(name);
			if (value != null)
				return value;
			value = xml.GetAttribute(name + "Hex");
			return value == null ? null : FromHex(value);
		}

		#endregion

		public void Dispose()
		{
			// A writer not closed leaves the file unfinished, so it can't be read as a package.
			if (writer != null)
			{
				writer.Dispose();
				writer = null;
			}
			pending.Clear();
		}

		#region Values

		private static string TypeName(Type type)
		{
			if (type == typeof(decimal))
				return "decimal";
			if (type == typeof(DateTime))
				return "dateTime";
			if (type == typeof(byte[]))
				return "base64Binary";
			return "string";
		}

		private static Type ClrType(string typeName)
		{
			switch (typeName)
			{
				case "decimal":
					return typeof(decimal);
				case "dateTime":
					return typeof(DateTime);
				case "base64Binary":
					return typeof(byte[]);
				case "string":
					return typeof(string);
				default:
					throw new FormatException("Неизвестный тип колонки " + typeName);
			}
		}

		private static string ValueText(object value)
		{
			if (value is DateTime)
				return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
			if (value is byte[])
				return Convert.ToBase64String((byte[])value);
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		private static object ParseValue(string text, Type type)
		{
			if (type == typeof(decimal))
				return decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
			if (type == typeof(DateTime))
				return ParseDate(text);
			if (type == typeof(byte[]))
				return Convert.FromBase64String(text);
			return text;
		}

		private static DateTime ParseDate(string text)
		{
			return DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);
		}

		private static bool IsXmlText(string value)
		{
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (char.IsHighSurrogate(c) && i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], c))
					i++;
				else if (!XmlConvert.IsXmlChar(c))
					return false;
			}
			return true;
		}

		private static string ToHex(string value)
		{
			var text = new StringBuilder(value.Length * 4);
			foreach (char c in value)
				text.Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
			return text.ToString();
		}

		private static string FromHex(string hex)
		{
			var text = new StringBuilder(hex.Length / 4);
			for (int i = 0; i < hex.Length; i += 4)
				text.Append((char)int.Parse(hex.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
			return text.ToString();
		}

		#endregion
	}
}
