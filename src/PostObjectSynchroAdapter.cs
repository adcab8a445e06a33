/*
 * Runs database synchronization for SY post objects, choosing one of five process types (SYCP,
 * SYT, SYTF, SYR, SYRF) from the object's ParamInt signature. On the sending side
 * FillTemporaryData fills the temporary tables TTPostObj and TTPostObjHash with object IDs and
 * data hashes. On the receiving side WriteObject compares the received TTPOSTOBJHASH table with
 * local data, records a result per object in SMPostSynchroItems, enqueues replies linked through
 * SMPostQueueLink or deletes local objects, and moves the process state through a stored
 * procedure. SYT and SYR processes require a SYCP parent process and reuse its recorded results.
 * For a SYCP answer, the received IDs reach the nested read of local hashes through the
 * _synchroObjects field, so ReadOriginalHashTable and FillTemporaryData must run in that order on
 * one adapter instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post
{
	/// <summary>
	/// Routes one SY post object to a synchronization step. FillTemporaryData builds the outgoing
	/// tables and WriteObject applies a received object; both pick the step from
	/// Owner.Info.ParamInt.
	/// </summary>
	internal class PostObjectSynchroAdapter : PostObjectArrayAdapter
	{
		/// <summary>
		/// Immutable set of synchronization parameters for one SY object. GetSynchroHeader and
		/// WriteSynchroStamp take ProcessId and ObjectType from the object's key or type, and
		/// Condition, Signature and RemoteDb from ParamStr, ParamInt and SourceDBId.
		/// </summary>
		[Serializable]
		private class SynchroHeader
		{
			/// <summary>
			/// Process number; most queries compare it with ProcessID as its decimal string, while
			/// a few embed it as a number.
			/// </summary>
			public readonly int ProcessId;
			public readonly string ObjectType;
			/// <summary>
			/// Filter sent as pWhere to Supermag.SMPostLoadObjArray, where null or empty means no
			/// filter; replies also pass it on as the pStr of the SY object they post.
			/// </summary>
			public readonly string Condition;
			/// <summary>
			/// The ParamInt of the SY object; CheckSynchroSignature maps it to the only process
			/// type it may belong to.
			/// </summary>
			public readonly int Signature;
			/// <summary>
			/// Database on the other side: the SourceDBId of the received object, and the target
			/// database of the replies posted by DoPostObject.
			/// </summary>
			public readonly int RemoteDb;

			public SynchroHeader(int processId, string objectType, string condition, int signature, int remoteDb)
			{
				ProcessId = processId;
				ObjectType = objectType;
				Condition = condition;
				Signature = signature;
				RemoteDb = remoteDb;
			}

			/// <summary>
			/// Rebuilds the SY key as ObjectType, a tab, then ProcessId; for example type T and
			/// process 42 give "T\t42". Replies post their SY object under this ID, which lets the
			/// other side split it back into the same header.
			/// </summary>
			public string ObjectId
			{
				get { return String.Concat(ObjectType, '\t', ProcessId.ToString()); }
			}
		}

		/// <summary>
		/// Base of the per-type process classes. It holds the connection and the factory and offers
		/// the shared steps on TTPostObj, TTPostObjHash, SMPostSynchroItems and SMPostQueueLink;
		/// instances are built for a single call of the adapter and then dropped.
		/// </summary>
		private class SynchroProcess
		{

			#region .    Приватные поля  .

			/// <summary>
			/// IDs of the SMPostSynchroItems rows for cachedProcessType and cachedProcessId, used
			/// as a set whose values are always null; ReadSynchroItems fills it lazily.
			/// </summary>
			Dictionary<string, object> cachedObjectIds = null;

			/// <summary>
			/// Key of the cached set; ReadSynchroItems reuses cachedObjectIds only while both this
			/// and cachedProcessType match the request.
			/// </summary>
			int cachedProcessId = 0;

			string cachedProcessType = null;

			/// <summary>
			/// Connection used by every statement of the process; subclasses reach it through
			/// Connection, and the adapter passes either an open transaction or its own connection.
			/// </summary>
			private OracleTransConn connection;

			private PostObjectSchemeFactory factory;

			#endregion

			#region .  Открытые методы класса  .

			/// <summary>
			/// Both arguments are required; a null one throws ArgumentNullException, and a null
			/// factory is rejected only after connection has been stored.
			/// </summary>
			protected SynchroProcess(OracleTransConn connection, PostObjectSchemeFactory factory)
			{
				if (connection == null)
					throw new ArgumentNullException("connection");
				this.connection = connection;
				if (factory == null)
					throw new ArgumentNullException("factory");
				this.factory = factory;
			}

			#endregion

			#region .  Закрытые методы класса  .

			protected OracleTransConn Connection
			{
				get { return connection; }
			}

			protected PostObjectSchemeFactory Factory
			{
				get { return factory; }
			}

			/// <summary>
			/// Empties TTPostObjHash so that each step starts with only the rows it inserts itself.
			/// </summary>
			protected void ClearPostObjectHash()
			{
				OracleRunner.ExecuteNonQuery("Delete from Supermag.TTPostObjHash", Connection);
			}

			/// <summary>
			/// Adds one TTPostObjHash row holding the object's ID and a hash of its current data,
			/// which is read through the object's post adapter.
			/// </summary>
			protected void FillObjectHash(string objectType, string objectId)
			{
				string hash = ComputeDataHash(objectType, objectId);
				// A missing object gets no row: the other side reads it as missing here.
				if (hash == null)
					return;
				// Both values are embedded in the SQL text as string literals rather than bound as
				// parameters.
				string sqlCommand = String.Format("Insert into Supermag.TTPostObjHash(ObjID, DataHash) values({0},{1})", Safe.ToSqlString(objectId), Safe.ToSqlString(hash));
				OracleRunner.ExecuteNonQuery(sqlCommand, Connection);
			}

			/// <summary>
			/// Reads the object into a temporary PostObject and hashes its content. It returns null
			/// when the adapter reports the object absent, and callers treat null as "no hash". The
			/// PostObject is disposed before return.
			/// </summary>
			protected string ComputeDataHash(string objectType, string objectId)
			{
				ZentemexObject id = new ZentemexObject(objectType, objectId);
				using (PostObject post = new PostObject(Factory, id))
				{
					if (!ReadPostObject(post))
						return null;
					return ComputeDataHash(post);
				}
			}

			/// <summary>
			/// Does the same read as ComputeDataHash but only reports whether the adapter found the
			/// object, without hashing its content.
			/// </summary>
			protected bool IsObjectExists(string objectType, string objectId)
			{
				ZentemexObject id = new ZentemexObject(objectType, objectId);
				using (PostObject post = new PostObject(Factory, id))
				{
					return ReadPostObject(post);
				}
			}

			/// <summary>
			/// Maps a signature to its process type and throws BaseException when the signature is
			/// unknown or belongs to another type; for example 5544 maps to SYT, so ("SYTF", 5544)
			/// throws. Each type has two signatures, and FillTemporaryData uses the first to build
			/// a query and the second to build a reply.
			/// </summary>
			protected void CheckSynchroSignature(string processType, int synchroSignature)
			{
				string signatureType;
				switch (synchroSignature)
				{
					case 1188:
					case 3377:
						signatureType = "SYCP";
						break;
					case 2277:
					case 5544:
						signatureType = "SYT";
						break;
					case 2288:
					case 5566:
						signatureType = "SYTF";
						break;
					case 2299:
					case 5533:
						signatureType = "SYR";
						break;
					case 2211:
					case 5522:
						signatureType = "SYRF";
						break;
					default:
						throw new BaseException(String.Format(CultureInfo.CurrentCulture, "Неизвестная сигнатура процесса. Тип=«{0}», ParamInt={1}", processType, synchroSignature));
				}
				if (processType != signatureType)
					throw new BaseException(String.Format(CultureInfo.CurrentCulture, "Сигнатура процесса не соответствует его типу. Тип=«{0}», ParamInt={1}", processType, synchroSignature));
			}

			/// <summary>
			/// Checks the header's signature against processType before changing anything, then
			/// calls the Supermag.Post.SetSynchroProcessState procedure with the process ID, new
			/// state, remote database, type, object type and condition.
			/// </summary>
			protected void SetSynchroProcessState(SynchroHeader synchroHeader, PostSynchroState state, string processType)
			{
				CheckSynchroSignature(processType, synchroHeader.Signature);
				using (OracleSafeCommand command = Connection.CreateCommand("Supermag.Post.SetSynchroProcessState"))
				{
					command.CommandType = CommandType.StoredProcedure;
					command.Parameters.Add("aProcessID", OracleDbType.Varchar2).Value = synchroHeader.ProcessId.ToString();
					command.Parameters.Add("aState", OracleDbType.Decimal).Value = (int)state;
					command.Parameters.Add("aRemoteDB", OracleDbType.Decimal).Value = synchroHeader.RemoteDb;
					command.Parameters.Add("aProcessType", OracleDbType.Varchar2).Value = processType;
					command.Parameters.Add("aObjType", OracleDbType.Varchar2).Value = synchroHeader.ObjectType;
					// The condition goes through ServiceFunc.AvoidNullDefault with DBNull.Value as
					// the fallback.
					command.Parameters.Add("aCondition", OracleDbType.Varchar2).Value = ServiceFunc.AvoidNullDefault(synchroHeader.Condition, typeof(string), DBNull.Value);
					command.ExecuteNonQuery();
				}
			}

			/// <summary>
			/// Enqueues one object for remoteDb through the Supermag.Post.PostObject function,
			/// passing type, ID, ParamInt, ParamStr and comment. It returns the function's return
			/// value; callers treat a null value as failure to enqueue and otherwise use it as the
			/// EnqSeq of SMPostQueueLink rows.
			/// </summary>
			protected OracleDecimal DoPostObject(int remoteDb, string objectType, string objectId, int paramInt, string paramStr, string comment)
			{
				using (OracleSafeCommand command = Connection.CreateCommand("Supermag.Post.PostObject"))
				{
					command.CommandType = CommandType.StoredProcedure;
					command.Parameters.Add("pTargetDb", OracleDbType.Decimal).Value = remoteDb;
					command.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = objectType;
					command.Parameters.Add("pObjID", OracleDbType.Varchar2).Value = objectId;
					command.Parameters.Add("pInt", OracleDbType.Decimal).Value = paramInt;
					command.Parameters.Add("pStr", OracleDbType.Varchar2).Value = paramStr;
					command.Parameters.Add("pTransMode", OracleDbType.Decimal).Value = 0;
					command.Parameters.Add("pComment", OracleDbType.Varchar2).Value = comment;
					OracleSafeParameter resultParam = new OracleSafeParameter("Result", OracleDbType.Decimal);
					resultParam.Direction = ParameterDirection.ReturnValue;
					command.Parameters.Add(resultParam);
					command.ExecuteNonQuery();
					// A CLR decimal is wrapped in OracleDecimal and any other value is cast to
					// OracleDecimal, so callers always get a value on which they can test IsNull.
					if (resultParam.Value is decimal)
						return new OracleDecimal((decimal)resultParam.Value);
					else
						return (OracleDecimal)resultParam.Value;
				}
			}

			/// <summary>
			/// Upserts the result for one object of a process. It first updates the matching
			/// SMPostSynchroItems row and inserts a new row only when no row was updated.
			/// </summary>
			protected void WriteSynchroResult(ZentemexObject id, string processType, int processId, PostSynchroCompare result)
			{
				string updateCommandText = "Update Supermag.SMPostSynchroItems set Result=:pResult where ProcessID=:pSynchroID and ProcessType=:pProcessType and ObjID=:pObjID";
				using (OracleSafeCommand updateCommand = Connection.CreateCommand(updateCommandText))
				{
					updateCommand.Parameters.Add("pSynchroID", OracleDbType.Varchar2).Value = processId.ToString();
					updateCommand.Parameters.Add("pProcessType", OracleDbType.Varchar2).Value = processType;
					updateCommand.Parameters.Add("pObjID", OracleDbType.Varchar2).Value = id.ObjectId;
					updateCommand.Parameters.Add("pResult", OracleDbType.Decimal).Value = (int)result;
					// cnt is the number of updated rows; zero means the item is new, and control
					// falls through to the insert.
					int cnt = updateCommand.ExecuteNonQuery();
					if (cnt > 0)
						return;
				}
				string insertCommandText = "Insert into Supermag.SMPostSynchroItems(ProcessID, ProcessType, ObjID, Result) values(:pSynchroID, :pProcessType, :pObjID, :pResult)";
				using (OracleSafeCommand insertCommand = Connection.CreateCommand(insertCommandText))
				{
					insertCommand.Parameters.Add("pSynchroID", OracleDbType.Varchar2).Value = processId.ToString();
					insertCommand.Parameters.Add("pProcessType", OracleDbType.Varchar2).Value = processType;
					insertCommand.Parameters.Add("pObjID", OracleDbType.Varchar2).Value = id.ObjectId;
					insertCommand.Parameters.Add("pResult", OracleDbType.Decimal).Value = (int)result;
					insertCommand.ExecuteNonQuery();
				}
			}

			/// <summary>
			/// Calls Supermag.SMPostLoadObjArray for the header's type and condition, passing
			/// DBNull when the condition is empty; callers then read the resulting IDs from
			/// TTPostObj. Any IDs in synchroObjects are added to TTPostObj afterwards.
			/// </summary>
			protected void FillPostObjByCondition(SynchroHeader synchroHeader, string[] synchroObjects = null)
			{
				using (OracleSafeCommand command = Connection.CreateCommand("Supermag.SMPostLoadObjArray"))
				{
					command.CommandType = CommandType.StoredProcedure;
					command.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = synchroHeader.ObjectType;
					if (String.IsNullOrEmpty(synchroHeader.Condition))
						command.Parameters.Add("pWhere", OracleDbType.Varchar2).Value = System.DBNull.Value;
					else
						command.Parameters.Add("pWhere", OracleDbType.Varchar2).Value = synchroHeader.Condition;
					command.ExecuteNonQuery();
				}
				// Extra IDs are inserted by anonymous PL/SQL blocks. Each statement inserts only
				// when the ID is not yet in TTPostObj, so duplicates in synchroObjects, or IDs
				// already loaded by the condition, give a single row.
				if (!Safe.IsEmpty(synchroObjects))
				{
					StringBuilder sqlCommandBuilder = new StringBuilder("begin\n");
					int sqlCommandPartCounter = 0;
					for (int i = 0; i < synchroObjects.Length; i++)
					{
						// Once the counter passes 1000, the current block is closed and run and a
						// new one is started, which limits each block to roughly a thousand
						// statements.
						if (sqlCommandPartCounter++ > 1000)
						{
							sqlCommandBuilder.Append("end;");
							OracleRunner.ExecuteNonQuery(sqlCommandBuilder.ToString(), Connection);
							sqlCommandBuilder.Clear();
							sqlCommandBuilder.Append("begin\n");
							sqlCommandPartCounter = 0;
						}
						// The ID fills the {0:S} placeholder twice: once as the inserted value and
						// once in the existence test.
						sqlCommandBuilder.AppendFormat(SqlText.Formatter, "Insert into Supermag.TTPostObj(ObjID) select {0:S} from dual where not exists( select * from Supermag.TTPostObj T where T.ObjID={0:S});\n", synchroObjects[i]);
					}
					// Closes and runs the last block; it always holds at least one statement,
					// because this branch is entered only with a non-empty array.
					sqlCommandBuilder.Append("end;");
					OracleRunner.ExecuteNonQuery(sqlCommandBuilder.ToString(), Connection);
				}
			}

			/// <summary>
			/// Returns the ObjID column of one of the two temporary tables. The name is
			/// concatenated into the SQL, so only TTPostObj and TTPostObjHash are accepted and any
			/// other name throws ArgumentOutOfRangeException.
			/// </summary>
			protected IList<string> ReadTTPostObj(string tableName)
			{
				switch (tableName)
				{
					case "TTPostObj": break;
					case "TTPostObjHash": break;
					default:
						throw new ArgumentOutOfRangeException("tableName", "Допустимо только TTPostObj и TTPostObjHash");
				}
				List<string> result = new List<string>(100);
				string selectText = "select ObjID from Supermag." + tableName;
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(selectText, connection))
				{
					while (reader.Read())
					{
						result.Add(reader.GetString(0));
					}
				}
				return result;
			}

			/// <summary>
			/// Copies into TTPostObjHash, without hashes, the object IDs that SMPostQueueLink links
			/// to queue entry queueId; callers clear the table first.
			/// </summary>
			protected void FillPostObjectHashByQueue(decimal queueId)
			{
				string sqlCommand = "Insert into Supermag.TTPostObjHash(ObjID) select ObjID from Supermag.SMPostQueueLink where EnqSeq=" + Safe.ToSqlNumber(queueId);
				OracleRunner.ExecuteNonQuery(sqlCommand, Connection);
			}

			/// <summary>
			/// Rebuilds TTPostObjHash from TTPostObj. It clears the table, then adds an ID and hash
			/// row for each listed object that can still be read; objects that cannot be read get
			/// no row, as in FillObjectHash.
			/// </summary>
			protected void FillPostObjHash(string objectType)
			{
				OracleRunner.ExecuteNonQuery("Delete from Supermag.TTPostObjHash", Connection);
				IList<string> objectIds = ReadTTPostObj("TTPostObj");
				for (int i = 0; i < objectIds.Count; i++)
				{
					FillObjectHash(objectType, objectIds[i]);
				}
			}

			/// <summary>
			/// Loads the process joined with its synchronization row and requires that it exists,
			/// matches the header's remote database and object type, and is Ready, Sent or
			/// Completed. Terminated and every other state throw BaseException. Returns the parent
			/// process ID for SYT and SYR, and 0 for the other types.
			/// </summary>
			protected int CheckProcess(SynchroHeader synchroHeader, string processType)
			{
				string selectText = "Select P.ParentProcessID, P.ParentProcessType, S.RemoteDB, S.ObjType, S.State from Supermag.SMProcess P, Supermag.SMPostSynchroProcess S where S.ProcessID=P.ProcessID and S.ProcessType=P.ProcessType and P.ProcessID=" + Safe.ToSqlString(synchroHeader.ProcessId.ToString()) + " and P.ProcessType=" + Safe.ToSqlString(processType);
				using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(selectText, Connection))
				{
					if (!reader.Read())
						throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Процесс синхронизации «{0} {1}», на который ссылается принимаемый объект не найден", processType, synchroHeader.ProcessId));
					int remoteDb = reader.GetInt("REMOTEDB");
					string objType = reader.GetString("OBJTYPE");
					int state = reader.GetInt("STATE");
					string parentProcessId = reader.GetString("PARENTPROCESSID");
					string parentProcessType = reader.GetString("PARENTPROCESSTYPE");
					if (remoteDb != synchroHeader.RemoteDb)
						throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Несоответствие БД процесса синхронизации «{0}», с которым связан принимаемый объект", synchroHeader.ProcessId));
					if (objType != synchroHeader.ObjectType)
						throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Несоответствие типа объекта процесса синхронизации «{0}», с которым связан принимаемый объект", synchroHeader.ProcessId));
					switch ((PostSynchroState)state)
					{
						case PostSynchroState.Terminated:
							throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Процесс синхронизации «{0}», на который ссылается принимаемый объект прерван пользователем", synchroHeader.ProcessId));
						case PostSynchroState.Ready:
						case PostSynchroState.Sent:
						case PostSynchroState.Completed:
							// SYT and SYR need a numeric parent ID of type SYCP; for example
							// ParentProcessID "17" with type "SYCP" returns 17, while a parent of
							// type "SYT" or a non-numeric ID throws. The other types must have no
							// parent at all.
							switch (processType)
							{
								case "SYT":
								case "SYR":
									if (String.IsNullOrEmpty(parentProcessId))
										throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Некорректный процесс синхронизации «{0}» [no parent], с которым связан принимаемый объект", synchroHeader.ProcessId));
									if (!String.Equals(parentProcessType, "SYCP"))
										throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Некорректный процесс синхронизации «{0}» [parent type not SYCP], с которым связан принимаемый объект", synchroHeader.ProcessId));
									int parentId;
									if (!Int32.TryParse(parentProcessId, out parentId))
										throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Некорректный процесс синхронизации «{0}» [parent id], с которым связан принимаемый объект", synchroHeader.ProcessId));
									return parentId;
								default:
									if (!String.IsNullOrEmpty(parentProcessId))
										throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Некорректный процесс синхронизации «{0}» [unexpected parent], с которым связан принимаемый объект", synchroHeader.ProcessId));
									return 0;
							}
						default:
							throw new BaseException(String.Format(CultureInfo.InvariantCulture, "Несоответствие статуса процесса синхронизации «{0}», с которым связан принимаемый объект", synchroHeader.ProcessId));
					}
				}
			}

			/// <summary>
			/// True only if every OBJID of newHashTable already has an item row for the process.
			/// Having fewer items than rows is an early false, and extra items do not matter: items
			/// {a, b, c} with rows {a, b} give true.
			/// </summary>
			protected bool CheckCompleting(string processType, int synchroId, DataTable newHashTable)
			{
				IDictionary<string, object> synchroObjects = ReadSynchroItems(processType, synchroId);
				if (synchroObjects.Count < newHashTable.Rows.Count)
					return false;
				for (int rowNumber = 0; rowNumber < newHashTable.Rows.Count; rowNumber++)
				{
					string objectId = newHashTable.Rows[rowNumber]["OBJID"].ToString();
					if (!synchroObjects.ContainsKey(objectId))
						return false;
				}
				return true;
			}

			/// <summary>
			/// For items of the given process that are still NotDefined, copies the result that the
			/// same object has in the SYCP parent process. Miss becomes 6, Exist becomes 7,
			/// Different becomes 5, and any other parent value is copied as is; items with no
			/// parent row keep NotDefined.
			/// </summary>
			protected void SetFailedResult(string processType, int synchroId, int parentId)
			{
				// Placeholders {6} and {9} select the parent rows, {8} and {10} the rows being
				// updated, and {7} the NotDefined filter. The exists clause repeats the parent
				// predicate of the value subquery, so only items that have a parent row are
				// updated.
				string updateCommandText = String.Format("Update Supermag.SMPostSynchroItems I set Result=(select decode(PI.Result, {0}, {1}, {2}, {3}, {4}, {5}, PI.Result) from Supermag.SMPostSynchroItems PI where PI.ProcessID={6} and PI.ProcessType={9} and PI.ObjID=I.ObjID) where I.Result={7} and exists (select * from Supermag.SMPostSynchroItems PI where PI.ProcessID={6} and PI.ProcessType={9} and PI.ObjID=I.ObjID) and I.ProcessID={8} and I.ProcessType={10}", 
					Safe.ToSqlNumber((int)PostSynchroCompare.Miss),
					Safe.ToSqlNumber(6),
					Safe.ToSqlNumber((int)PostSynchroCompare.Exist), 
					Safe.ToSqlNumber(7), 
					Safe.ToSqlNumber((int)PostSynchroCompare.Different), 
					Safe.ToSqlNumber(5), 
					Safe.ToSqlString(parentId.ToString()), 
					Safe.ToSqlNumber((int)PostSynchroCompare.NotDefined), 
					Safe.ToSqlString(synchroId.ToString()),
					Safe.ToSqlString("SYCP"),
					Safe.ToSqlString(processType));
				OracleRunner.ExecuteNonQuery(updateCommandText, Connection);
			}

			/// <summary>
			/// Returns the set of ObjIDs recorded for one process. It reads the table once and then
			/// serves the cached set while the same type and ID are requested; rows written
			/// afterwards on the same instance are not added to the set.
			/// </summary>
			protected IDictionary<string, object> ReadSynchroItems(string processType, int processId)
			{
				if (cachedObjectIds != null && cachedProcessId == processId && cachedProcessType == processType)
					return cachedObjectIds;
				cachedObjectIds = new Dictionary<string, object>(100);
				string selectCommandText = String.Format(CultureInfo.InvariantCulture, "Select ObjID from Supermag.SMPostSynchroItems where ProcessId={0} and ProcessType={1}", Safe.ToSqlString(processId.ToString()), Safe.ToSqlString(processType));
				using (OracleSafeReader synchroReader = OracleRunner.ExecuteSafeReader(selectCommandText, Connection))
				{
					while (synchroReader.Read())
					{
						// Dictionary.Add throws ArgumentException on a repeated key, so each ObjID
						// must appear once per process.
						cachedObjectIds.Add(synchroReader.GetString(0), null);
					}
				}
				// The cache key is stored only after the whole set has been read.
				cachedProcessId = processId;
				cachedProcessType = processType;
				return cachedObjectIds;
			}

			/// <summary>
			/// Hashes the content of an already read PostObject and returns the string form of a
			/// PostObjectDataHash built from it.
			/// </summary>
			private string ComputeDataHash(PostObject postObject)
			{
				return new PostObjectDataHash(postObject).ToString();
			}

			/// <summary>
			/// Reads the object through the adapter the factory chooses for it, after setting its
			/// action to Normal. The result tells whether the object was found, which
			/// ComputeDataHash and IsObjectExists rely on.
			/// </summary>
			private bool ReadPostObject(PostObject postObject)
			{
				PostObjectAdapter objectAdapter = PostObjectAdapterFactory.CreateAdapter(Factory, postObject);
				postObject.Info.Action = PostAction.Normal;
				return objectAdapter.ReadObject(Connection);
			}

			#endregion

		}

		/// <summary>
		/// SYCP process steps. The query lists the objects that match the condition, the reply
		/// carries their hashes together with those of the queried IDs, and the side that receives
		/// the reply records Miss, Equals, Different or Exist for each object.
		/// </summary>
		private class SynchroProcessSYCP : SynchroProcess
		{

			#region .  Открытые методы класса  .

			public SynchroProcessSYCP(OracleTransConn connection, PostObjectSchemeFactory factory)
				: base(connection, factory)
			{
			}

			/// <summary>
			/// Builds the outgoing SYCP query: TTPostObjHash receives the IDs of all objects
			/// matching the condition without hashes, and the process is set to Ready under
			/// signature 1188.
			/// </summary>
			public void CreateQuery(SynchroHeader synchroHeader)
			{
				ClearPostObjectHash();
				CreateSynchroItems(synchroHeader);
				SetSynchroProcessState(synchroHeader, PostSynchroState.Ready, "SYCP");
			}

			/// <summary>
			/// On receipt of a SYCP query, enqueues a reply SY object with signature 3377 to the
			/// sender and links every received ObjID to the reply's queue entry. FillTemporaryData
			/// for 3377 later reads these links to know which objects to hash. Throws when the
			/// reply cannot be enqueued, before any link is written.
			/// </summary>
			public void WriteQuery(SynchroHeader synchroHeader, DataTable hashTable)
			{
				OracleDecimal result = DoPostObject(synchroHeader.RemoteDb, "SY", synchroHeader.ObjectId, 3377, synchroHeader.Condition, "Ответ на запрос сравнения БД");
				if (result.IsNull)
					throw new BaseException("Ошибка постановки в очередь ответа на запрос синхронизации БД");
				// With no received rows nothing is linked; otherwise the inserts run in PL/SQL
				// blocks of about a thousand statements.
				if (hashTable.Rows.Count > 0)
				{
					int rowCounter = hashTable.Rows.Count;
					StringBuilder sqlCommandBuilder = new StringBuilder("begin\n");
					int sqlCommandPartCounter = 0;
					int recordCounter = 0;
					while (recordCounter < rowCounter)
					{
						sqlCommandBuilder.AppendFormat(SqlText.Formatter, "Insert into Supermag.SMPostQueueLink(EnqSeq,ObjType,ObjID) values({0:N},{1:S},{2:S});\n",
							result.Value, synchroHeader.ObjectType, hashTable.Rows[recordCounter].Field<string>("ObjID"));
						// A block runs when the counter passes 1000 or at the last row, so the
						// last partial block is run inside the loop and nothing remains after it;
						// for example 3 rows run one block of 3 inserts when recordCounter is 2.
						if (sqlCommandPartCounter > 1000 || recordCounter == rowCounter - 1)
						{
							sqlCommandBuilder.Append("end;");
							OracleRunner.ExecuteNonQuery(sqlCommandBuilder.ToString(), Connection);
							sqlCommandBuilder.Clear();
							sqlCommandBuilder.Append("begin\n");
							sqlCommandPartCounter = 0;
						}
						recordCounter++;
						sqlCommandPartCounter++;
					}

				}
			}

			/// <summary>
			/// Builds the SYCP reply. TTPostObj receives the objects matching the condition plus
			/// the queried IDs, and TTPostObjHash receives an ID and hash row for each of them that
			/// exists on this side.
			/// </summary>
			public void CreateAnswer(SynchroHeader synchroHeader, string[] synchroObjects)
			{
				FillPostObjByCondition(synchroHeader, synchroObjects);
				FillPostObjHash(synchroHeader.ObjectType);
			}

			/// <summary>
			/// Replaces the SYCP results of the process, deleting its old items first so that every
			/// WriteSynchroResult below inserts. Received rows absent locally become Miss and
			/// matched rows become Equals or Different by DataHash; local rows that were not
			/// received become Exist. The process then moves to InProgress.
			/// </summary>
			public void WriteAnswer(DataTable newHashTable, DataTable originalHashTable, SynchroHeader synchroHeader)
			{
				string clearCommandText = "Delete from Supermag.SMPostSynchroItems where ProcessID=:pSynchroID and ProcessType=:pProcessType";
				using (OracleSafeCommand clearCommand = Connection.CreateCommand(clearCommandText))
				{
					clearCommand.Parameters.Add("pSynchroID", OracleDbType.Varchar2).Value = synchroHeader.ProcessId.ToString();
					clearCommand.Parameters.Add("pProcessType", OracleDbType.Varchar2).Value = "SYCP";
					clearCommand.ExecuteNonQuery();
				}
				// finder looks up the local row that matches each received row; the second pass
				// below searches in the other direction, because each direction finds objects that
				// the other table lacks.
				PostObjectAdapter.FindRow finder = new PostObjectAdapter.FindRow(originalHashTable);
				foreach (DataRow newRow in newHashTable.Rows)
				{
					ZentemexObject id = new ZentemexObject(synchroHeader.ObjectType, newRow["ObjID"].ToString());
					DataRow objectRow = finder.Find(newRow);
					if (objectRow == null)
						WriteSynchroResult(id, "SYCP", synchroHeader.ProcessId, PostSynchroCompare.Miss);
					else if (PostObjectAdapter.CompareFields(newRow["DataHash"], objectRow["DataHash"]))
						WriteSynchroResult(id, "SYCP", synchroHeader.ProcessId, PostSynchroCompare.Equals);
					else
						WriteSynchroResult(id, "SYCP", synchroHeader.ProcessId, PostSynchroCompare.Different);
				}
				// Only local rows with no received counterpart produce a result here, so no object
				// is written twice.
				PostObjectAdapter.FindRow rowFinder = new PostObjectAdapter.FindRow(newHashTable);
				foreach (DataRow objectRow in originalHashTable.Rows)
				{
					ZentemexObject id = new ZentemexObject(synchroHeader.ObjectType, objectRow["ObjID"].ToString());
					DataRow newRow = rowFinder.Find(objectRow);
					if (newRow == null)
						WriteSynchroResult(id, "SYCP", synchroHeader.ProcessId, PostSynchroCompare.Exist);
				}
				// Also checks that the header's signature belongs to SYCP before the state
				// changes.
				SetSynchroProcessState(synchroHeader, PostSynchroState.InProgress, "SYCP");
			}

			#endregion

			#region .  Закрытые методы класса  .

			/// <summary>
			/// One PL/SQL block loads TTPostObj by type and condition, then replaces the contents
			/// of TTPostObjHash with those IDs, leaving DataHash unset.
			/// </summary>
			private void CreateSynchroItems(SynchroHeader synchroHeader)
			{
				string sqlCommandText = SqlText.Format("begin\n Supermag.SMPostLoadObjArray({0:S},{1:S});\n Delete from Supermag.TTPostObjHash;\n Insert into Supermag.TTPostObjHash(ObjID) select ObjID from Supermag.TTPostObj;\n end;",
					synchroHeader.ObjectType,
					synchroHeader.Condition);
				OracleRunner.ExecuteNonQuery(sqlCommandText, Connection);
			}

			#endregion

		}

		/// <summary>
		/// SYT process, a child of a SYCP process. The query lists the items whose parent result is
		/// not Exist, and the receiver posts those objects back tagged with the process. Stamps
		/// then record a result for each object, and the reply either deletes the objects the
		/// parent found only on this side or marks the process Breaked.
		/// </summary>
		private class SynchroProcessSYT : SynchroProcess
		{

			#region .  Открытые методы класса  .

			public SynchroProcessSYT(OracleTransConn connection, PostObjectSchemeFactory factory)
				: base(connection, factory)
			{
			}

			/// <summary>
			/// Fills TTPostObjHash with the IDs of this SYT process's items whose item in the
			/// parent process has a result other than Exist, then sets the process to Ready.
			/// </summary>
			public void CreateQuery(SynchroHeader synchroHeader)
			{
				ClearPostObjectHash();
				string sqlCommand = String.Format(CultureInfo.InvariantCulture, "Insert into Supermag.TTPostObjHash(ObjID) select I.ObjID from Supermag.SMPostSynchroItems I where I.ProcessID={0} and I.ProcessType={1} and exists (select * from Supermag.SMProcess P, Supermag.SMPostSynchroItems PI where PI.ProcessID=P.ParentProcessID and PI.ProcessType=P.ParentProcessType and P.ProcessID=I.ProcessID and P.ProcessType=I.ProcessType and PI.ObjID=I.ObjID and PI.Result<>{2})", 
					Safe.ToSqlNumber(synchroHeader.ProcessId),
					Safe.ToSqlString("SYT"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Exist));
				OracleRunner.ExecuteNonQuery(sqlCommand, Connection);
				SetSynchroProcessState(synchroHeader, PostSynchroState.Ready, "SYT");
			}

			/// <summary>
			/// On receipt of a SYT query, posts each listed object to the sender with signature
			/// 5544 and ParamStr set to "SYT", a tab and the process ID (for example "SYT\t42"),
			/// which WriteSynchroStamp parses on arrival. It then posts the SY reply with the same
			/// signature.
			/// </summary>
			public void WriteQuery(DataTable newHashTable, SynchroHeader synchroHeader)
			{
				string queryData = "SYT" + '\t' + synchroHeader.ProcessId.ToString();
				for (int rowNumber = 0; rowNumber < newHashTable.Rows.Count; rowNumber++)
				{
					string objectId = newHashTable.Rows[rowNumber]["OBJID"].ToString();
					DoPostObject(synchroHeader.RemoteDb, synchroHeader.ObjectType, objectId, 5544, queryData, "Ответ на запрос синхронизации БД");
				}
				DoPostObject(synchroHeader.RemoteDb, "SY", synchroHeader.ObjectId, 5544, synchroHeader.Condition, "Ответ на запрос синхронизации БД");
			}

			/// <summary>
			/// The SYT reply carries no object list; TTPostObjHash is only emptied.
			/// </summary>
			public void CreateAnswer()
			{
				ClearPostObjectHash();
			}

			/// <summary>
			/// Records the result of applying one object that arrived tagged for this SYT process.
			/// It checks the signature and the process, upserts the object's item and sets the
			/// process to Completed.
			/// </summary>
			public void WriteStamp(SynchroHeader synchroHeader, ZentemexObject id, PostSynchroCompare result)
			{
				CheckSynchroSignature("SYT", synchroHeader.Signature);
				CheckProcess(synchroHeader, "SYT");
				WriteSynchroResult(id, "SYT", synchroHeader.ProcessId, result);
				SetSynchroProcessState(synchroHeader, PostSynchroState.Completed, "SYT");
			}

			/// <summary>
			/// Handles the SYT reply in its own transaction. If an item is still open, it copies
			/// parent results onto the open items and marks the process Breaked; otherwise it
			/// deletes the objects the parent marked Exist and sets InProgress. On any exception it
			/// tries to record Breaked in a new transaction and then rethrows.
			/// </summary>
			public void WriteAnswer(SynchroHeader synchroHeader)
			{
				// -1 means CheckProcess has not returned yet, so the catch block runs
				// SetFailedResult only when a parent ID is known.
				int parentId = -1;
				try
				{
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
					{
						parentId = CheckProcess(synchroHeader, "SYT");
						if (!CheckSYTCompleting(synchroHeader.ProcessId, parentId))
						{
							SetFailedResult("SYT", synchroHeader.ProcessId, parentId);
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYT");
							transaction.Commit();
							return;
						}
						DeleteObjectsSYT(synchroHeader, parentId);
						SetSynchroProcessState(synchroHeader, PostSynchroState.InProgress, "SYT");
						transaction.Commit();
					}
				}
				catch
				{
					try
					{
						using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
						{
							try
							{
								if (parentId != -1)
									SetFailedResult("SYT", synchroHeader.ProcessId, parentId);
							}
							finally
							{
								// Breaked is written and committed even when SetFailedResult
								// throws.
								SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYT");
								transaction.Commit();
							}
						}
					}
					catch { }
					// The original exception is rethrown; any error raised while recording the
					// failure is discarded by the empty catch just above.
					throw;
				}
			}

			/// <summary>
			/// True when no item of the SYT process is still NotDefined, apart from items whose
			/// SYCP parent item is Exist, which are left to DeleteObjectsSYT. Example: item a
			/// already stamped and item b NotDefined with parent Exist give a count of 0 and true;
			/// an item c NotDefined with parent Different gives 1 and false.
			/// </summary>
			private bool CheckSYTCompleting(int synchroId, int parentId)
			{
				string checkCommandText = String.Format(CultureInfo.InvariantCulture, "Select count(*) from Supermag.SMPostSynchroItems C where C.ProcessID={0} and C.ProcessType={1} and C.Result={2} and not exists (select * from Supermag.SMPostSynchroItems P where P.ProcessID={3} and P.ProcessType={4} and C.ObjID=P.ObjID and P.Result={5})",
					Safe.ToSqlString(synchroId.ToString()),
					Safe.ToSqlString("SYT"),
					Safe.ToSqlNumber((int)PostSynchroCompare.NotDefined),
					Safe.ToSqlString(parentId.ToString()),
					Safe.ToSqlString("SYCP"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Exist));
				decimal? result = OracleRunner.ExecuteScalar<decimal?>(checkCommandText, Connection);
				// A null scalar counts as not complete.
				return result.HasValue && result.Value == 0;
			}

			/// <summary>
			/// Deletes locally each object that is still NotDefined in this SYT process and Exist
			/// in the parent SYCP process, and records Exist as its SYT result. A failure is logged
			/// and the loop goes on; afterwards the first failure is rethrown inside a
			/// BaseException, which sends WriteAnswer to its failure handling before it commits.
			/// </summary>
			private void DeleteObjectsSYT(SynchroHeader synchroHeader, int parentId)
			{
				string sqlCommandText = String.Format(CultureInfo.InvariantCulture, "Select C.ObjID from Supermag.SMPostSynchroItems C, Supermag.SMPostSynchroItems P where P.ProcessID={0} and P.ProcessType={1} and P.Result={2} and C.ProcessID={3} and C.ProcessType={4} and C.Result={5} and C.ObjID = P.ObjID",
					Safe.ToSqlString(parentId.ToString()),
					Safe.ToSqlString("SYCP"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Exist),
					Safe.ToSqlString(synchroHeader.ProcessId.ToString()),
					Safe.ToSqlString("SYT"),
					Safe.ToSqlNumber((int)PostSynchroCompare.NotDefined));
				// All IDs are collected and the reader is disposed before any object is written.
				List<string> deletingObjectIds = new List<string>();
				using (OracleSafeReader deletingObjectsReader = OracleRunner.ExecuteSafeReader(sqlCommandText, Connection))
				{
					while (deletingObjectsReader.Read())
						deletingObjectIds.Add(deletingObjectsReader.GetString("OBJID"));
				}
				Exception firstException = null;
				for (int i = 0; i < deletingObjectIds.Count; i++)
				{
					try
					{
						ZentemexObject delId = new ZentemexObject(synchroHeader.ObjectType, deletingObjectIds[i]);
						using (PostObject delPost = new PostObject(Factory, delId))
						{
							delPost.Info.Action = PostAction.Delete;
							delPost.Info.SourceDBId = synchroHeader.RemoteDb;
							PostObjectAdapter delAdapter = PostObjectAdapterFactory.CreateAdapter(Factory, delPost);
							// The object stays locked during the adapter's delete and the result
							// write, and the lock is released when this using block ends.
							using (new LockObject(Connection, delId))
							{
								delAdapter.WriteObject(Connection, null);
								WriteSynchroResult(delId, "SYT", synchroHeader.ProcessId, PostSynchroCompare.Exist);
							}
						}
					}
					catch (Exception error)
					{
						if (firstException == null)
							firstException = error;
						ServerErrorHandler.LogException(error);
					}
				}
				if (firstException != null)
					throw new BaseException("Ошибка удаления объектов, отсутствующих в удалённой БД", firstException);
			}

			#endregion
			
		}

		/// <summary>
		/// SYRF process steps. The query carries hashes of the objects already recorded for the
		/// process. The receiver replies with the objects whose hashes match and deletes, and also
		/// lists, its own matching objects that were not received; the reply then updates the item
		/// results.
		/// </summary>
		private class SynchroProcessSYRF : SynchroProcess
		{

			#region .  Открытые методы класса  .

			public SynchroProcessSYRF(OracleTransConn connection, PostObjectSchemeFactory factory)
				: base(connection, factory)
			{
			}

			/// <summary>
			/// Fills TTPostObjHash with an ID and hash row for each item already recorded for this
			/// SYRF process, skipping objects that cannot be read here, then sets Ready.
			/// </summary>
			public void CreateQuery(SynchroHeader synchroHeader)
			{
				ClearPostObjectHash();
				IDictionary<string, object> synchroObjectIds = ReadSynchroItems("SYRF", synchroHeader.ProcessId);
				foreach (string objectId in synchroObjectIds.Keys)
				{
					FillObjectHash(synchroHeader.ObjectType, objectId);
				}
				SetSynchroProcessState(synchroHeader, PostSynchroState.Ready, "SYRF");
			}

			/// <summary>
			/// On receipt of a SYRF query, loads the local objects matching the condition and posts
			/// a SY reply with signature 5522. Each received object whose local hash matches is
			/// linked to the reply, and local objects that were not received are then deleted and
			/// linked as well.
			/// </summary>
			public void WriteQuery(DataTable newHashTable, SynchroHeader synchroHeader)
			{
				FillPostObjByCondition(synchroHeader);
				IList<string> pendingObjectIds = ReadTTPostObj("TTPostObj");
				// Set of received IDs for DeleteObjectsSYRF; Add throws if the same ID is received
				// twice.
				var pendingObjects = new Dictionary<string, object>(pendingObjectIds.Count);
				OracleDecimal result = DoPostObject(synchroHeader.RemoteDb, "SY", synchroHeader.ObjectId, 5522, synchroHeader.Condition, "Ответ на запрос синхронизации БД");
				if (result.IsNull)
					throw new BaseException("Ошибка постановки в очередь ответа на запрос синхронизации БД");
				string postQueueLinkCommandText = String.Format("Insert into Supermag.SMPostQueueLink(EnqSeq,ObjType,ObjID) values({0},{1},:pObjID)", Safe.ToSqlNumber(result.Value), Safe.ToSqlString(synchroHeader.ObjectType));
				using (OracleSafeCommand postQueueLinkCommand = Connection.CreateCommand(postQueueLinkCommandText))
				{
					OracleSafeParameter objIdParam = postQueueLinkCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					for (int rowNumber = 0; rowNumber < newHashTable.Rows.Count; rowNumber++)
					{
						string objectId = newHashTable.Rows[rowNumber]["OBJID"].ToString();
						pendingObjects.Add(objectId, null);
						string objectHash = newHashTable.Rows[rowNumber]["DATAHASH"].ToString();
						string dataHash = ComputeDataHash(synchroHeader.ObjectType, objectId);
						// Linked only when the local hash equals the received one, ignoring case;
						// an object missing on this side has a null hash and is never linked.
						if (objectHash.Equals(dataHash, StringComparison.OrdinalIgnoreCase))
						{
							objIdParam.Value = objectId;
							postQueueLinkCommand.ExecuteNonQuery();
						}
					}
				}
				// Deleted objects are linked under the same reply entry, so the reply lists them
				// next to the matching ones.
				DeleteObjectsSYRF(synchroHeader, result.Value, pendingObjectIds, pendingObjects);
			}

			/// <summary>
			/// The SYRF reply lists, without hashes, the IDs linked to its queue entry.
			/// </summary>
			public void CreateAnswer(decimal queueId)
			{
				ClearPostObjectHash();
				FillPostObjectHashByQueue(queueId);
			}

			/// <summary>
			/// Records the reply's IDs against the process items, then sets InProgress when every
			/// item ended as Different or Exist and Breaked otherwise, all in one transaction. On
			/// exception it tries to record Breaked in a new transaction, discards errors from that
			/// attempt and rethrows.
			/// </summary>
			public void WriteAnswer(DataTable newHashTable, SynchroHeader synchroHeader)
			{
				try
				{
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
					{
						CheckProcess(synchroHeader, "SYRF");
						WriteSynchroResultSYRF(newHashTable, synchroHeader.ProcessId);
						if (!CheckSYRFCompleting(synchroHeader.ProcessId))
						{
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYRF");
							transaction.Commit();
							return;
						}
						SetSynchroProcessState(synchroHeader, PostSynchroState.InProgress, "SYRF");
						transaction.Commit();
					}
				}
				catch
				{
					try
					{
						using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
						{
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYRF");
							transaction.Commit();
						}
					}
					catch { }
					throw;
				}
			}

			/// <summary>
			/// The query counts 1 when some SYRF item has a result other than Different or Exist
			/// and 0 otherwise, so the method is true only when all items are Different or Exist,
			/// including when there are no items.
			/// </summary>
			private bool CheckSYRFCompleting(int processId)
			{
				string checkCommandText = String.Format(CultureInfo.InvariantCulture, "Select count(*) from dual where exists ( select * from Supermag.SMPostSynchroItems C where C.ProcessID={0} and C.ProcessType={1} and C.Result not in ({2},{3}))",
					Safe.ToSqlString(processId.ToString()),
					Safe.ToSqlString("SYRF"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Different),
					Safe.ToSqlNumber((int)PostSynchroCompare.Exist));
				decimal? result = OracleRunner.ExecuteScalar<decimal?>(checkCommandText, Connection);
				return result.HasValue && result.Value == 0;
			}

			/// <summary>
			/// For each received ID, an existing item becomes Different and a missing one is
			/// inserted as Exist; the existing items are judged by the set from ReadSynchroItems.
			/// Items still NotDefined afterwards receive the value 5.
			/// </summary>
			private void WriteSynchroResultSYRF(DataTable newHashTable, int processId)
			{
				string insertCommandText = String.Format(CultureInfo.InvariantCulture, "Insert into Supermag.SMPostSynchroItems(ProcessID, ProcessType, ObjID, Result) values({0}, {1}, :pObjID, {2})", 
					Safe.ToSqlNumber(processId),
					Safe.ToSqlString("SYRF"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Exist));
				string updateCommandText = String.Format(CultureInfo.InvariantCulture, "Update Supermag.SMPostSynchroItems set Result={0} where ProcessID={1} and ProcessType={2} and ObjID=:pObjID",
					Safe.ToSqlNumber((int)PostSynchroCompare.Different),
					Safe.ToSqlString(processId.ToString()),
					Safe.ToSqlString("SYRF"));
				IDictionary<string, object> synchroObjects = ReadSynchroItems("SYRF", processId);
				using (OracleSafeCommand updateCommand = Connection.CreateCommand(updateCommandText))
				using (OracleSafeCommand insertCommand = Connection.CreateCommand(insertCommandText))
				{
					updateCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					insertCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					for (int rowNumber = 0; rowNumber < newHashTable.Rows.Count; rowNumber++)
					{
						string objectId = newHashTable.Rows[rowNumber]["OBJID"].ToString();
						if (synchroObjects.ContainsKey(objectId))
						{
							updateCommand.Parameters[0].Value = objectId;
							updateCommand.ExecuteNonQuery();
						}
						else
						{
							insertCommand.Parameters[0].Value = objectId;
							insertCommand.ExecuteNonQuery();
						}
					}
				}
				// Runs after the loop, so it changes only the items the loop left at NotDefined,
				// which are the ones that were not received.
				string updateOutOfScriptCommandText = String.Format(CultureInfo.InvariantCulture, "Update Supermag.SMPostSynchroItems set Result={0} where ProcessID={1} and ProcessType={2} and Result={3}",
					Safe.ToSqlNumber(5), Safe.ToSqlString(processId.ToString()), Safe.ToSqlString("SYRF"), Safe.ToSqlNumber((int)PostSynchroCompare.NotDefined));
				OracleRunner.ExecuteNonQuery(updateOutOfScriptCommandText, Connection);
			}

			/// <summary>
			/// Deletes locally each object of objectIds that is not in receivedObjectIds, under a
			/// lock, and links it to queue entry queueId. A failure is logged and the loop goes on,
			/// and the first failure is rethrown inside a BaseException after the loop.
			/// </summary>
			private void DeleteObjectsSYRF(SynchroHeader synchroHeader, decimal queueId, IList<string> objectIds, IDictionary<string, object> receivedObjectIds)
			{
				Exception firstException = null;
				for (int i = 0; i < objectIds.Count; i++)
				{
					try
					{
						if (receivedObjectIds.ContainsKey(objectIds[i]))
							continue;
						ZentemexObject id = new ZentemexObject(synchroHeader.ObjectType, objectIds[i]);
						using (PostObject post = new PostObject(Factory, id))
						{
							post.Info.Action = PostAction.Delete;
							post.Info.SourceDBId = synchroHeader.RemoteDb;
							PostObjectAdapter adapter = PostObjectAdapterFactory.CreateAdapter(Factory, post);
							using (new LockObject(Connection, id))
							{
								adapter.WriteObject(Connection, null);
								WritePostQueueLink(id, queueId);
							}
						}
						
					}
					catch (Exception error)
					{
						if (firstException == null)
							firstException = error;
						ServerErrorHandler.LogException(error);
					}
				}
				if (firstException != null)
					throw new BaseException("Ошибка удаления объектов, отсутствующих в удалённой БД", firstException);
			}

			/// <summary>
			/// Links one object to queue entry queueId, embedding its type and ID as literals.
			/// </summary>
			private void WritePostQueueLink(ZentemexObject delId, decimal queueId)
			{
				string insertCommand = String.Format(CultureInfo.InvariantCulture, "Insert into Supermag.SMPostQueueLink(EnqSeq,ObjType,ObjID) values({0},{1},{2})",
					Safe.ToSqlNumber(queueId),
					Safe.ToSqlString(delId.ObjectType),
					Safe.ToSqlString(delId.ObjectId));
				OracleRunner.ExecuteNonQuery(insertCommand, Connection);
			}

			/// <summary>
			/// Replaces the SYRF items of the process with one NotDefined item for each ID in
			/// TTPostObjHash.
			/// </summary>
			private void FillPostSynchroItems(SynchroHeader synchroHeader)
			{
				string clearCommandText = String.Format(CultureInfo.InvariantCulture, "Delete from Supermag.SMPostSynchroItems where ProcessId={0} and ProcessType={1}", 
					Safe.ToSqlString(synchroHeader.ProcessId.ToString()), 
					Safe.ToSqlString("SYRF"));
				OracleRunner.ExecuteNonQuery(clearCommandText, Connection);
				string sqlCommand = String.Format(CultureInfo.InvariantCulture, "Insert into Supermag.SMPostSynchroItems(ProcessID, ProcessType, ObjID, Result) select {0}, {1}, ObjID, {2} from Supermag.TTPostObjHash", 
					Safe.ToSqlString(synchroHeader.ProcessId.ToString()),
					Safe.ToSqlString("SYRF"),
					Safe.ToSqlNumber((int)PostSynchroCompare.NotDefined));
				OracleRunner.ExecuteNonQuery(sqlCommand, Connection);
			}
			#endregion

		}

		/// <summary>
		/// SYTF process steps. The query is empty; the receiver posts its objects that match the
		/// condition, tagged with the process, and the reply lists what was sent. The side that
		/// gets the reply then deletes its own matching objects that were not stamped.
		/// </summary>
		private class SynchroProcessSYTF : SynchroProcess
		{

			#region .  Открытые методы класса  .

			public SynchroProcessSYTF(OracleTransConn connection, PostObjectSchemeFactory factory)
				: base(connection, factory)
			{
			}

			/// <summary>
			/// The SYTF query carries no object list; TTPostObjHash is only emptied before the
			/// process is set to Ready.
			/// </summary>
			public void CreateQuery(SynchroHeader synchroHeader)
			{
				ClearPostObjectHash();
				SetSynchroProcessState(synchroHeader, PostSynchroState.Ready, "SYTF");
			}

			/// <summary>
			/// On receipt of a SYTF query, posts each local object matching the condition with
			/// signature 5566 and ParamStr set to "SYTF", a tab and the process ID. It then posts
			/// the SY reply and links to its queue entry only the objects whose post returned a
			/// non-null result.
			/// </summary>
			public void WriteQuery(SynchroHeader synchroHeader)
			{
				string processQuery = "SYTF" + '\t' + synchroHeader.ProcessId.ToString();
				FillPostObjByCondition(synchroHeader);
				IList<string> pendingObjectIds = ReadTTPostObj("TTPostObj");
				List<string> loadedObjectIds = new List<string>(pendingObjectIds.Count);
				for (int rowNumber = 0; rowNumber < pendingObjectIds.Count; rowNumber++)
				{
					OracleDecimal result = DoPostObject(synchroHeader.RemoteDb, synchroHeader.ObjectType, pendingObjectIds[rowNumber], 5566, processQuery, "Ответ на запрос синхронизации БД");
					// Only objects that were actually enqueued are remembered for the reply.
					if (!result.IsNull)
						loadedObjectIds.Add(pendingObjectIds[rowNumber]);
				}
				OracleDecimal answerResult = DoPostObject(synchroHeader.RemoteDb, "SY", synchroHeader.ObjectId, 5566, synchroHeader.Condition, "Ответ на запрос синхронизации БД");
				if (answerResult.IsNull)
					throw new BaseException("Ошибка постановки в очередь ответа на запрос синхронизации БД");
				using (OracleSafeCommand postQueueLinkCommand = Connection.CreateCommand(String.Format(CultureInfo.InvariantCulture, "Insert into Supermag.SMPostQueueLink(EnqSeq,ObjType,ObjID) values({0},{1},:pObjID)", Safe.ToSqlNumber(answerResult.Value), Safe.ToSqlString(synchroHeader.ObjectType))))
				{
					postQueueLinkCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					for (int i = 0; i < loadedObjectIds.Count; i++)
					{
						postQueueLinkCommand.Parameters[0].Value = loadedObjectIds[i];
						postQueueLinkCommand.ExecuteNonQuery();
					}
				}
			}

			public void CreateAnswer(decimal queueId)
			{
				ClearPostObjectHash();
				FillPostObjectHashByQueue(queueId);
			}

			/// <summary>
			/// Records the result of one object that arrived tagged for this SYTF process, checking
			/// signature and process first, and sets the process to Completed.
			/// </summary>
			public void WriteStamp(SynchroHeader synchroHeader, ZentemexObject id, PostSynchroCompare result)
			{
				CheckSynchroSignature("SYTF", synchroHeader.Signature);
				CheckProcess(synchroHeader, "SYTF");
				WriteSynchroResult(id, "SYTF", synchroHeader.ProcessId, result);
				SetSynchroProcessState(synchroHeader, PostSynchroState.Completed, "SYTF");
			}

			/// <summary>
			/// If some object listed in the reply has no item yet, meaning its stamp was not
			/// recorded, marks the process Breaked; otherwise deletes the unstamped local objects
			/// and sets InProgress. On exception it tries to record Breaked in a new transaction
			/// and rethrows.
			/// </summary>
			public void WriteAnswer(DataTable newHashTable, SynchroHeader synchroHeader)
			{
				try
				{
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
					{
						CheckProcess(synchroHeader, "SYTF");
						if (!CheckCompleting("SYTF", synchroHeader.ProcessId, newHashTable))
						{
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYTF");
							transaction.Commit();
							return;
						}
						DeleteObjectsSYTF(synchroHeader);
						SetSynchroProcessState(synchroHeader, PostSynchroState.InProgress, "SYTF");
						transaction.Commit();
					}
				}
				catch
				{
					try
					{
						using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
						{
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYTF");
							transaction.Commit();
						}
					}
					catch { }
					throw;
				}
			}

			#endregion

			#region .  Закрытые методы класса  .

			/// <summary>
			/// Reloads the local objects that match the condition and deletes each one with no item
			/// in this process, recording Exist for it, so objects with a recorded item are kept.
			/// The item set comes from the ReadSynchroItems cache filled by CheckCompleting, so it
			/// does not change during the loop.
			/// </summary>
			private void DeleteObjectsSYTF(SynchroHeader synchroHeader)
			{
				IDictionary<string, object> synchroObjectIds = ReadSynchroItems("SYTF", synchroHeader.ProcessId);
				FillPostObjByCondition(synchroHeader);
				IList<string> deletingObjectIds = ReadTTPostObj("TTPostObj");
				Exception firstException = null;
				for (int i = 0; i < deletingObjectIds.Count; i++)
				{
					try
					{
						if (synchroObjectIds.ContainsKey(deletingObjectIds[i]))
							continue;
						ZentemexObject delId = new ZentemexObject(synchroHeader.ObjectType, deletingObjectIds[i]);
						using (PostObject delPost = new PostObject(Factory, delId))
						{
							delPost.Info.Action = PostAction.Delete;
							delPost.Info.SourceDBId = synchroHeader.RemoteDb;
							PostObjectAdapter delAdapter = PostObjectAdapterFactory.CreateAdapter(Factory, delPost);
							using (new LockObject(Connection, delId))
							{
								delAdapter.WriteObject(Connection, null);
								WriteSynchroResult(delId, "SYTF", synchroHeader.ProcessId, PostSynchroCompare.Exist);
							}
						}
					}
					catch (Exception error)
					{
						if (firstException == null)
							firstException = error;
						ServerErrorHandler.LogException(error);
					}
				}
				if (firstException != null)
					throw new BaseException("Ошибка удаления объектов, отсутствующих в удалённой БД", firstException);
			}

			#endregion
		}

		/// <summary>
		/// SYR process, a child of a SYCP process. The query sends hashes for parent items that are
		/// not Miss and bare IDs for parent Miss items. The receiver replies with the objects whose
		/// state matches, and the reply copies the parent results onto the process items.
		/// </summary>
		private class SynchroProcessSYR : SynchroProcess
		{

			#region .  Открытые методы класса  .

			public SynchroProcessSYR(OracleTransConn connection, PostObjectSchemeFactory factory)
				: base(connection, factory)
			{
			}

			/// <summary>
			/// Fills TTPostObjHash with ID and hash rows for the process items whose parent item is
			/// not Miss, adds bare IDs for those whose parent item is Miss, and sets Ready.
			/// </summary>
			public void CreateQuery(SynchroHeader synchroHeader)
			{
				ClearPostObjectHash();
				IList<string> parentObjectIds = ReadParentObjectsSYR(synchroHeader.ProcessId);
				for (int i = 0; i < parentObjectIds.Count; i++)
				{
					FillObjectHash(synchroHeader.ObjectType, parentObjectIds[i]);
				}
				FillObjectHashForDelete(synchroHeader.ProcessId);
				SetSynchroProcessState(synchroHeader, PostSynchroState.Ready, "SYR");
			}

			/// <summary>
			/// On receipt of a SYR query, posts a SY reply with signature 5533 and links to it each
			/// received object whose state here agrees with the sent hash.
			/// </summary>
			public void WriteQuery(DataTable newHashTable, SynchroHeader synchroHeader)
			{
				OracleDecimal result = DoPostObject(synchroHeader.RemoteDb, "SY", synchroHeader.ObjectId, 5533, synchroHeader.Condition, "Ответ на запрос синхронизации БД");
				if (result.IsNull)
					throw new BaseException("Ошибка постановки в очередь ответа на запрос синхронизации БД");
				string postQueueLinkCommandText = String.Format("Insert into Supermag.SMPostQueueLink(EnqSeq,ObjType,ObjID) values({0},{1},:pObjID)", Safe.ToSqlNumber(result.Value), Safe.ToSqlString(synchroHeader.ObjectType));
				using (OracleSafeCommand postQueueLinkCommand = Connection.CreateCommand(postQueueLinkCommandText))
				{
					postQueueLinkCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					for (int rowNumber = 0; rowNumber < newHashTable.Rows.Count; rowNumber++)
					{
						string objectId = newHashTable.Rows[rowNumber]["OBJID"].ToString();
						string objectHash = newHashTable.Rows[rowNumber]["DATAHASH"].ToString();
						// An empty hash marks an object the sender lacks (see
						// FillObjectHashForDelete), and it is linked only when it is also absent
						// here. A non-empty hash is linked only when it equals the local hash,
						// ignoring case.
						if (String.IsNullOrEmpty(objectHash))
						{
							if (IsObjectExists(synchroHeader.ObjectType, objectId))
								continue;
						}
						else
						{
							string dataHash = ComputeDataHash(synchroHeader.ObjectType, objectId);
							if (!objectHash.Equals(dataHash, StringComparison.OrdinalIgnoreCase))
								continue;
						}
						postQueueLinkCommand.Parameters[0].Value = objectId;
						postQueueLinkCommand.ExecuteNonQuery();
					}
				}
			}

			/// <summary>
			/// The SYR reply lists, without hashes, the IDs linked to its queue entry.
			/// </summary>
			public void CreateAnswer(decimal queueId)
			{
				ClearPostObjectHash();
				FillPostObjectHashByQueue(queueId);
			}

			/// <summary>
			/// Copies parent results onto the items named in the reply. It sets InProgress when no
			/// item is left NotDefined; otherwise it applies SetFailedResult and marks the process
			/// Breaked. On exception it tries to record Breaked in a new transaction and rethrows.
			/// </summary>
			public void WriteAnswer(DataTable newHashTable, SynchroHeader synchroHeader)
			{
				try
				{
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
					{
						int parentId = CheckProcess(synchroHeader, "SYR");
						WriteSynchroResultSYR(newHashTable, synchroHeader.ProcessId);
						if (!CheckSYRCompleting(synchroHeader.ProcessId, parentId))
						{
							SetFailedResult("SYR", synchroHeader.ProcessId, parentId);
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYR");
							transaction.Commit();
							return;
						}
						SetSynchroProcessState(synchroHeader, PostSynchroState.InProgress, "SYR");
						transaction.Commit();
					}
				}
				catch
				{
					try
					{
						using (OracleSafeTransaction transaction = new OracleSafeTransaction(Connection))
						{
							SetSynchroProcessState(synchroHeader, PostSynchroState.Breaked, "SYR");
							transaction.Commit();
						}
					}
					catch { }
					throw;
				}
			}

			#endregion

			#region .  Закрытые методы класса  .

			/// <summary>
			/// True when the count of SYR items still NotDefined is 0; a null scalar counts as not
			/// complete.
			/// </summary>
			private bool CheckSYRCompleting(int synchroId, int parentId)
			{
				string checkCommandText = String.Format(CultureInfo.InvariantCulture, "Select count(*) from Supermag.SMPostSynchroItems C where C.ProcessID={0} and C.ProcessType={1} and C.Result={2}",
					Safe.ToSqlString(synchroId.ToString()), 
					Safe.ToSqlString("SYR"), 
					Safe.ToSqlNumber((int)PostSynchroCompare.NotDefined));
				decimal? result = OracleRunner.ExecuteScalar<decimal?>(checkCommandText, Connection);
				return result.HasValue && result.Value == 0;
			}

			private void WriteSynchroResultSYR(DataTable newHashTable, int processId)
			{
				// New SYR items take ObjID and Result from the matching item of the parent
				// process.
				string insertCommandText = String.Format(CultureInfo.InvariantCulture, "Insert into Supermag.SMPostSynchroItems(ProcessID, ProcessType, ObjID, Result) select P.ProcessID, P.ProcessType, I.ObjID, I.Result from Supermag.SMPostSynchroItems I, Supermag.SMProcess P where P.ProcessID={0} and P.ProcessType={1} and I.ProcessID=P.ParentProcessID and I.ProcessType=P.ParentProcessType and I.ObjID=:pObjID", 
					Safe.ToSqlString(processId.ToString()),
					Safe.ToSqlString("SYR"));
				// The update sets an existing item's Result to its parent item's Result, and the
				// exists guard leaves items that have no parent row unchanged. The insert runs
				// only when the update changed no row.
				string updateCommandText = String.Format("Update Supermag.SMPostSynchroItems C set Result= (select I.Result from Supermag.SMPostSynchroItems I, Supermag.SMProcess P where P.ProcessID=C.ProcessID and P.ProcessType=C.ProcessType and I.ProcessID=P.ParentProcessID and I.ProcessType=P.ParentProcessType and I.ObjID=C.ObjID) where C.ProcessID={0} and C.ProcessType={1} and C.ObjID=:pObjID and exists (select I.Result from Supermag.SMPostSynchroItems I, Supermag.SMProcess P where P.ProcessID=C.ProcessID and P.ProcessType=C.ProcessType and I.ProcessID=P.ParentProcessID and I.ProcessType=P.ParentProcessType and I.ObjID=C.ObjID)",
					Safe.ToSqlString(processId.ToString()),
					Safe.ToSqlString("SYR"));
				using (OracleSafeCommand updateCommand = Connection.CreateCommand(updateCommandText))
				using (OracleSafeCommand insertCommand = Connection.CreateCommand(insertCommandText))
				{
					insertCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					updateCommand.Parameters.Add("pObjID", OracleDbType.Varchar2);
					for (int rowNumber = 0; rowNumber < newHashTable.Rows.Count; rowNumber++)
					{
						string objectId = newHashTable.Rows[rowNumber]["OBJID"].ToString();
						updateCommand.Parameters[0].Value = objectId;
						int result = updateCommand.ExecuteNonQuery();
						if (result == 0)
						{
							insertCommand.Parameters[0].Value = objectId;
							insertCommand.ExecuteNonQuery();
						}
					}
				}
			}

			/// <summary>
			/// Adds, without hashes, the IDs of process items whose parent item is Miss; the
			/// receiving WriteQuery treats an empty hash as an object this side lacks.
			/// </summary>
			private void FillObjectHashForDelete(int processId)
			{
				string fillCommandText = String.Format("Insert into Supermag.TTPostObjHash(ObjID) select I.ObjID from Supermag.SMPostSynchroItems I, Supermag.SMProcess P, Supermag.SMPostSynchroItems C where P.ProcessID={0} and P.ProcessType={1} and I.ProcessID=P.ParentProcessID and I.ProcessType=P.ParentProcessType and I.Result={2} and C.ProcessID=P.ProcessID and C.ProcessType=P.ProcessType and C.ObjID=I.ObjID",
					Safe.ToSqlString(processId.ToString()),
					Safe.ToSqlString("SYR"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Miss));
				OracleRunner.ExecuteNonQuery(fillCommandText, Connection);
			}

			/// <summary>
			/// Returns the IDs of parent items whose result is not Miss and which also have an item
			/// in this SYR process; CreateQuery hashes these objects.
			/// </summary>
			private IList<string> ReadParentObjectsSYR(int processId)
			{
				List<string> objectIds = new List<string>();
				string selectCommandText = String.Format("Select I.ObjID from Supermag.SMPostSynchroItems I, Supermag.SMProcess P, Supermag.SMPostSynchroItems C where P.ProcessID={0} and P.ProcessType={1} and I.ProcessID=P.ParentProcessID and I.ProcessType=P.ParentProcessType and I.Result<>{2} and C.ProcessID=P.ProcessID and C.ProcessType=P.ProcessType and C.ObjID=I.ObjID",
					Safe.ToSqlString(processId.ToString()),
					Safe.ToSqlString("SYR"),
					Safe.ToSqlNumber((int)PostSynchroCompare.Miss));
				using (OracleSafeReader objectReader = OracleRunner.ExecuteSafeReader(selectCommandText, Connection))
				{
					while (objectReader.Read())
					{
						objectIds.Add(objectReader.GetString("OBJID"));
					}
				}
				return objectIds;
			}
			#endregion

		}

		#region .  Приватные поля  .

		/// <summary>
		/// Received IDs handed by ReadOriginalHashTable to FillTemporaryData case 3377 during the
		/// nested read. The field is null otherwise, and FillTemporaryData clears it once it has
		/// taken the IDs.
		/// </summary>
		private string[] _synchroObjects;

		#endregion

		#region .  Открытые методы класса  .

		public PostObjectSynchroAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}

		/// <summary>
		/// Заполняет временные таблицы ("древовидные" таблицы пакета или
		/// простые таблицы базы данных) для операции отправки.
		/// </summary>
		protected override void FillTemporaryData(OracleTransConn connection, PostObject post)
		{
			// Any failure, including an unsupported signature or a type that does not support
			// synchronization, is rethrown as BaseException naming the post object.
			try
			{
				// Validates the object before any temporary table is touched.
				CheckSynchroType(connection, post);
				// ParamInt selects the step: the first signature of each type builds a query and
				// the second builds a reply.
				int paramInt = Owner.Info.ParamInt;
				switch (paramInt)
				{
					case 1188:
						SynchroProcessSYCP processSYCP = new SynchroProcessSYCP(connection, Factory);
						processSYCP.CreateQuery(GetSynchroHeader());
						break;
					case 3377:
						SynchroProcessSYCP processSYCPanswer = new SynchroProcessSYCP(connection, Factory);
						string[] synchroObjects;
						// Without handed-over IDs, the reply uses the IDs that SYCP WriteQuery
						// linked to this object's queue entry. When IDs were handed over, the
						// field is taken and reset so that no later read reuses them.
						if (_synchroObjects == null)
							synchroObjects = ReadSMPostQueueLink(connection, Owner.Info.QueueId);
						else
						{
							synchroObjects = _synchroObjects;
							_synchroObjects = null;
						}
						processSYCPanswer.CreateAnswer(GetSynchroHeader(), synchroObjects);
						break;
					case 2277:
						SynchroProcessSYT processSYTquery = new SynchroProcessSYT(connection, Factory);
						processSYTquery.CreateQuery(GetSynchroHeader());
						break;
					case 5544:
						SynchroProcessSYT processSYTAnswer = new SynchroProcessSYT(connection, Factory);
						processSYTAnswer.CreateAnswer();
						break;
					case 2288:
						SynchroProcessSYTF processSYTFquery = new SynchroProcessSYTF(connection, Factory);
						processSYTFquery.CreateQuery(GetSynchroHeader());
						break;
					case 5566:
						SynchroProcessSYTF processSYTFanswer = new SynchroProcessSYTF(connection, Factory);
						processSYTFanswer.CreateAnswer(Owner.Info.QueueId);
						break;
					case 2299:
						SynchroProcessSYR processSYRquery = new SynchroProcessSYR(connection, Factory);
						processSYRquery.CreateQuery(GetSynchroHeader());
						break;
					case 5533:
						SynchroProcessSYR processSYRanswer = new SynchroProcessSYR(connection, Factory);
						processSYRanswer.CreateAnswer(Owner.Info.QueueId);
						break;
					case 2211:
						SynchroProcessSYRF processSYRFquery = new SynchroProcessSYRF(connection, Factory);
						processSYRFquery.CreateQuery(GetSynchroHeader());
						break;
					case 5522:
						SynchroProcessSYRF processSYRFanswer = new SynchroProcessSYRF(connection, Factory);
						processSYRFanswer.CreateAnswer(Owner.Info.QueueId);
						break;
					default:
						throw new InternalException("Неподдерживаемый подтип SY: " + paramInt.ToString());
				}
			}
			catch (Exception error)
			{
				throw new BaseException(String.Format("Невозможно прочесть из БД объект «{0}»", post.Id), error);
			}
		}

		/// <summary>
		/// Записывает в базу данных по умолчанию объект, прочитанный методом
		/// <see cref="ReadObject(OracleTransConn)"/>
		/// </summary>
		/// <remarks>Если объекты можно переносить в базы данных, то
		/// методы <b>Read</b> и <b>FillTemporaryData</b>, <b>Write</b>
		/// реализаций класса <b>PostAdapter</b> должны быть взаимно
		/// согласованы: <b>Read</b> должна читать из БД то, что
		/// <b>FillTemporaryData</b> поместит во временные таблицы; метод
		/// <b>Write</b> должен записывать в БД по умолчанию (или удалять)
		/// то, что прочитано из пакета методом <b>Read</b>.</remarks>
		public override void WriteObject(OracleTransConn connection, PostObject originalByType)
		{
			// Only PostAction.Normal is handled; any other action on a SY object throws
			// InternalException.
			if (Owner.Info.Action != PostAction.Normal)
				throw new InternalException("Недопустимая операция над объектом '" + Owner.Id.ObjectType + "'. Разрешен только PostAction.Normal.");
			int paramInt = Owner.Info.ParamInt;
			// Query steps and the SYCP answer run in a transaction opened here and committed only
			// when the step returns. The other answer steps receive the connection itself, because
			// their WriteAnswer opens its own transaction and records Breaked on failure.
			switch (paramInt)
			{
				case 1188:
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
					{
						SynchroProcessSYCP processSYCP = new SynchroProcessSYCP(transaction, Factory);
						DataTable newHashTable = ReadNewHashTable();
						processSYCP.WriteQuery(GetSynchroHeader(), newHashTable);
						transaction.Commit();
					}
					break;
				case 3377:
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
					{
						SynchroProcessSYCP processSYCPanswer = new SynchroProcessSYCP(transaction, Factory);
						DataTable newHashTable = ReadNewHashTable();
						// The local hash table is read after the received one, because the nested
						// read needs the received IDs.
						processSYCPanswer.WriteAnswer(newHashTable, ReadOriginalHashTable(transaction, newHashTable), GetSynchroHeader());
						transaction.Commit();
					}
					break;
				case 2277:
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
					{
						SynchroProcessSYT processSYTquery = new SynchroProcessSYT(transaction, Factory);
						processSYTquery.WriteQuery(ReadNewHashTable(), GetSynchroHeader());
						transaction.Commit();
					}
					break;
				case 5544:
					SynchroProcessSYT processSYTAnswer = new SynchroProcessSYT(connection, Factory);
					processSYTAnswer.WriteAnswer(GetSynchroHeader());
					break;
				case 2288:
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
					{
						SynchroProcessSYTF processSYTFquery = new SynchroProcessSYTF(transaction, Factory);
						processSYTFquery.WriteQuery(GetSynchroHeader());
						transaction.Commit();
					}
					break;
				case 5566:
					SynchroProcessSYTF processSYTFanswer = new SynchroProcessSYTF(connection, Factory);
					processSYTFanswer.WriteAnswer(ReadNewHashTable(), GetSynchroHeader());
					break;
				case 2299:
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
					{
						SynchroProcessSYR processSYRquery = new SynchroProcessSYR(transaction, Factory);
						processSYRquery.WriteQuery(ReadNewHashTable(), GetSynchroHeader());
						transaction.Commit();
					}
					break;
				case 5533:
					SynchroProcessSYR processSYRanswer = new SynchroProcessSYR(connection, Factory);
					processSYRanswer.WriteAnswer(ReadNewHashTable(), GetSynchroHeader());
					break;
				case 2211:
					using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
					{
						SynchroProcessSYRF processSYRFquery = new SynchroProcessSYRF(transaction, Factory);
						processSYRFquery.WriteQuery(ReadNewHashTable(), GetSynchroHeader());
						transaction.Commit();
					}
					break;
				case 5522:
					SynchroProcessSYRF processSYRFanswer = new SynchroProcessSYRF(connection, Factory);
					processSYRFanswer.WriteAnswer(ReadNewHashTable(), GetSynchroHeader());
					break;
				default:
					throw new InternalException("Неподдерживаемый подтип SY: " + paramInt.ToString());
			}
		}

		#endregion

		#region .  Закрытые методы класса  .

		/// <summary>
		/// Builds the header from this object. Key part 1 is parsed as the process ID, and
		/// int.Parse throws on non-numeric text; key part 0 is the synchronized type, and ParamStr,
		/// ParamInt and SourceDBId supply the rest.
		/// </summary>
		private SynchroHeader GetSynchroHeader()
		{
			int processId = int.Parse(GetKeyValueFromID(1));
			string objectType = GetKeyValueFromID(0);
			string condition = Owner.Info.ParamStr;
			int signature = Owner.Info.ParamInt;
			int remoteDb = Owner.Info.SourceDBId;
			return new SynchroHeader(processId, objectType, condition, signature, remoteDb);
		}

		/// <summary>
		/// Reads this side's TTPOSTOBJHASH for the same SY ID into a new PostObject, making the
		/// received OBJID values available in _synchroObjects during the read. The finally block
		/// resets the field even when the read throws.
		/// </summary>
		private DataTable ReadOriginalHashTable(OracleTransConn connection, DataTable newHashTable)
		{
			_synchroObjects = new string[newHashTable.Rows.Count];
			try
			{
				for (int i = 0; i < newHashTable.Rows.Count; i++)
				{
					_synchroObjects[i] = newHashTable.Rows[i].Field<string>("OBJID");
				}
				PostObject post = new PostObject(Factory, Owner.Id);
				ReadObject(connection, post);
				return post.Content.Tables["TTPOSTOBJHASH"];
			}
			finally
			{
				_synchroObjects = null;
			}
		}

		/// <summary>
		/// Returns the received hash table of the object being written.
		/// </summary>
		private DataTable ReadNewHashTable()
		{
			return Owner.Content.Tables["TTPOSTOBJHASH"];
		}

		/// <summary>
		/// Throws InternalException for an object that is not SY, and BaseException when
		/// Supermag.SMIsSynchroObject returns false for the type in key part 0.
		/// </summary>
		private void CheckSynchroType(OracleTransConn connection, PostObject post)
		{
			ZentemexObject id = post.Id;
			if (id.ObjectType != "SY")
				throw new InternalException("Адаптер синхронизации баз вызван для объекта " + post.Id.ToString());
			string objectType = GetKeyValueFromID(0);
			using (OracleSafeCommand command = connection.CreateCommand("Select Supermag.SMIsSynchroObject(:pObjType) from dual"))
			{
				command.CommandType = CommandType.Text;
				command.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = objectType;
				bool check = command.ExecuteScalar<bool>();
				if (!check)
					throw new BaseException(String.Format("Объект типа «{0}» не поддерживает синхронизацию между базами данных", objectType));
			}
		}

		#endregion

		#region .  Внутренние методы класса  .

		/// <summary>
		/// Records the result for an object posted by a SYT or SYTF WriteQuery. ParamStr must be
		/// exactly a type and a process ID separated by a tab, for example "SYTF\t42"; any other
		/// shape, a non-numeric ID or another type returns without effect. The header carries the
		/// object's own ParamInt, so WriteStamp rejects a signature that does not match the type.
		/// </summary>
		internal static void WriteSynchroStamp(PostObjectSchemeFactory factory, PostObject postObject, OracleTransConn transaction, PostSynchroCompare result)
		{
			CommaSeparatedCollection stampParams = new CommaSeparatedCollection(postObject.Info.ParamStr, '\t');
			if (stampParams.Count != 2)
				return;
			string signatureType = stampParams[0];
			int paramInt = postObject.Info.ParamInt;
			int processId;
			if (!int.TryParse(stampParams[1], out processId))
				return;
			SynchroHeader synchroHeader = new SynchroHeader(processId, postObject.Id.ObjectType, null, paramInt, postObject.Info.SourceDBId);
			switch (signatureType)
			{
				case "SYT":
					SynchroProcessSYT processSYTstamp = new SynchroProcessSYT(transaction, factory);
					processSYTstamp.WriteStamp(synchroHeader, postObject.Id, result);
					break;
				case "SYTF":
					SynchroProcessSYTF processSYTFstamp = new SynchroProcessSYTF(transaction, factory);
					processSYTFstamp.WriteStamp(synchroHeader, postObject.Id, result);
					break;
			}
		}

		/// <summary>
		/// Returns, in reader order, the IDs linked to queue entry queueId, or an empty array when
		/// none are linked.
		/// </summary>
		private string[] ReadSMPostQueueLink(OracleTransConn connection, decimal queueId)
		{
			string command = SqlText.Format("Select ObjID from Supermag.SMPostQueueLink where EnqSeq={0:N}", queueId);
			List<string> synchroObjects = new List<string>();
			using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(command, connection))
			{
				while (reader.Read())
				{
					synchroObjects.Add(reader.GetString(0));
				}
			}
			return synchroObjects.ToArray();
		}
		
		#endregion
	}
}
