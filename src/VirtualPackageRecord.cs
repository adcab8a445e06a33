/*
 * Holds one row of the virtual package table as an object array indexed by the Field enum. The
 * enum order matches the column order of the select in Read. A record can start empty, be loaded
 * from the database by id, or be built from id, target, name and creation time. FileName derives a
 * file name from Created, Id and Target.
 */
using System;
using System.Globalization;
using Britevex.Core;
using Britevex.Server.Database;

namespace Britevex.Post
{
	public class VirtualPackageRecord
	{
		/// <summary>
		/// Read copies columns by position, so the order here must match the select list; for
		/// example, TargetName receives L.Title.
		/// </summary>
		public enum Field
		{
			Id,
			Created,
			Target,
			TargetName,
			Filed,
			FileDir,
			FileName,
			Completed
		}

		object[] values;

		internal VirtualPackageRecord()
		{
			// One slot per Field member, eight in all, each initially null.
			this.values = new object[Enum.GetValues(typeof(Field)).Length];
		}
		internal VirtualPackageRecord(OracleTransConn connection, int id)
		{
			this.Read(connection, id);
		}
		public VirtualPackageRecord(int virtualPackageId, int targetId, string virtualPackageName, DateTime created)
			: this()
		{
			this[Field.Id] = virtualPackageId;
			this[Field.Target] = targetId;
			this[Field.FileName] = virtualPackageName;
			this[Field.Created] = created;
		}

		public object this[Field field]
		{
			get { return this.values[(int)field]; }
			set { this.values[(int)field] = value; }
		}

		internal void Read(OracleTransConn connection, int id)
		{
			// The array is replaced before reading. Because of the outer join, TargetName is
			// DBNull when the package has no matching location.
			this.values = new object[Enum.GetValues(typeof(Field)).Length];
			string cmdTxt = "Select V.ID, V.Created, V.Target, L.Title, V.Filed, V.FileDir, V.FileName, V.Completed"
				+ " from Supermag.SMPostVirtPacks V, Supermag.SMPostLocations L where L.ID(+)=V.Target"
				+ " and V.ID=" + id.ToString(CultureInfo.InvariantCulture);
			using (OracleSafeReader resRead = OracleRunner.ExecuteSafeReader(cmdTxt, connection))
			{
				if (!resRead.Read())
					throw new BaseException("Нет записи о виртуальном пакете № " + id.ToString(CultureInfo.InvariantCulture));
				resRead.GetValues(this.values);
			}
		}
		public string FileName
		{
			get
			{
				DateTime created;
				try
				{
					// A null Created fails the unboxing cast, which is reported as
					// InvalidOperationException.
					created = (DateTime)this[VirtualPackageRecord.Field.Created];
				}
				catch (NullReferenceException)
				{
					throw new InvalidOperationException("Нет даты создания виртуального пакета");
				}
				System.Text.StringBuilder sb = new System.Text.StringBuilder(32);
				// With Id 15 and Target 3, the result is the 12-digit creation timestamp followed
				// by "_15_3.SVP".
				sb.Append(created.ToString("yyMMddHHmmss"));
				sb.Append("_");
				sb.Append(this[VirtualPackageRecord.Field.Id].ToString());
				sb.Append("_");
				sb.Append(this[VirtualPackageRecord.Field.Target].ToString());
				sb.Append(".SVP");
				return sb.ToString();
			}
		}
	};
}
