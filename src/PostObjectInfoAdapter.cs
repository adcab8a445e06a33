/*
 * Serves request-only objects whose content is produced by a stored procedure named after the
 * object id. IsAdmittance always throws and CheckPostAction lets through only Request, so objects
 * of this kind can be read and sent on but never accepted. No SQL select is built, which is why
 * the where, filter and group clauses are empty. ReadObject calls the procedure within its own
 * transaction and copies the returned ref cursor into the single content table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post
{
	public class PostObjectInfoAdapter : PostObjectAdapter
	{
		public PostObjectInfoAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}
		public override bool IsAdmittance(OracleTransConn connection)
		{
			// The object type's display name is looked up through the connection to build the
			// message.
			throw new BaseException(string.Format(CultureInfo.InvariantCulture,
				"Объект типа «{0}» запрещён к приёму в Супермаг, и предназначен только для отсылки в сторонние системы",
				ObjectTypeHelper.GetName(connection, Owner.Id.ObjectType)));
		}
		protected override string GetWhereStatement(PostObjectTable table)
		{
			return string.Empty;
		}
		protected override string GetFilterStatement(PostObjectTable table)
		{
			return string.Empty;
		}
		protected override string GetWhereGroupStatement(PostObjectTable table, ICollection<string> objectIds)
		{
			return string.Empty;
		}

		protected override bool ReadObject(OracleTransConn connection, PostObject post)
		{
			int numTable = post.Content.Tables.Count;
			// Exactly one content table is allowed. Zero or several throw before the database is
			// touched.
			if (1 != numTable)
				throw new BaseException(string.Format("Ошибка описания объекта «{0}»: таблица должа быть одна", post.Id));
			using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
			{
				// The procedure name is the object id under the same schema prefix as the other
				// calls, so the id itself picks the procedure that runs.
				using (OracleSafeCommand command = connection.CreateCommand("Supermag." + post.Id.ObjectId))
				{
					command.CommandType = CommandType.StoredProcedure;
					OracleSafeParameter parameter = new OracleSafeParameter("pResult", OracleDbType.RefCursor);
					// The cursor is registered as the return value, so the procedure is called as
					// a function that returns a cursor.
					parameter.Direction = System.Data.ParameterDirection.ReturnValue;
					command.Parameters.Add(parameter);
					// Each dictionary entry becomes a Varchar2 input named by its key. A null or
					// empty dictionary adds no inputs.
					if (post.Info.ParamsDictionary != null && post.Info.ParamsDictionary.Count > 0)
					{
						foreach (string key in post.Info.ParamsDictionary.Keys)
							command.Parameters.Add(key, OracleDbType.Varchar2).Value = post.Info.ParamsDictionary[key];
					}
					command.ExecuteNonQuery();
					using (Oracle.ManagedDataAccess.Types.OracleRefCursor cursor = (Oracle.ManagedDataAccess.Types.OracleRefCursor)parameter.Value)
					{
						using (OracleSafeReader reader = OracleRunner.ExecuteSafeReader(cursor.GetDataReader(), command))
						{
							// Rows are appended to the existing table, and columns are read from
							// the cursor by the table's own column names.
							DataTable dataTable = post.Content.Tables[0];
							while (reader.Read())
							{
								DataRow dataRow = dataTable.NewRow();
								foreach (DataColumn column in dataTable.Columns)
								{
									object value = reader.GetValue(column.ColumnName);
									if (column.ColumnName.Equals("AltName1", StringComparison.InvariantCultureIgnoreCase) ||
										column.ColumnName.Equals("AltName2", StringComparison.InvariantCultureIgnoreCase))
									{
										// AltName1 and AltName2 arriving as raw bytes are decoded
										// as UTF-16 (Encoding.Unicode). Values of any other type
										// are stored as they come.
										if (value is byte[])
										{
											value = System.Text.Encoding.Unicode.GetString((byte[])value);
										}
									}
									dataRow[column] = value;
								}
								dataTable.Rows.Add(dataRow);
							}
						}
					}
				}
				transaction.Commit();
			}

			// Reaching this point means the read succeeded; every failure surfaces as an
			// exception, never as false.
			return true;
		}

		protected override void CheckIntegrity(System.Data.DataTable table)
		{
		}

		protected override void CheckPostAction(PostObject post)
		{
			PostAction action = post.Info.Action;
			if (action == PostAction.Request)
				return;
			throw new BaseException(string.Format(
				"Недопустимая операция PostAction.{0} над почтовым объектом «{1}»", post.Info.Action.ToString(), post.Id.ToString()));
		}
	}
}
