/*
 * Moves a mail object between its in-memory content tables and Oracle tables, with one table for
 * each entry of the owner's real scheme. Reading fills each content table with a generated SELECT,
 * and it stops early when the first (master) table returns no rows. Writing first asks a database
 * function whether the object may be received. It then loads the current stored state, either from
 * the database or from a cached instance of the same type, and chooses between delete, full insert
 * or a row-level diff. The diff builds one temporary object of rows to delete, applied from the
 * last table backwards, and one of new or changed rows, applied forwards, with BLOB columns
 * streamed afterwards in chunks. Derived classes supply the WHERE suffixes, the in-memory filter
 * and the per-table integrity check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Post;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post
{
	/// <summary>
	/// Выполняет прием/передачу почтового объекта при помощи БД Supermag.
	/// 
	/// Базовый класс.
	/// </summary>
	public abstract class PostObjectAdapter
	{
		/// <summary>
		/// The object this adapter reads and writes. Its RealScheme decides which tables are
		/// touched and in what order in every method, including the ReadObject overloads that fill
		/// a different PostObject.
		/// </summary>
		readonly PostObject owner;
		/// <summary>
		/// Used to create the temporary synchronized and difference objects, so they share the
		/// owner's content layout and table indices.
		/// </summary>
		PostObjectSchemeFactory factory;
		
		
		/// <summary>
		/// SQL suffix that selects this owner's rows in the table. It is appended directly after
		/// the table name in SELECT and DELETE statements, so it must bring its own leading space
		/// and "where".
		/// </summary>
		protected abstract string GetWhereStatement(PostObjectTable table);
		/// <summary>
		/// A DataTable.Select filter expression that picks this owner's rows out of a cached
		/// instance of the same object type.
		/// </summary>
		protected abstract string GetFilterStatement(PostObjectTable table);
		/// <summary>
		/// Same as GetWhereStatement, but covering one pack of object ids produced in ReadObjects.
		/// </summary>
		protected abstract string GetWhereGroupStatement(PostObjectTable table, ICollection<string> objectIds);
		/// <summary>
		/// Validates the data of one content table. An exception thrown here aborts the write and
		/// is wrapped by CheckIntegrity(PostObject).
		/// </summary>
		protected abstract void CheckIntegrity(DataTable table);

		protected PostObject Owner { get { return owner; } }
		
		/// <summary>
		/// Both arguments are required. The owner is fixed for the adapter's lifetime.
		/// </summary>
		protected PostObjectAdapter(PostObjectSchemeFactory factory, PostObject owner)
		{
			if (owner == null) {
				throw new ArgumentNullException("owner");
			}
			if (factory == null) {
				throw new ArgumentNullException("factory");
			}
			this.owner = owner;
			this.factory = factory;
		}
		
		protected PostObjectSchemeFactory Factory { get { return factory; } }
		
		/// <summary>
		/// Returns whether the object may be received. Type S1 is rejected with an exception rather
		/// than false. Other types are passed, with source DB id, id, action and both parameters,
		/// to a database function; the trailing '1' marks the call as a check. Any result other
		/// than the string "0" counts as permission.
		/// </summary>
		public virtual bool IsAdmittance(OracleTransConn connection)
		{
			// Проверка на корректность сущности объекта
			if (Owner.Id.ObjectType == "S1") {
				// The message shows the type's display name, looked up through the same
				// connection.
				throw new BaseException(string.Format(CultureInfo.InvariantCulture, 
					"Объект типа «{0}» запрещён к приёму в Супермаг, и предназначен только для отсылки в сторонние системы",
					ObjectTypeHelper.GetName(connection, Owner.Id.ObjectType)
				));
			}
			// Проверка на возможность приёма объекта
			string sql = "Select Supermag.SMIsAllowedReceive(" +
				Safe.ToSqlNumber(Owner.Info.SourceDBId) + "," +
				Safe.ToSqlString(Owner.Id.ObjectType) + "," +
				Safe.ToSqlString(Owner.Id.ObjectId) + "," +
				Safe.ToSqlNumber((int)Owner.Info.Action) + "," +
				Safe.ToSqlNumber(Owner.Info.ParamInt) + "," +
				Safe.ToSqlString(Owner.Info.ParamStr) + ",'1') from dual"; // Признак проверки приема
			return "0" != OracleRunner.ExecuteScalar <string>(sql, connection);
		}
		

		/// <summary>
		/// Чтение объекта сообщения из Супермага
		/// </summary>
		/// <param name="objectIds">Коллекция идентификаторов объектов для чтения</param>
		/// <param name="connection">Соединение с БД в транзакции</param>
		public void ReadObjects(OracleTransConn connection, ICollection<string> objectIds)
		{
			// Forwards to the virtual overload with the owner as the object to fill.
			ReadObjects(connection, owner, objectIds);
		}

		/// <summary>
		/// Чтение объекта сообщения из Супермага
		/// </summary>
		/// <param name="connection">Соединение с БД в транзакции</param>
		/// <returns>true - данные объекта прочитаны, false - объект не найден</returns>
		public bool ReadObject(OracleTransConn connection)
		{
			// Reads from the database into the owner itself, using the master-table rule of the
			// virtual overload.
			return ReadObject(connection, owner);
		}
		
		/// <summary>
		/// Decides whether objects of a type are treated as grouped. The one-shot packet types
		/// return false, the four listed types return true, and any other type is decided by the
		/// factory's document check. The factory is checked for null before the switch, so even
		/// listed types throw without it.
		/// </summary>
		public static bool IsGroupingObject(PostObjectSchemeFactory factory, string objectType)
		{
			if (factory == null) {
				throw new ArgumentNullException("factory");
			}
			switch (objectType) {
					// Пакеты хранить не нужно, они одноразовые
				case "OA": // Оповещение об ошибке
				case "SY": // Пакет подтверждения
				case "RQ": // Request 
				case "RF": // Response
				case "IO":
					// Специально не указан тип NI. Тут происходит неправильное хранение одиночного объекта NI
					return false;
				case "BC":
				case "CD":
				case "SP":
				case "CL":
					return true;
				default:
					return factory.IsPostDocument(objectType);
			}
		}
		
		/// <summary>
		/// Запись объекта сообщения в Супермаг
		/// </summary>
		/// <param name="connection">Соединение с БД в транзакции</param>
		/// <param name="originalByType">Последний синхронизированный с Суперамг экземпляр объекта данного типа.</param>
		public virtual void WriteObject(OracleTransConn connection, PostObject originalByType)
		{
			if (!IsAdmittance(connection)) {
				return;
			}
			// Retry loop. Each pass builds a fresh synchronized copy and attempts the write. The
			// only way back to the top is the catch below, which also clears originalByType, so
			// there are at most two attempts and the second always reads from the database.
			while (true) {
				// Holds the currently stored state of the object. It gets the owner's real scheme
				// so its tables line up with the owner's tables.
				using (PostObject synchronizedPostObject = new PostObject(Factory, Owner.Id)) {
					synchronizedPostObject.RealScheme = Owner.RealScheme;
					// With a cached instance, the stored state is copied from it in memory through
					// the filter statement; otherwise it is read from the database.
					bool originalExists = originalByType != null ? 
						ReadObject(originalByType, synchronizedPostObject) : ReadObject(connection, synchronizedPostObject);
					PostSynchroCompare synchroCompare = PostSynchroCompare.NotDefined;
					try {
						// A local transaction is opened only when the connection is not already in
						// one, and only that local transaction is committed here. When the caller
						// owns the transaction, committing is left to the caller.
						using (OracleSafeTransaction safeTransaction = connection.Transaction == null ? new OracleSafeTransaction(connection) : null) {
							// By default only Create and Delete pass. The Insert branch in
							// WriteExistingObject is therefore reachable only when a derived class
							// widens CheckPostAction.
							CheckPostAction(Owner);
							// Deleting an object that does not exist changes no rows but is still
							// stamped as Deleted.
							if (Owner.Info.Action == PostAction.Delete) {
								synchroCompare = PostSynchroCompare.Deleted;
								if (originalExists) {
									DeleteExistingObject(connection);
								}
							} else if (originalExists) {
								synchroCompare = PostSynchroCompare.Updated;
								WriteExistingObject(connection, synchronizedPostObject);
							} else {
								synchroCompare = PostSynchroCompare.Created;
								WriteNewObject(connection);
							}
							// Only the two marked parameter values write a synchronization stamp,
							// which records whether the object was created, updated or deleted.
							switch (Owner.Info.ParamInt) {
								case 5544: // На синхронизацию
								case 5566: // На обработку в синхронном канале
									WriteSynchroStamp(connection, synchroCompare);
									break;
							}
							if (safeTransaction != null) {
								safeTransaction.Commit();
							}
						} // using
					} catch (Exception ex) {
						// A unique-key or concurrency error while working from a cached instance
						// means the cache may be stale, so the loop restarts with a fresh read
						// from the database. Any other error, and any error on the database-read
						// path, propagates.
						if (originalByType != null && 
						    (OracleRunnerException.IsUniqueKeyViolation(ex)||
						    OracleRunnerException.IsDBConcurrencyException(ex)))
						{
							// Вероятно, во время работы threadpool перезаписал!
							// Получим новый экземпляр данных.
							originalByType = null;
							continue; // while;
						}
						throw;
					}
				} // using (synchronizedPostObject)
				// Reached after a successful pass.
				break;
			} // while (попытка записи повторяется в случае перезаписи в результате распределённых тр-ий==true);
		}
		
		/// <summary>
		/// Allows only Create and Delete. Any other action throws with the action and object id in
		/// the message.
		/// </summary>
		protected virtual void CheckPostAction(PostObject post)
		{
			switch (post.Info.Action) {
				case PostAction.Create:
				case PostAction.Delete:
					break;
				default:
					throw new BaseException(string.Format("Недопустимая операция PostAction.{0} над почтовым объектом «{1}»", post.Info.Action.ToString(), post.Id.ToString()));
			}
		}
		
		/// <summary>
		/// Создание объекта синхронизации
		/// </summary>
		/// <param name="transaction">Транзакция</param>
		/// <param name="result">Результат синхронизации</param>
		protected virtual void WriteSynchroStamp(OracleTransConn transaction, PostSynchroCompare result)
		{
			// Delegates to the synchronization adapter with this adapter's factory and owner.
			PostObjectSynchroAdapter.WriteSynchroStamp(Factory, Owner, transaction, result);
		}
		
		/// <summary>
		/// When true, the first table of the real scheme is the master: if it yields no rows,
		/// reading stops and the object counts as absent.
		/// </summary>
		protected virtual bool HasMasterTable { get { return true; } }
		
		/// <summary>
		/// Fills post's content tables for a set of ids, table by table in the owner's scheme
		/// order. The ids are split into packs, each pack issues its own SELECT, and the row counts
		/// are summed per table. If the master table gets no rows over all packs, the remaining
		/// tables are not read.
		/// </summary>
		protected virtual void ReadObjects(OracleTransConn connection, PostObject post, ICollection<string> objectIds)
		{
			using (OracleSafeAdapter adapter = new OracleSafeAdapter()) {
				// MissingSchemaAction.Error makes Fill fail when a query returns a column the
				// content table lacks, instead of adding the column.
				adapter.MissingSchemaAction = MissingSchemaAction.Error;
				bool hasMasterTable = HasMasterTable;
				for (int i = 0; i < owner.RealScheme.Tables.Count; i++) {
					PostObjectTable table = owner.RealScheme.Tables[i];
					try {
						int recordCount = 0;
						// The SelectCommand is replaced for every pack. The delegate captures
						// recordCount, so counts accumulate across packs of the same table.
						Britevex.Core.ServiceFunc.PackAction(objectIds, 4096,
							delegate(ICollection<string> pack) {
								adapter.SelectCommand = GetSelectGroupCommand(connection, table, pack);
								recordCount += OracleRunner.Fill(adapter, post.Content.Tables[table.Name]);
							});
						if (hasMasterTable) {
							// The master check applies only to the first table. After it passes,
							// the flag is cleared, so later child tables may come back empty.
							if (recordCount == 0) {
								return;
							}
							hasMasterTable = false;
						}
					} catch (Exception ex) {
						// Any failure, including in the master table, is wrapped with the object
						// type and table name.
						throw new BaseException(string.Format("Невозможно прочесть из БД объекты «{0}», таблица «{1}»", post.Id.ObjectType, table.Name), ex);
					}
				}
			} // using (adapter)
		}
		
		/// <summary>
		/// Reads one object. Returns true when any table got rows, and returns false at once if the
		/// master table is empty. Example: master 1 row and two child tables with 0 rows gives
		/// true; master 0 rows gives false without querying the children.
		/// </summary>
		protected virtual bool ReadObject(OracleTransConn connection, PostObject post)
		{
			bool result = false;
			using (OracleSafeAdapter adapter = new OracleSafeAdapter()) {
				adapter.MissingSchemaAction = MissingSchemaAction.Error;
				bool hasMasterTable = HasMasterTable;
				for (int i = 0; i < owner.RealScheme.Tables.Count; i++) {
					PostObjectTable table = owner.RealScheme.Tables[i];
					try {
						adapter.SelectCommand = GetSelectCommand(connection, table);
						try {
							int count = OracleRunner.Fill(adapter, post.Content.Tables[table.Name]);
							result |= count > 0;
							if (hasMasterTable) {
								if (count == 0) {
									return false;
								}
								hasMasterTable = false;
							}
						} catch (Exception ex) {
							// The inner catch adds the failing SQL text. The outer catch wraps
							// again with object id and table name, so a fill failure yields two
							// nested BaseExceptions.
							if (adapter != null && adapter.SelectCommand != null) {
							    throw new BaseException(string.Format("Запрос «{0}»", adapter.SelectCommand.CommandText), ex);
							}
							throw;
						}
					} catch (Exception ex) {
						throw new BaseException(string.Format("Невозможно прочесть из БД объект «{0}», таблица «{1}»", post.Id, table.Name), ex);
					}
				}
			} // using	
			return result;
		}
		
		/// <summary>
		/// Copies the rows matching GetFilterStatement from a cached instance into post, table by
		/// table, with the same master-table rule as the database read. Rows are created through
		/// NewRow and ItemArray, so they enter post's tables as new rows and are not shared with
		/// the cached table.
		/// </summary>
		bool ReadObject(PostObject originalByType, PostObject post)
		{
			bool result = false;
			bool hasMasterTable = HasMasterTable;
			for (int i = 0; i < owner.RealScheme.Tables.Count; i++) {
				PostObjectTable table = owner.RealScheme.Tables[i];
				DataTable originalTable = originalByType.Content.Tables[table.Name];
				string filterStatement = GetFilterStatement(table);
				DataRow[] rows = originalTable.Select(filterStatement);
				if (rows.Length > 0) {
					result = true;
					DataTable postTable = post.Content.Tables[table.Name];
					for (int j = 0; j < rows.Length; j++) {
						DataRow row = postTable.NewRow();
						row.ItemArray = rows[j].ItemArray;
						postTable.Rows.Add(row);
					}
				}
				// After the first table, result can only stay true, so this check in effect tests
				// whether the master table matched.
				if (hasMasterTable) {
					if (!result) {
						return false;
					}
					hasMasterTable = false;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Добавление нового объекта в базу Супермаг
		/// </summary>
		/// <param name="transaction">Транзакция</param>
		protected virtual void WriteNewObject(OracleTransConn transaction)
		{
			// Проверка данных на корректность
			CheckIntegrity();
			using (OracleSafeAdapter adapter = new OracleSafeAdapter()) {
				adapter.MissingSchemaAction = MissingSchemaAction.Error;
				for (int i = 0; i < Owner.RealScheme.Tables.Count; i++) {
					PostObjectTable table = Owner.RealScheme.Tables[i];
					try {
						// A new insert command is built for each table from that table's scheme
						// columns.
						adapter.InsertCommand = GetInsertCommand(transaction, table);
						OracleRunner.Update(adapter, Owner.Content.Tables[table.Name]);
						WriteBLOB(transaction, table);
					} catch (Exception ex) {
						throw new BaseException(string.Format("Невозможно записать в БД объект «{0}», таблица «{1}»", Owner.Id, table.Name), ex);
					}
				}
			} // using
		}
		
		/// <summary>
		/// Запись объекта сообщения при обновлении объекта
		/// </summary>
		/// <param name="transaction">Транзакция</param>
		/// <param name="oldPost">Объект сообщения до обновления</param>
		protected virtual void WriteExistingObject(OracleTransConn transaction, PostObject oldPost)
		{
			if (Owner.Info.Action != PostAction.Insert) {
				// Удаление
				using (PostObject deletePostObject = MakeDifferenceObjectOld(oldPost)) {
					if (deletePostObject != null) {
						using (OracleSafeAdapter adapter = new OracleSafeAdapter()) {
							adapter.MissingSchemaAction = MissingSchemaAction.Error;
							// Reverse order, so rows in later tables are deleted before rows in
							// earlier tables such as the master.
							for (int i = oldPost.RealScheme.Tables.Count - 1; i >= 0; i--) {
								PostObjectTable table = oldPost.RealScheme.Tables[i];
								try {
									adapter.DeleteCommand = GetDeleteCommand(transaction, table);
									OracleRunner.Update(adapter, deletePostObject.Content.Tables[table.Name]);
								} catch (Exception ex) {
									// Полный объект - для локализации ошибки нужна Content
									// Дифференциальный объект - для удаления строк из объекта
									throw new BaseException(string.Format("Невозможно обновить в БД объект «{0}», таблица «{1}»", oldPost.Id, table.Name), ex);
								}
							}
						} // using
					}
				}
			}
			// Добавление/Обновление
			using (PostObject insertUpdatePostObject = MakeDifferenceObjectNew(oldPost)) {
				if (insertUpdatePostObject != null) {
					// Only the difference object is validated, so unchanged rows are not checked
					// again.
					CheckIntegrity(insertUpdatePostObject);
					using (OracleSafeAdapter adapter = new OracleSafeAdapter()) {
						adapter.MissingSchemaAction = MissingSchemaAction.Error;
						// Iterates oldPost's real scheme, which WriteObject set to the owner's.
						foreach (PostObjectTable table in oldPost.RealScheme.Tables) {
							try {
								adapter.InsertCommand = GetInsertCommand(transaction, table);
								adapter.UpdateCommand = GetUpdateCommand(transaction, table);
								// Rows added as new run the insert command. Rows that
								// MakeDifferenceTableNew marked as modified run the update
								// command.
								OracleRunner.Update(adapter, insertUpdatePostObject.Content.Tables[table.Name]);
							} catch (Exception ex) {
								// Полный объект - для локализации ошибки нужна Content
								// Дифференциальный объект - для удаления строк из объекта
								throw new BaseException(string.Format("Невозможно обновить в БД объект «{0}», таблица «{1}»", oldPost.Id, table.Name), ex);
							}
							// WriteBLOB reads from the owner's full content, not from the
							// difference object, so BLOBs of unchanged rows are rewritten as well.
							// It sits outside the try because it wraps its own errors.
							WriteBLOB(transaction, table);
						}
					} // using
				}
			}
		}

		/// <summary>
		/// Runs the per-table check on checkedObject, which must carry the owner's id. When the
		/// real scheme is a subset of the full scheme, only its tables are checked, located by name
		/// in the owner's content. Otherwise every content table is checked by index. Any failure
		/// is wrapped in one exception naming the object.
		/// </summary>
		void CheckIntegrity(PostObject checkedObject)
		{
			// Difference objects are created with Owner.Id, so they pass this check.
			if (checkedObject.Id != Owner.Id) {
				throw new ArgumentException("Некорректный ид. Owner.Id=" + Owner.Id.FullName + " arg.ID=" + checkedObject.Id.FullName, "checkedObject");
			}
			try {
				if (Owner.RealScheme.Tables.Count < Owner.Scheme.Tables.Count) {
					for (int i = 0; i < Owner.RealScheme.Tables.Count; i++) {
						// The index comes from the owner's content and is used on checkedObject,
						// so both must have the same table layout, as objects created with the
						// same factory and id do.
						int tableIndex = Owner.Content.Tables.IndexOf(Owner.RealScheme.Tables[i].Name);
						CheckIntegrity(checkedObject.Content.Tables[tableIndex]);
					}
				} else {
					for (int tableIndex = 0; tableIndex < Owner.Content.Tables.Count; tableIndex++) {
						CheckIntegrity(checkedObject.Content.Tables[tableIndex]);
					}
				}
			} catch (Exception ex) {
				throw new BaseException("Объект «" + checkedObject.Id.FullName + "» не прошёл проверку на корректность данных в ключевых полях и не может быть принят", ex);
			}
		}

		/// <summary>
		/// Validates the owner's own content.
		/// </summary>
		public void CheckIntegrity()
		{
			CheckIntegrity(Owner);
		}
		
		
		/// <summary>
		/// Непосредственно запись полей типа BLOB
		/// </summary>
		/// <param name="transaction">Транзакция</param>
		/// <param name="table">Таблица</param>
		protected virtual void WriteBLOB(OracleTransConn transaction, PostObjectTable table)
		{
			if (!table.IsBlob) {
				return;	// В таблице нет полей типа BLOB
			}
			foreach (PostObjectColumn column in table.Columns) {
				if (!column.IsBlob) {
					continue;
				}
				DataTable dataTable = Owner.Content.Tables[table.Name];
				foreach (DataRow dataRow in dataTable.Rows) {
					try {
						object value = dataRow[column.Name];
						// Проверяем присутствие данных
						if (value == null || value == DBNull.Value) {
							// Literal SQL, with the row located by the condition from
							// MakePrimaryKeyWhere.
							string sql = "Update Supermag." + table.Name + " set " + column.Name + " = NULL where " + MakePrimaryKeyWhere(table, dataRow);
							using (OracleSafeCommand command = new OracleSafeCommand(sql, transaction)) {
								command.CommandType = CommandType.Text;
								OracleRunner.ExecuteNonQuery(command);
							}
							continue;
						}
						byte[] data = value as byte[];
						// Only byte[] values are accepted; any other type throws and is wrapped
						// below with the row's key.
						if (data == null) {
							throw new BaseException("Не известный тип данных для представления поля типа BLOB [" + value.GetType().ToString() + "]");
						}
						long size = data.Length;
						// A zero-length array leaves the column as the preceding insert or update
						// wrote it.
						if (size == 0) {
							continue;
						}
						// Работа с данными: инициализация процесса передачи
						string operation = "Supermag.BLOBProcess.BLOBInit";
						using (OracleSafeCommand command = new OracleSafeCommand(operation, transaction)) {
							command.CommandType = CommandType.StoredProcedure;
							// The init call receives the table, the field and the literal key
							// condition that locate the target row.
							command.Parameters.Add("aTable", OracleDbType.Varchar2).Value = table.Name;
							command.Parameters.Add("aField", OracleDbType.Varchar2).Value = column.Name;
							string filter = MakePrimaryKeyWhere(table, dataRow);
							command.Parameters.Add("aCondition", OracleDbType.Varchar2).Value = filter;
							OracleRunner.ExecuteNonQuery(command);
							const int bufferSize = 4000;
							MemoryStream ms = new MemoryStream(data);
							// Передача данных
							int processed = 0;
							// Example: 9000 bytes gives reads of 4000, 4000 and 1000. processed
							// goes 0, 4000, 8000, 12000, and the loop ends.
							while (processed < size) {
								byte[] buffer = new byte[bufferSize];
								int realCount = (int)Math.Min(bufferSize, size - processed);
								int count = ms.Read(buffer, 0, realCount);
								// Размещение записи в буфер
								command.Parameters.Clear();
								// A new 4000-byte buffer is allocated each pass, but the parameter
								// size is set to count, the number of bytes actually read.
								command.Parameters.Add("aBuffer", OracleDbType.Raw, count).Value = buffer;
								command.CommandText = "Supermag.BLOBProcess.BLOBWriteFull";
								OracleRunner.ExecuteNonQuery(command);

								processed += bufferSize;
							}
							// Завершение передачи данных
							command.Parameters.Clear();
							command.CommandText = "Supermag.BLOBProcess.BLOBFlush";
							OracleRunner.ExecuteNonQuery(command);
						}
					} catch (Exception ex) {
						// Builds Name=«value» pairs for the key columns, comma-separated, so the
						// message identifies the row being written.
						string filter = string.Empty;
						foreach (PostObjectColumn pc in table.Columns) {
							if (pc.PrimaryKey > 0) {
								if (filter.Length > 0) {
									filter += ", ";
								}
								filter += pc.Name + "=«" + dataRow[pc.Name].ToString() + "»";
							}
						}
						throw new BaseException(string.Format("Невозможно записать в БД BLOB таблица «{0}», поле «{1}», запись [{2}]", table.Name, column.Name, filter), ex);
					}
				}
			}
		}
		
		/// <summary>
		/// Builds a literal SQL condition over the primary-key columns in scheme order, joined by
		/// "and". Null, DBNull and empty-text values become "is null". Dates, integers, raw bytes
		/// as hex, and char or varchar values are rendered through the Safe helpers. Example: keys
		/// ID=5 and CODE=A give "ID=5 and CODE=" followed by the quoted form of A. A table with no
		/// key columns gives an empty string.
		/// </summary>
		string MakePrimaryKeyWhere(PostObjectTable table, DataRow row)
		{
			StringBuilder filter = new StringBuilder(100);
			for (int i = 0; i < table.Columns.Count; i++) {
				PostObjectColumn pc = table.Columns[i];
				if (pc.PrimaryKey > 0) {
					if (filter.Length > 0) {
						filter.Append(" and ");
					}
					filter.Append(pc.Name);
					object keyValue = row[pc.Name];
					// An empty-text key value is treated the same as null.
					if (keyValue == null || keyValue == DBNull.Value || string.IsNullOrEmpty(keyValue.ToString())) {
						filter.Append(" is null");
					} else {
						try {
							switch (pc.DataType.ParameterCode) {
								case OracleDbType.Date: // Дата
									filter.Append("=");
									filter.Append(Safe.ToSqlDate(Convert.ToDateTime(keyValue)));
									break;
								case OracleDbType.Decimal: // Число
									// Keys with a fractional scale are rejected. Integer keys go
									// through Convert.ToInt32, so a value outside the int range
									// fails and is rewrapped below.
									if (table.Columns[i].NumberScale > 0) {
										throw new InternalException("Неподдерживаемый тип ключевого параметра (нецелый числовой). Таблица «" + table.Name + "»");
									}
									
									filter.Append("=");
									filter.Append(Convert.ToInt32(keyValue).ToString(CultureInfo.InvariantCulture));
									break;
								case OracleDbType.Raw: // BLOB
									filter.Append("='");
									filter.Append(Safe.ToHexString(keyValue as byte[]));
									filter.Append("'");
									break;
								case OracleDbType.Char: // Символьный параметр
								case OracleDbType.Varchar2: // Символьный параметр
									filter.Append("=");
									filter.Append(Safe.ToSqlString(keyValue.ToString()));
									break;
								default:
									throw new InternalException("Неподдерживаемый тип ключевого параметра. Таблица «" + table.Name + "»");
							}
						} catch (Exception ex) {
							throw new InternalException(string.Format("Некорректный ключевой параметр «{0}»=[{1}]. Таблица «{2}»", pc.Name, keyValue, table.Name), ex);
						}
					}
				}
			}
			return filter.ToString();
		}
		
		/// <summary>
		/// Удаление объекта полностью - в обратном порядке таблиц
		/// </summary>
		/// <param name="transaction">Транзакция</param>
		protected virtual void DeleteExistingObject(OracleTransConn transaction)
		{
			for (int i = Owner.RealScheme.Tables.Count - 1; i >= 0; i--) {
				PostObjectTable table = Owner.RealScheme.Tables[i];
				// Удаление
				string sql = "Delete from Supermag." + table.Name + GetWhereStatement(table);
				OracleRunner.ExecuteNonQuery(sql, transaction);
			}
		}
		
		/// <summary>
		/// Шаблон фильтра по первичному ключу таблицы
		/// </summary>
		/// <param name="table">Таблица</param>
		/// <returns>Строка, темплейт по {n} на каждый ключевой параметр</returns>
		protected static string PrimaryKeyFilterTemplate(DataTable table)
		{
			StringBuilder filter = new StringBuilder(64);
			for (int i = 0; i < table.PrimaryKey.Length; i++) {
				if (i > 0) {
					filter.Append(" and ");
				}
				filter.Append(table.PrimaryKey[i].ColumnName);
				filter.Append("={");
				filter.Append(i.ToString(CultureInfo.InvariantCulture));
				filter.Append("}");
			}
			return filter.ToString();
		}

		/// <summary>
		/// Формирование 2-го объекта из строк вставленных полей/колонок/таблиц объекта
		/// </summary>
		/// <param name="oldPost">c объекта из базы</param>
		/// <returns>объект, содержащий  добавленные/обновленные строки</returns>
		protected virtual PostObject MakeDifferenceObjectNew(PostObject oldPost)
		{
			PostObject difference = null;
			try {
				bool hasDifferences = false;
				if (Owner.RealScheme.Tables.Count < Owner.Scheme.Tables.Count) {
					for (int i = 0; i < Owner.RealScheme.Tables.Count; i++) {
						int tableIndex = Owner.Content.Tables.IndexOf(Owner.RealScheme.Tables[i].Name);
						hasDifferences |= MakeDifferenceTableNew(Owner.Content.Tables[tableIndex], oldPost.Content.Tables[tableIndex], ref difference, tableIndex, Owner.RealScheme.Tables[i].Columns);
					}
				} else {
					for (int tableIndex = 0; tableIndex < Owner.Content.Tables.Count; tableIndex++) {
						// In this branch the content index and the real-scheme index are used
						// interchangeably, which requires both to list the tables in the same
						// order.
						hasDifferences |= MakeDifferenceTableNew(Owner.Content.Tables[tableIndex], oldPost.Content.Tables[tableIndex], ref difference, tableIndex, Owner.RealScheme.Tables[tableIndex].Columns);
					}
				}
				if (hasDifferences) {
					return difference;
				}
				if (difference != null) {
					difference.Dispose();
				}
				return null;
			} catch {
				if (difference != null) {
					difference.Dispose();
				}
				throw;
			}
		}
		
		/// <summary>
		/// Формирование 2-го объекта из строк удаленных полей/колонок/таблиц объекта
		/// </summary>
		/// <param name="oldPost">Объект</param>
		/// <returns>дифференциальный объект, содержащий удаленные строки</returns>
		protected virtual PostObject MakeDifferenceObjectOld(PostObject oldPost)
		{
			PostObject difference = null;
			try {
				bool hasDifferences = false;
				if (Owner.RealScheme.Tables.Count < Owner.Scheme.Tables.Count) {
					// Главное удаление происходит в обратном порядке
					for (int i = Owner.RealScheme.Tables.Count - 1; i >= 0; i--) {
						int tableIndex = Owner.Content.Tables.IndexOf(Owner.RealScheme.Tables[i].Name);
						hasDifferences |= MakeDifferenceTableOld(Owner.Content.Tables[tableIndex], oldPost.Content.Tables[tableIndex], ref difference, tableIndex);
					}
				} else {
					// Главное удаление происходит в обратном порядке
					for (int tableIndex = Owner.Content.Tables.Count - 1; tableIndex >= 0; tableIndex--) {
						hasDifferences |= MakeDifferenceTableOld(Owner.Content.Tables[tableIndex], oldPost.Content.Tables[tableIndex], ref difference, tableIndex);
					}
				}
				if (hasDifferences) {
					return difference;
				}
				if (difference != null) {
					difference.Dispose();
				}
				return null;
			} catch {
				if (difference != null) {
					difference.Dispose();
				}
				throw;
			}
		}

		/// <summary>
		/// Формирование 2-го объекта из строк вставленных/модифицированных полей/колонок/таблиц объекта
		/// </summary>
		/// <param name="ownerTable">Первая таблица</param>
		/// <param name="oldTable">Вторая таблица</param>
		/// <param name="differenceObject">Не созданный(null) дифференциальный объект, содержит объект дифференций с объектами новыми/обновленными</param>
		/// <param name="differenceTableIndex">Индекс элемента Content.Tables в необходимом объекте differenceObject</param>
		/// <param name="columns">Список колонок</param>
		/// <returns>true - найдены вставленные/обновленные строки</returns>
		protected bool MakeDifferenceTableNew(DataTable ownerTable, DataTable oldTable, ref PostObject differenceObject, int differenceTableIndex, System.Collections.ObjectModel.ReadOnlyCollection<PostObjectColumn> columns)
		{
			bool hasDifferences = false;
			int[] columnListFirstTable;
			// When the scheme lists fewer columns than the data table has, columns are compared
			// through an index map built by name. Otherwise the map stays null and every column is
			// compared by position.
			if (columns.Count != ownerTable.Columns.Count) {
				columnListFirstTable = new int[columns.Count];
				for (int i = 0; i < columns.Count; i++) {
					columnListFirstTable[i] = ownerTable.Columns.IndexOf(columns[i].Name);
				}
			} else {
				columnListFirstTable = null;
			}
			// oldTable must have a primary key for the lookup.
			FindRow find = new FindRow(oldTable);
			foreach (DataRow row in ownerTable.Rows) {
				if (row.RowState != DataRowState.Deleted) {
					DataRow oldRow = find.Find(row);
					if (oldRow == null) {
						// Нет нужной строки во втором объекте
						if (differenceObject == null) {
							differenceObject = new PostObject(Factory, Owner.Id);
						}
						DataTable difTable = differenceObject.Content.Tables[differenceTableIndex];
						// Adding an object array creates the row in Added state.
						difTable.Rows.Add(row.ItemArray);
						hasDifferences = true;
					} else if (!CompareRows(oldRow, row, columnListFirstTable, oldTable.PrimaryKey.Length)) {
						// Нужная строка есть во 2-м объекте, строки различаются
						if (differenceObject == null) {
							differenceObject = new PostObject(Factory, Owner.Id);
						}
						DataTable difTable = differenceObject.Content.Tables[differenceTableIndex];
						DataRow difRow = difTable.Rows.Add(row.ItemArray);
						// AcceptChanges turns the new row into an existing one, and the empty
						// BeginEdit/EndEdit pair then marks it as modified.
						difRow.AcceptChanges();
						difRow.BeginEdit();
						difRow.EndEdit();
						hasDifferences = true;
					} else {
						// Нужная строка есть во 2-м объекте, строки совпадают
					}
				}
			}
			return hasDifferences;
		}

		/// <summary>
		/// Формирование 2-го объекта из строк удаленных полей/колонок/таблиц объекта
		/// </summary>
		/// <param name="ownerTable">Первая таблица</param>
		/// <param name="oldTable">Вторая таблица</param>
		/// <param name="differenceObject">Не созданный(null) дифференциальный объект, содержит объект дифференций с удаленными объектами</param>
		/// <param name="differenceTableIndex">Индекс элемента Content.Tables в необходимом объекте differenceObject, для удаления</param>
		/// <returns>true - найдены удаленные строки</returns>
		protected bool MakeDifferenceTableOld(DataTable ownerTable, DataTable oldTable, ref PostObject differenceObject, int differenceTableIndex)
		{
			// Every oldTable row whose key is absent from the owner table is copied to the
			// difference table and marked deleted, with its key values kept for the delete
			// command. Returns true if at least one such row was found.
			bool hasDifferences = false;
			FindRow find = new FindRow(ownerTable);
			foreach (DataRow oldRow in oldTable.Rows) {
				if (find.Find(oldRow) == null) {
					if (differenceObject == null) {
						differenceObject = new PostObject(Factory, Owner.Id);
					}
					DataTable difOldTable = differenceObject.Content.Tables[differenceTableIndex];
					// Если пересоздавать объект и принимать из других источников вместо обновления
					// То надо учитывать целостность колонок принимаемого объекта (для пустых записей) перед удалением применять
					DataRow delRow = difOldTable.Rows.Add(oldRow.ItemArray);
					// Without AcceptChanges, Delete on an Added row would remove it from the table
					// outright instead of leaving it in Deleted state.
					delRow.AcceptChanges();
					delRow.Delete();
					hasDifferences = true;
				}
			}
			return hasDifferences;
		}
		
		
		/// <summary>
		/// Finds rows of one table by the primary-key values taken from a row of another table,
		/// matching key columns by name. The searched table must have a primary key, and the
		/// searching row must contain columns with the same names.
		/// </summary>
		protected class FindRow
		{
			// Этот объект построен на потокозависимом коде.
			// Для оптимизации фикстрованные значения были сделаны полями.
			object[] findRowPkValues;
			DataTable findRowTable;
			
			public FindRow(DataTable table)
			{
				if (table == null) {
					throw new ArgumentNullException("table");
				}
				findRowTable = table;
				findRowPkValues = new object[table.PrimaryKey.Length];
			}
			
			public DataRow Find(DataRow findingRow)
			{
				for (int i = 0; i < findRowTable.PrimaryKey.Length; i++) {
					findRowPkValues[i] = findingRow[findRowTable.PrimaryKey[i].ColumnName];
				}
				// Rows.Find returns null when no row has that key.
				return findRowTable.Rows.Find(findRowPkValues);
			}
		}

		/// <summary>
		/// Сравнение двух строк таблиц часть полей
		/// </summary>
		/// <param name="firstRow">Первая строка</param>
		/// <param name="secondRow">Вторая строка</param>
		/// <param name="columns">Список индексов, NULL - без дополнительных условий</param>
		/// <param name="primaryKeyCount">Число полей первичного ключа, не участвующих в сравнении</param>
		/// <returns>true - строки совпадают</returns>
		protected static bool CompareRows(DataRow firstRow, DataRow secondRow, int[] columns, int primaryKeyCount)
		{
			if (columns == null) {
				for (int i = primaryKeyCount; i < firstRow.ItemArray.Length; i++) {
					if (!CompareFields(firstRow[i], secondRow[i])) {
						return false;
					}
				}
			} else {
				for (int j = primaryKeyCount; j < columns.Length; j++) {
					int i = columns[j];
					if (!CompareFields(firstRow[i], secondRow[i])) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Сравнение объектов, полученных из поля Field строки DataRow
		/// </summary>
		/// <param name="firstField">Первый объект</param>
		/// <param name="secondField">Второй объект</param>
		/// <returns>true =  поля равны, false = не равны</returns>
		protected static bool CompareFields(object firstField, object secondField)
		{
			if (!Object.Equals(firstField, secondField)) {
				// Сравнение массивов
				Array firstArray = firstField as Array;
				if (firstArray != null) {
					Array secondArray = secondField as Array;
					if (secondArray != null) {
						if (firstArray.Length != secondArray.Length) {
							return false;
						}
						if (firstArray.Rank != secondArray.Rank) {
							return false;
						}
						System.Collections.IEnumerator eFirst = firstArray.GetEnumerator();
						System.Collections.IEnumerator eSecond = secondArray.GetEnumerator();
						while (eFirst.MoveNext()) {
							if (!eSecond.MoveNext()) {
								return false;
							}
							object oFirst = eFirst.Current;
							object oSecond = eSecond.Current;
							if (!Object.Equals(oFirst, oSecond)) {
								return false;
							}
						}
						return true;
					}
				}
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Example: columns A and B on table T give "Select A,B from" the fixed schema prefix plus
		/// T. A table with no scheme columns throws.
		/// </summary>
		protected virtual string GetSelectStatement(PostObjectTable table)
		{
			StringBuilder sql = new StringBuilder(1000);
			bool needComma = false;
			foreach (PostObjectColumn column in table.Columns) {
				if (!needComma) {
					needComma = true;
					sql.Append("Select ");
				} else {
					sql.Append(",");
				}
				sql.Append(column.Name);
			}
			if (!needComma) {
				throw new InternalException("Не задана структура таблицы «" + table.Name + "»");
			}
			sql.Append(" from Supermag.");
			sql.Append(table.Name);
			return sql.ToString();
		}
		
		/// <summary>
		/// The subclass WHERE suffix is appended directly to the select statement.
		/// </summary>
		protected virtual OracleSafeCommand GetSelectCommand(OracleTransConn connection, PostObjectTable table)
		{
			string statement = GetSelectStatement(table) + GetWhereStatement(table);
			return connection.CreateCommand(statement);
		}
		
		protected virtual OracleSafeCommand GetSelectGroupCommand(OracleTransConn connection, PostObjectTable table, ICollection<string> objectIds)
		{
			string statement = GetSelectStatement(table) + GetWhereGroupStatement(table, objectIds);
			return connection.CreateCommand(statement);
		}
		
		/// <summary>
		/// Создание команды для вставки записи
		/// </summary>
		/// <param name="connection">Транзакция</param>
		/// <param name="table">Таблица</param>
		/// <returns>Команда на вставку записи</returns>
		protected virtual OracleSafeCommand GetInsertCommand(OracleTransConn connection, PostObjectTable table)
		{
			OracleSafeCommand command = connection.CreateCommand(null);
			StringBuilder fields = new StringBuilder(500);
			StringBuilder values = new StringBuilder(500);
			bool needComma = false;
			foreach (PostObjectColumn column in table.Columns) {
				if (!needComma) {
					needComma = true;
					fields.Append("Insert into Supermag.");
					fields.Append(table.Name);
					fields.Append("(");
					values.Append(") values(");
				} else {
					fields.Append(",");
					values.Append(",");
				}
				fields.Append(column.Name);
				values.Append(":p");
				values.Append(column.Name);
				command.Parameters.Add("p" + column.Name, column.DataType.ParameterCode, column.Length, column.Name);
			}
			values.Append(")");
			if (!needComma) {
				throw new InternalException("Не задана структура таблицы «" + table.Name + "»");
			}
			command.CommandText = fields.ToString() + values.ToString();
			return command;
		}

		/// <summary>
		/// Создание команды для удаления записи
		/// </summary>
		/// <param name="connection">Транзакция</param>
		/// <param name="table">Таблица</param>
		/// <returns>Команда на удаление записи</returns>
		protected virtual OracleSafeCommand GetDeleteCommand(OracleTransConn connection, PostObjectTable table)
		{
			StringBuilder sql = new StringBuilder(100);
			sql.Append("Delete from Supermag.");
			sql.Append(table.Name);
			sql.Append(" where ");

			bool needAnd = false;
			OracleSafeCommand command = connection.CreateCommand(null);
			foreach (PostObjectColumn column in table.Columns) {
				if (column.PrimaryKey <= 0) {
					continue;
				}
				string pName = "p" + column.Name;
				if (!needAnd) {
					needAnd = true;
				} else {
					sql.Append(" and ");
				}
				if (column.NotNull) {
					sql.Append(column.Name);
					sql.Append("=:");
					sql.Append(pName);
				} else {
					sql.Append("((");
					sql.Append(column.Name);
					sql.Append("=:");
					sql.Append(pName);
					sql.Append(" and :");
					sql.Append(pName);
					sql.Append(" IS NOT NULL) or (");
					sql.Append(column.Name);
					sql.Append(" IS NULL and :");
					sql.Append(pName);
					sql.Append(" IS NULL))");
				}
				// Only key columns get parameters. In the null-safe form the same named parameter
				// is referenced three times.
				command.Parameters.Add("p" + column.Name, column.DataType.ParameterCode, column.Length, column.Name);
			}
			command.CommandText = sql.ToString();
			return command;
		}

		/// <summary>
		/// Создание команды для обновления записи
		/// </summary>
		/// <param name="connection">Транзакция</param>
		/// <param name="table">Таблица</param>
		/// <returns>Команда на обновления записи</returns>
		protected virtual OracleSafeCommand GetUpdateCommand(OracleTransConn connection, PostObjectTable table)
		{
			StringBuilder sqlSet = new StringBuilder(100);
			StringBuilder sqlWhere = new StringBuilder(100);
			sqlSet.Append("Update Supermag.");
			sqlSet.Append(table.Name);
			sqlSet.Append(" set ");

			sqlWhere.Append(" where ");
			bool needSet = true;
			bool needWhere = true;
			OracleSafeCommand command = connection.CreateCommand(null);
			foreach (PostObjectColumn column in table.Columns) {
				string pName = "p" + column.Name;
				if (column.PrimaryKey > 0) {
					if (needWhere) {
						needWhere = false;
					} else {
						sqlWhere.Append(" and ");
					}
					if (column.NotNull) {
						sqlWhere.Append(column.Name);
						sqlWhere.Append("=:");
						sqlWhere.Append(pName);
					} else {
						sqlWhere.Append("((");
						sqlWhere.Append(column.Name);
						sqlWhere.Append("=:");
						sqlWhere.Append(pName);
						sqlWhere.Append(" and :");
						sqlWhere.Append(pName);
						sqlWhere.Append(" IS NOT NULL) or (");
						sqlWhere.Append(column.Name);
						sqlWhere.Append(" IS NULL and :");
						sqlWhere.Append(pName);
						sqlWhere.Append(" IS NULL))");
					}
				} else {
					if (needSet) {
						needSet = false;
					} else {
						sqlSet.Append(",");
					}
					sqlSet.Append(column.Name);
					sqlSet.Append("=:");
					sqlSet.Append(pName);
				}
				command.Parameters.Add("p" + column.Name, column.DataType.ParameterCode, column.Length, column.Name);
			}
			command.CommandText = sqlSet.ToString() + sqlWhere.ToString();
			return command;
		}
	}
}
