/*
 * Builds a virtual package file from the rows queued for it in the Oracle post queue. One of the
 * Initialize overloads must run first: it stores the target location and reads the database GUID
 * into fields that later calls reuse. CreateVirtualPackage opens the writer, and WriteObjects
 * reads the queue rows in a fixed type order. For each row, WriteObject loads and serializes the
 * object, and the row is then registered with its queue parameters. After the writer closes,
 * WriteCompletionMark stamps the package row with the file's directory, name and time.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Oracle.ManagedDataAccess.Client;

using Britevex.Core;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("3FAC9CBF-9A24-4da0-ADAC-083E15371EF0")]
	public class PostDownloader : PostLoaderBase, ISmPostDownloader
	{
		/// <summary>
		/// Stamped as SourceDBId on every object serialized after it is set.
		/// </summary>
		private int targetDBId;
		/// <summary>
		/// Passed to every package header; null if the lookup failed.
		/// </summary>
		private string currentDbaseGuid;

		public PostDownloader()
		{
		}

		[ComRegisterFunction]
		private static void Register(Type t)
		{
			// Only the exact class is registered, not subclasses passed in.
			if (t != typeof(PostDownloader))
				return;
			Core.ComRegister.RegisterSingleVersion(t);
		}

		public IOracleDatabase Initialize(string databaseName, string userName, string password, int processHandle,
			int targetSMPostLocation, ISmPostSessionParams sessionParameters)
		{
			// Stored before base initialization so it is set even if later steps fail.
			targetDBId = targetSMPostLocation;
			InitializeBase(databaseName, userName, password, processHandle, sessionParameters);
			ReadCurrentDbaseGuid();
			return Database;
		}

		public void Initialize(IOracleDatabase connection, int targetSMPostLocation, ISmPostSessionParams sessionParameters)
		{
			targetDBId = targetSMPostLocation;
			InitializeBase(connection, sessionParameters);
			ReadCurrentDbaseGuid();
		}

		[CLSCompliant(false)]
		public void CreateVirtualPackage(int virtualPackageId, IPostReplyClient postReply, ShowProgress progress)
		{
			try {
				// Connection stays null until an Initialize overload has run.
				if (Connection == null)
					throw new InvalidOperationException("Не вызван PostDownloader.Initialize");

				var virtualPackDirectory = SessionParameters.GetString(PostSessionParameter.PostDirectory);

				var virtualPackRecord = new VirtualPackageRecord(Connection, virtualPackageId);
				var fullFileName = Path.Combine(virtualPackDirectory, virtualPackRecord.FileName);

				try {
					using (IVirtualPackageWriter writer = new VirtualPackageData()) {
						writer.Create(fullFileName,
							(DateTime)virtualPackRecord[VirtualPackageRecord.Field.Created],
							"4.5",
							Factory.DbaseVersion.ToString(),
							virtualPackageId,
							currentDbaseGuid);

						// Order matters: the completion mark is written only after the writer
						// closes, so a package row never points at a partial file.
						WriteObjects(virtualPackRecord, writer, postReply, progress);
						writer.Close();
						WriteCompletionMark(virtualPackageId, fullFileName);
					}
					// Progress exceptions are swallowed so a failing callback cannot undo a
					// finished package.
					if (progress != null)
						try {
							progress(null, 100);
						}
						catch {
						}
				}
				catch {
					// Deleting the file on any failure leaves no half-written package behind; the
					// original exception still propagates.
					DropVirtualPackage(fullFileName);
					throw;
				}
			}
			catch (Exception ex) {
				ServerErrorHandler.LogException(ex);
				throw;
			}
		}

		/// <summary>
		/// The caller owns the writer, and this overload never disposes it. The record's FileName
		/// is used as the full path, and the file is not deleted on failure.
		/// </summary>
		public void CreateVirtualPackage(VirtualPackageRecord virtualPackRecord, IVirtualPackageWriter writer,
			IPostReplyClient postReply, ShowProgress progress)
		{
			if (virtualPackRecord == null)
				throw new ArgumentNullException("virtualPackRecord");
			if (writer == null)
				throw new ArgumentNullException("writer");
			try {
				var virtualPackageId = Convert.ToInt32(virtualPackRecord[VirtualPackageRecord.Field.Id]);
				var created = Convert.ToDateTime(virtualPackRecord[VirtualPackageRecord.Field.Created]);
				var fullFileName = virtualPackRecord.FileName;

				writer.Create(fullFileName, created,
					"4.5",
					Factory.DbaseVersion.ToString(),
					virtualPackageId,
					currentDbaseGuid);

				WriteObjects(virtualPackRecord, writer, postReply, progress);
				writer.Close();
				WriteCompletionMark(virtualPackageId, fullFileName);
			}
			catch (Exception ex) {
				ServerErrorHandler.LogException(ex);
				throw;
			}
		}

		public void SetTargetDBId(int iTargetDBId)
		{
			targetDBId = iTargetDBId;
		}

		#region Вспомогательные функции

		/// <summary>
		/// Splits the path, e.g. C:\post\p1.pkg gives FileDir C:\post and FileName p1.pkg.
		/// </summary>
		private void WriteCompletionMark(int virtualPackageId, string fullFileName)
		{
			var cmdText = new StringBuilder(300);
			cmdText.Append("Update  Supermag.SMPostVirtPacks set Filed=Sysdate, FileDir=");
			cmdText.Append(Safe.ToSqlString(Path.GetDirectoryName(fullFileName)));
			cmdText.Append(",FileName=");
			cmdText.Append(Safe.ToSqlString(Path.GetFileName(fullFileName)));
			cmdText.Append(" where ID=");
			cmdText.Append(virtualPackageId.ToString(CultureInfo.InvariantCulture));
			OracleRunner.ExecuteNonQuery(cmdText.ToString(), Connection);
		}

		private void WriteObjects(VirtualPackageRecord virtualPackRecord, IVirtualPackageWriter writer,
			IPostReplyClient postReply, ShowProgress progress)
		{
			var checkObjectVersion = IsCheckObjectVersionEnabled();

			var queueTable = new DownloadDataset.SMPostQueueDataTable();
			// Sort ranks: RF rows rank 0, except ObjID SADOCDEFAULTS at 3, DT 1, SH 2, CD 3, CL 4,
			// all others 5. Ties are broken by enqueue time and sequence.
			var cmdText = "Select EnqTime, EnqSeq, Target, ObjType, ObjID, ParamInt, ParamStr, TransFlags, VirtPack, Commentary from Supermag.SMPostQueueInProcessing where VirtPack="
				+ virtualPackRecord[VirtualPackageRecord.Field.Id]
				+ " order by decode(ObjType,'RF',decode(ObjID,'SADOCDEFAULTS',3,0),'DT',1,'SH',2,'CD',3,'CL',4,5),EnqTime,EnqSeq";
			using (var queueAdapter = new OracleSafeAdapter(cmdText, Connection)) {
				OracleRunner.Fill(queueAdapter, queueTable);
			}

			using (var objectFormatter = new PostObjectV30Formatter()) {
				objectFormatter.VirtualPackageWriter = writer;
				var total = queueTable.Count;
				var processedCount = 0;
				var maxPercent = 0;

				foreach (DownloadDataset.SMPostQueueRow row in queueTable) {
					if (progress != null)
						try {
							// Counted only when a callback exists. Percent is capped at 99 so that
							// 100 comes only from the caller after completion. With 3 rows it
							// reports 33, 66, 99; with 200 rows the first row gives 0, which is
							// not reported.
							++processedCount;
							var percent = Math.Min(processedCount * 100 / total, 99);
							if (percent > maxPercent) {
								maxPercent = percent;
								progress(null, percent);
							}
						}
						catch {
						}

					try {
						var transFlags = (PostAction)row.TRANSFLAGS;
						DateTime? objectVersion = null;
						if (checkObjectVersion)
							objectVersion = GetObjectVersion(row.OBJTYPE, row.OBJID);

						// Remove actions are registered without reading the object. Any other
						// action whose object cannot be read is reported and skipped, not
						// registered.
						if (transFlags != PostAction.remove && !WriteObject(row, objectFormatter)) {
							if (postReply != null) {
								var id = new ZentemexObject(row.OBJTYPE, row.OBJID);
								// Throwing and catching gives the exception a stack trace before
								// it is logged and sent to the reply.
								try {
									throw new BaseException(string.Format("Объект «{0}» не найден (удалён)", id.ToString()));
								}
								catch (Exception ex) {
									ServerErrorHandler.LogException(ex);
									postReply.AddError(id, ex);
								}
							}
							continue;
						}
						writer.RegisterObject(new ZentemexObject(row.OBJTYPE, row.OBJID),
							new PostInfo(-1,
								row.PARAMINT,
								row.PARAMSTR,
								transFlags,
								row.COMMENTARY,
								objectVersion,
								row.ENQSEQ));
					}
					catch (Exception ex) {
						// With a reply client, per-object errors are collected and the loop
						// continues; without one, the first error aborts the package.
						if (postReply != null) {
							var id = new ZentemexObject(row.OBJTYPE, row.OBJID);
							try {
								throw new BaseException(string.Format("Ошибка записи объекта «{0}» в виртуальный пакет", id.ToString()), ex);
							}
							catch (Exception ex2) {
								ServerErrorHandler.LogException(ex2);
								postReply.AddError(id, ex2);
							}
						}
						else
							throw;
					}
				}
			}
		}

		private bool WriteObject(DownloadDataset.SMPostQueueRow row, PostObjectV30Formatter formatter)
		{
			using (var postObject = new PostObject(Factory, new ZentemexObject(row.OBJTYPE, row.OBJID))) {
				var adapter = PostObjectAdapterFactory.CreateAdapter(Factory, postObject);
				// Queue parameters are set before ReadObject so the adapter and serializer see
				// them.
				postObject.Info.QueueId = row.ENQSEQ;
				postObject.Info.ParamInt = row.PARAMINT;
				postObject.Info.ParamStr = row.PARAMSTR;
				postObject.Info.Action = (PostAction)row.TRANSFLAGS;
				postObject.Info.SourceDBId = targetDBId;

				if (!adapter.ReadObject(Connection))
					return false;
				formatter.Serialize(postObject);
			}
			return true;
		}

		private DateTime? GetObjectVersion(string objectType, string objectId)
		{
			using (var cmd = new OracleSafeCommand("Supermag.Post.GetObjectVersion", Connection)) {
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.Parameters.Add("aObjType", OracleDbType.Varchar2).Value = objectType;
				cmd.Parameters.Add("aObjID", OracleDbType.Varchar2).Value = objectId;
				var prm = new OracleSafeParameter("Result", OracleDbType.Date);
				prm.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(prm);
				OracleRunner.ExecuteNonQuery(cmd);
				// A null database result maps to no version.
				return prm.Value == DBNull.Value ? (DateTime?)null : (DateTime)prm.Value;
			}
		}

		private static void DropVirtualPackage(string fullFileName)
		{
			try {
				File.Delete(fullFileName);
			}
			catch (Exception ex) {
				ServerErrorHandler.LogException(ex);
			}
		}

		private void ReadCurrentDbaseGuid()
		{
			var cmdText = "Select ParamValue from Supermag.SSSysInfo where ParamName=" + Safe.ToSqlString("DBID");

			try {
				OracleRunner.ExecuteScalar(cmdText, Connection, ref currentDbaseGuid);
			}
			catch (Exception ex) {
				// A failed lookup does not fail Initialize; the package is then created with a
				// null GUID.
				currentDbaseGuid = null;
				ServerErrorHandler.LogException(ex);
			}
		}
		#endregion
	}
}
