using System;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;
using Britevex.Server;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта типа "Акт сверки с метками"
	/// </summary>
	public class PostObjectDocACAdapter : PostObjectDocumentAdapter
	{
		public PostObjectDocACAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}

		/// <summary>
		/// Выполняет действия перед записью документа в БД
		/// </summary>
		/// <param name="transaction">Открытая транзакция</param>
		protected override void BeginUpdateDoc(OracleTransConn transaction)
		{
			// В действующей версии документа (Documents) серверная процедура записи сверки
			// крутит в цикле и выполняет UPDATE. Если в это время из выгрузки поступает 
			// запись с тем же ID, то начинается гонка и на с/с происходит дедлок.
			// Поэтому мы перед запуском главной транзакции переводим документ в статус редактируемого, 
			// чтобы гарантированно удалить старую версию.
			string cmdText = "Supermag.SMPostBeginUpdateAct";
			// Sets the document's state before base.BeginUpdateDoc runs, so the stored procedure
			// sees the incoming state rather than the old one.
			using (OracleSafeCommand com = new OracleSafeCommand(cmdText, transaction))
			{
				com.CommandType = System.Data.CommandType.StoredProcedure;
				com.Parameters.Add("pSrcDb", OracleDbType.Decimal).Value = (decimal)Owner.Info.SourceDBId;
				com.Parameters.Add("pType", OracleDbType.Varchar2).Value = Owner.Id.ObjectType;
				com.Parameters.Add("pID", OracleDbType.Varchar2).Value = Owner.Id.ObjectId;
				string state;
				// A Delete action sends state -1, its content is not read; any other action takes
				// DocState from the first SMDOCUMENTS row.
				if (Owner.Info.Action == PostAction.Delete)
					state = DOCSTATE_INVALID.ToString();
				else
					state = Owner.Content.Tables["SMDOCUMENTS"].Rows[0]["DocState"].ToString();

				string isAutoBlock = "0";
				// The auto-block flag is read only for documents arriving in the Done state;
				// otherwise it stays "0".
				if (state == DocState.Done.ToString())
				{
					foreach (System.Data.DataRow row in Owner.Content.Tables["SMDOCPROPS"].Rows)
					{
						// Only the first System.AutoBlockAC property counts; later duplicates are
						// ignored.
						if (row["PARAMNAME"].ToString() == "System.AutoBlockAC")
						{
							isAutoBlock = row["PARAMVALUE"].ToString();
							break;
						}
					}
				}
				com.Parameters.Add("pNewState", OracleDbType.Int32).Value = state;
				com.Parameters.Add("pIsAutoBlock", OracleDbType.Char).Value = isAutoBlock;

				OracleRunner.ExecuteNonQuery(com);
			}
			base.BeginUpdateDoc(transaction);
		}
	}
}
