using System;
using System.Data;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;
using Britevex.Server;

namespace Britevex.Post
{
	/// <summary>
	/// обработка почтового объекта массивного удаления
	/// </summary>
	class PostObjectArrayAdapter : PostObjectOneFieldKeyAdapter
	{

		public PostObjectArrayAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}

		/// <summary>
		/// The session table is filled first because the base read selects from it.
		/// </summary>
		protected override bool ReadObject(OracleTransConn connection, PostObject post)
		{
			FillTemporaryData(connection, post);
			base.ReadObject(connection, post);
			return true;
		}

        /// <summary>
        /// загрузка данных в таблицу рабочей сессии
        /// </summary>
        /// <param name="post"></param>
        protected virtual void FillTemporaryData(OracleTransConn connection, PostObject post)
		{
			using (OracleSafeCommand objectCmd = connection.CreateCommand("Zentemex.SMPostLoadObjArray"))
			{
				try
				{
					objectCmd.CommandType = CommandType.StoredProcedure;

					// в качестве типа объекта у массивного удаления  stRow.Id.ObjectType. собственно в позиции 0 в массиве ID этот тип и указан 
					objectCmd.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = GetKeyValueFromID(0);

					// в парамсах лежит строка - фильтр для массового удаления. собственно пусть она там и лежит
					objectCmd.Parameters.Add("pWhere", OracleDbType.Varchar2).Value = Owner.Info.ParamStr.Length == 0 ? Convert.DBNull : Owner.Info.ParamStr;

					objectCmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					throw new BaseException(string.Format("Невозможно прочесть из БД объект «{0}»",post.Id),ex);
				}
			}
		}

		/// <summary>
		/// Записать подготовленный объект в БД
		/// </summary>
		public override void WriteObject(OracleTransConn connection, PostObject originalByType)
		{
            // Only a normal write is allowed, because this object exists to compute deletions.
            if (Owner.Info.Action != PostAction.Normal)
            {
                throw new InternalException("Недопустимая операция над объектом '" + Owner.Id.ObjectType + "'. Разрешен только PostAction.Normal.");
            }

			// Reads the current set into a separate object. Every stored row without a match in
			// the incoming content is deleted as its own Delete object, with its own adapter and
			// lock.
			PostObject rowPost = new PostObject(Factory, Owner.Id);
			ReadObject(connection, rowPost);
			FindRow rowFinder = new FindRow(Owner.Content.Tables[0]);
			foreach (DataRow row in rowPost.Content.Tables[0].Rows)
			{
				// если данная строка не пришла, значит ее надо удалить
				if (rowFinder.Find(row) == null)
				{
					string objectType = GetKeyValueFromID(0);
					string objectId = row["ObjID"].ToString();

					var deleteId = new Britevex.Core.ZentemexObject(objectType, objectId);

					using (PostObject deletePost = new PostObject(Factory, deleteId))
					{
						deletePost.Info = Owner.Info.Copy();
						// The filter is cleared so that the delete object does not carry the
						// bulk-delete filter.
						deletePost.Info.ParamStr = "";
						deletePost.Info.Action = PostAction.Delete;

						PostObjectAdapter deleteAdapter = PostObjectAdapterFactory.CreateAdapter(Factory, deletePost);

						// lock сохраняемый объект
                        using (var deleteLock = new LockObject(connection, deletePost.Id))
						{
							deleteAdapter.WriteObject(connection, originalByType);
						}
					}
				}
			}
		}
	
		/// <summary>
		/// Получить WHERE-часть sql-оператора, чтобы найти данный объект в БД
		/// </summary>
		protected override string GetWhereStatement(PostObjectTable table)
		{
			// Собственно на удаление никаких условий не будет. Поскольку в полном фильтре будет ТОЛЬКО activeFilter
			return String.Empty;
		}
			
		/// <summary>
		/// Integrity is not checked, because the rows come from the filter and not from this
		/// object's id.
		/// </summary>
		protected override void CheckIntegrity(DataTable table)
		{
		}
	}
}
