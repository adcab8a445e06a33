/*
 * Executes a command request instead of storing data. The object id is split into key parts, and
 * the first part names the command. WriteObject first confirms through ReadObject that the command
 * is known, then calls the exec procedure in a transaction. If no commentary is given, it also
 * forwards the request. After the period-close remote truncation command, a LockObject call is
 * made whether or not execution succeeded.
 */
using System;
using System.Data;
using Britevex.Core;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;
using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта типа "запрос на выполнение действия"
	/// </summary>
	public class PostObjectRequestAdapter : PostObjectOneFieldKeyAdapter
	{
		public PostObjectRequestAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
			// '&' is assigned as the separator before LoadArrayID is called here.
			SeparatorID = '&';
			LoadArrayID();
		}

		#region PostObjectAdapter members

		public override void WriteObject(OracleTransConn connection, PostObject originalByType)
		{
			// определить, есть ли такой запрос в БД, и если нет
			PostObject oldPost = new PostObject(Factory, Owner.Id);
			// An unknown command fails with InternalException, naming key part 0, before any
			// transaction is opened.
			if (!ReadObject(connection, oldPost))
				throw new InternalException("В базе не предусмотрено выполнение команды " + GetKeyValueFromID(0));

			using (OracleSafeTransaction transaction = new OracleSafeTransaction(connection))
			{
				string procName = "Supermag.SMPostExecRequest";
				string procKey = GetKeyValueFromID(0);
				try
				{
					using (OracleSafeCommand oCMD = connection.CreateCommand(procName))
					{
						oCMD.CommandType = System.Data.CommandType.StoredProcedure;
						oCMD.Parameters.Add("rqProcName", OracleDbType.Varchar2).Value = procKey;
						oCMD.Parameters.Add("rqParam", OracleDbType.Varchar2).Value = Owner.Info.ParamStr;
						// An empty commentary is sent as DBNull rather than an empty string.
						oCMD.Parameters.Add("rqTarget", OracleDbType.Varchar2).Value = (Owner.Info.Commentary.Length == 0) ? DBNull.Value : (object)Owner.Info.Commentary;
						oCMD.ExecuteNonQuery();

						// The command object is reused for the forward call. Clearing the
						// parameters first keeps the exec bindings from carrying over, and pInt
						// and pTransMode are fixed at 0.
						if (Owner.Info.Commentary.Length == 0)
						{
							procName = "Supermag.SMPostForward";
							oCMD.CommandText = procName;
							oCMD.Parameters.Clear();
							oCMD.Parameters.Add("srcDb", OracleDbType.Decimal).Value = (decimal)Owner.Info.SourceDBId;
							oCMD.Parameters.Add("oType", OracleDbType.Varchar2).Value = Owner.Id.ObjectType;
							oCMD.Parameters.Add("oID", OracleDbType.Varchar2).Value = Owner.Id.ObjectId;
							oCMD.Parameters.Add("pInt", OracleDbType.Int32).Value = 0;
							oCMD.Parameters.Add("pStr", OracleDbType.Varchar2).Value = Owner.Info.ParamStr;
							oCMD.Parameters.Add("pTransMode", OracleDbType.Int32).Value = 0;
							oCMD.Parameters.Add("pComment", OracleDbType.Varchar2).Value = (Owner.Info.Commentary.Length == 0) ? DBNull.Value : (object)Owner.Info.Commentary;
							oCMD.ExecuteNonQuery();
						}
					}
				}
				finally
				{
					// Being in the finally block, this runs even when execution threw. Its own
					// errors are discarded so that the original exception propagates.
					if (procKey == "PClose.RemoteTruncation")
					{ // после выполнения дальнейшие работы над периодом производить запрещено
						try
						{
							using (OracleSafeCommand oCMD = connection.CreateCommand(@"Supermag.Core.LockObject"))
							{
								oCMD.CommandType = System.Data.CommandType.StoredProcedure;
								oCMD.Parameters.Add("fLock", OracleDbType.Char).Value = "0";
								oCMD.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = "LK";
								oCMD.Parameters.Add("pObjID", OracleDbType.Varchar2).Value = "System.CPeriod";
								oCMD.ExecuteNonQuery();
							}
						}
						catch (Exception) { }
					}
				}
				// Commit happens only if nothing threw; otherwise the transaction is disposed
				// without committing.
				transaction.Commit();
			}
		}

		#endregion
	}
}
