using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using Oracle.ManagedDataAccess.Client;

using Britevex.Core;
using Britevex.Server.Database;
using Britevex.Objects;

namespace Britevex.Post
{
    /// <summary>
    /// Документ на сервере
    /// </summary>
    public class PostObjectDocumentAdapter: PostObjectAdapter
    {
        /// <summary>
        /// Статус документа, означающий, что документ не найден в БД
        /// </summary>
        protected const int DOCSTATE_INVALID = -1;

        /// <summary>
        /// Сохраненная дата документа до загрузки почтового документа в базу
        /// </summary>
        protected DateTime oldDocDate;

        /// <summary>
        /// Старый статус документов для аннулирования
        /// </summary>
        protected int oldDocState = DOCSTATE_INVALID;

        /// <summary>
        /// Сохраненная сумма до загрузки почтового документа в базу
        /// </summary>
        protected decimal oldTotalSum;

        /// <summary>
        /// Конструктор адаптера для документа
        /// </summary>
        /// <param name="factory">Ссылка на фабрику</param>
        /// <param name="owner">Ссылка на объект владелец(в схеме которого находится)</param>
        public PostObjectDocumentAdapter(PostObjectSchemeFactory factory, PostObject owner)
            : base(factory, owner)
        {
        }

        /// <summary>
        /// Вернуть отфильтрованный запрос для загрузки из базы данного объекта
        /// </summary>
        /// <param name="table"> Ссылка на описатель таблицы для запроса</param>
        /// <returns></returns>
        protected override string GetWhereStatement(PostObjectTable table)
        {
            // Column 1 of a document table is taken to hold the document type and column 0 the
            // document id; the filter matches both, so only one document's rows are read.
            StringBuilder sql = new StringBuilder(100);
            sql.Append(" where ");
            sql.Append(table.Columns[1].Name);
            sql.Append("=");
            sql.Append(Safe.ToSqlString(Owner.Id.ObjectType));
            sql.Append(" and ");
            sql.Append(table.Columns[0].Name);
            sql.Append("=");
            sql.Append(Safe.ToSqlString(Owner.Id.ObjectId));

            return sql.ToString();
        }

        /// <summary>
        /// Вернуть отфильтрованный запрос для загрузки из дампа данного объекта
        /// </summary>
        /// <param name="table"> Ссылка на описатель таблицы для запроса</param>
        /// <returns></returns>
        protected override string GetFilterStatement(PostObjectTable table)
        {
            // This builds the same filter as GetWhereStatement, but it is for a
            // DataTable.Select-style expression, so it has no "where" keyword and quotes values in
            // the .NET style.
            StringBuilder sql = new StringBuilder(100);
            sql.Append(table.Columns[1].Name);
            sql.Append("=");
            sql.Append(Safe.ToDotNetSqlString(Owner.Id.ObjectType));
            sql.Append(" and ");
            sql.Append(table.Columns[0].Name);
            sql.Append("=");
            sql.Append(Safe.ToDotNetSqlString(Owner.Id.ObjectId));
            return sql.ToString();
        }

        /// <summary>
        /// Заполнить отфильтрованный запрос для загрузки из базы группы с одинаковыми объектами.
        /// Фильтр ставится по объектному идентификатору(первичному ключу) документа
        /// </summary>
        /// <param name="table"> Ссылка на описатель таблицы для запроса</param>
        /// <param name="objectIds">Ссылка на список идентификаторов объекта(первичных ключей)</param>
        /// <returns></returns>
        protected override string GetWhereGroupStatement(PostObjectTable table, ICollection<string> objectIds)
        {
            // Type equality plus an IN list over column 0 lets one query read a whole group of
            // documents of the same type.
            StringBuilder sql = new StringBuilder(100);
            sql.Append(" where ");
            sql.Append(table.Columns[1].Name);
            sql.Append("=");
            sql.Append(Safe.ToSqlString(Owner.Id.ObjectType));
            sql.Append(" and ");
            return sql.ToString() + Safe.CreateInStatement(table.Columns[0].Name, objectIds);
        }

        /// <summary>
        /// Проверить содержимое таблиц объекта перед добавлением в базу
        /// </summary>
        /// <param name="table">Ссылка на объект таблицы</param>
        protected override void CheckIntegrity(DataTable table)
        {
            // Each row must carry this document's id in column 0 and its type in column 1. The
            // first mismatch throws, and the table is then not written.
            foreach (DataRow dr in table.Rows)
            {
                if (!Owner.Id.ObjectId.Equals(dr[0].ToString(), StringComparison.Ordinal))
                    throw new BaseException("Объект «" + Owner.Id.FullName + "» в таблице " +
                        table.TableName + " содержит в поле " + table.Columns[0].ColumnName +
                        " значение «" + dr[0].ToString() + "» вместо ожидаемого «" +
                        Owner.Id.ObjectId + "»");
                if (!Owner.Id.ObjectType.Equals(dr[1].ToString(), StringComparison.Ordinal))
                    throw new BaseException("Объект «" + Owner.Id.FullName + "» в таблице " +
                        table.TableName + " содержит в поле " + table.Columns[1].ColumnName +
                        " значение «" + dr[1].ToString() + "» вместо ожидаемого «" +
                        Owner.Id.ObjectType + "»");
            }
        }

        /// <summary>
        /// Добавить данный объект в базу
        /// </summary>
        /// <param name="transaction">Ссылка на транзакцию</param>
        /// <returns></returns>
        protected override void WriteNewObject(OracleTransConn transaction)
        {
            // The order matters. BeginUpdateDoc captures the old state, date and sum before the
            // base write changes the rows, and EndUpdateDoc gets that captured state afterwards.
            BeginUpdateDoc(transaction);
            base.WriteNewObject(transaction);
            EndUpdateDoc(transaction);
        }

        /// <summary>
        /// Обновить данный объект в базе
        /// </summary>
        /// <param name="transaction">Ссылка на транзакцию</param>
        /// <param name="oldPost">Ссылка на старый объект</param>
        /// <returns></returns>
        protected override void WriteExistingObject(OracleTransConn transaction, PostObject oldPost)
        {
            // The order is the same as for a new object: capture the old document data, write,
            // then run the end procedure with the captured state.
            BeginUpdateDoc(transaction);
            base.WriteExistingObject(transaction, oldPost);
            EndUpdateDoc(transaction);
        }

        /// <summary>
        /// Проверить, корректна ли операция для данного почтового объекта
        /// </summary>
        /// <param name="post"></param>
        protected override void CheckPostAction(PostObject post)
        {
            // Only Add, Change and Delete are accepted for documents; any other action throws
            // before anything is written.
            if (post.Info.Action != Objects.PostAction.Add
                && post.Info.Action != Objects.PostAction.Delete
                && post.Info.Action != Objects.PostAction.Change
                )
                throw new BaseException(string.Format(CultureInfo.InvariantCulture,
                    "Недопустимая операция PostAction.{0} над почтовым объектом «{1}»",
                    post.Info.Action.ToString(),post.Id.ToString()));
        }

        /// <summary>
        /// Удалить существующий объект 
        /// Вызывать, только если известно, что в базе существует объект.
        /// Использовать адаптер объекта владельца, для того чтобы узнать в какую транзакцию произвести
        /// запись.
        /// </summary>
        /// <param name="transaction">Ссылка на транзакцию</param>
        /// <returns></returns>
        /// <remarks>Переопределен для выполнения процедур удаления документа на сервере</remarks>
        protected override void DeleteExistingObject(OracleTransConn transaction)
        {
            // This runs first so that oldDocState, oldDocDate and oldTotalSum hold the document's
            // values before deletion; both procedures below use them.
            BeginUpdateDoc(transaction);

            // DOCSTATE_INVALID means the document was not found, so there is nothing to delete and
            // only the end-of-delete procedure runs.
            if (oldDocState != DOCSTATE_INVALID)
            {
                const string q = "Zentemex.SMDocDelete";
                using (OracleSafeCommand comm = new OracleSafeCommand(q, transaction))
                {
                    comm.CommandType = System.Data.CommandType.StoredProcedure;
                    comm.Parameters.Add("aDocType", OracleDbType.Varchar2).Value = Owner.Id.ObjectType;
                    comm.Parameters.Add("aID", OracleDbType.Varchar2).Value = Owner.Id.ObjectId;

                    OracleRunner.ExecuteNonQuery(comm);
                }
            }

            // This always runs, even for a missing document. In that case it receives state -1,
            // the current time as the date and a zero sum.
            using (OracleSafeCommand comm = new OracleSafeCommand("Zentemex.SMPostEndDeleteDoc",
                transaction))
            {
                comm.CommandType = System.Data.CommandType.StoredProcedure;
                comm.Parameters.Add("pType", OracleDbType.Varchar2).Value = Owner.Id.ObjectType;
                comm.Parameters.Add("pID", OracleDbType.Varchar2).Value = Owner.Id.ObjectId;
                comm.Parameters.Add("pPrevState", OracleDbType.Int32).Value = oldDocState;
                comm.Parameters.Add("pDocDate", OracleDbType.Date).Value = oldDocDate;
                comm.Parameters.Add("pTotalSum", OracleDbType.Decimal).Value = oldTotalSum;

                OracleRunner.ExecuteNonQuery(comm);
            }
        }

        /// <summary>
        /// Начать обработку факта (загрузки данного объекта)
        /// </summary>
        /// <param name="transaction">Транзакция, в рамках которой выполнить накопления</param>
        protected virtual void BeginUpdateDoc(OracleTransConn transaction)
        {
            //Если была задана какая-то процедура обработки
            if (Owner.Info.ParamInt != 0)
                BeginProcessDoc(transaction);

            string sql;
            string sDocState = null;

            // For Delete the incoming content is not read, and -1 is sent as the current state.
            if (Owner.Info.Action == Objects.PostAction.Delete)
            {
                sDocState = DOCSTATE_INVALID.ToString();
            }
            else
            {
                // Only the first SMDOCUMENTS row is read; a non-delete document is expected to
                // have at least one such row.
                sDocState = Owner.Content.Tables["SMDOCUMENTS"].Rows[0]["DocState"].ToString();
                // Поле пустое, возможно, это поле отменено в схеме,
                // определяем состояние документа прямо на сервере
                if (string.IsNullOrEmpty(sDocState))
                {
                    PostObjectTable table = Owner.RealScheme["SMDOCUMENTS"];
                    // The state is looked up on the server only when the scheme has no DOCSTATE
                    // column. An empty value in a scheme that does have the column is passed on
                    // empty.
                    if (table != null && table["DOCSTATE"] == null)
                    {
                        sql = string.Format(CultureInfo.InvariantCulture,
                            "Select DocState from Zentemex.SMDocuments where DocType={0} and ID={1}",
                            Safe.ToSqlString(Owner.Id.ObjectType), Safe.ToSqlString(Owner.Id.ObjectId));

                        OracleRunner.ExecuteScalar(sql, transaction, ref sDocState);

                        // An empty state after the lookup means there is no such row, and the load
                        // of this object stops with an error.
                        if (string.IsNullOrEmpty(sDocState))
                            throw new BaseException(string.Format(CultureInfo.InvariantCulture,
                                "Документ «{0}» не найден в БД", Owner.Id.FullName));
                    }
                }

            }

            sql = "Zentemex.SMPostBeginUpdateDoc";
            //Подготавливаем параметры и обновляем или добавляем в зависимости от состояния данного объекта
            using (OracleSafeCommand procComm = new OracleSafeCommand(sql, transaction))
            {
                procComm.CommandType = System.Data.CommandType.StoredProcedure;
                procComm.Parameters.Add("pSrcDb", OracleDbType.Decimal).Value =
                    (decimal)Owner.Info.SourceDBId;
                procComm.Parameters.Add("pType", OracleDbType.Varchar2).Value = Owner.Id.ObjectType;
                procComm.Parameters.Add("pID", OracleDbType.Varchar2).Value = Owner.Id.ObjectId;
                // Статус документа до загрузки
                OracleSafeParameter pPrevState = new OracleSafeParameter("pCurrState", OracleDbType.Int32);
                // The state is sent as a string into an Int32 parameter; for a delete it is "-1".
                // The procedure returns the actual previous state through the same parameter.
                pPrevState.Value = sDocState;
                pPrevState.Direction = ParameterDirection.InputOutput;
                procComm.Parameters.Add(pPrevState);
                // Дата документа до загрузки
                OracleSafeParameter pDocDate = new OracleSafeParameter("pDocDate", OracleDbType.Date);
                pDocDate.Direction = ParameterDirection.Output;
                procComm.Parameters.Add(pDocDate);
                // Сумма документа до загрузки
                OracleSafeParameter pTotalSum = new OracleSafeParameter("pTotalSum", OracleDbType.Decimal);
                pTotalSum.Direction = ParameterDirection.Output;
                procComm.Parameters.Add(pTotalSum);

                OracleRunner.ExecuteNonQuery(procComm);

                // Возврат статуса и даты документа до загрузки
                oldDocState = (int)pPrevState.Value;
                oldDocDate = oldDocState != DOCSTATE_INVALID ?
                    (DateTime)pDocDate.Value : DateTime.Now;
                oldTotalSum = oldDocState != DOCSTATE_INVALID ?
                    (decimal)pTotalSum.Value : 0;
            }
        }

        /// <summary>
        /// Закончить обработку факта (загрузки данного объекта)
        /// </summary>
        /// <param name="transaction">Транзакция</param>
        /// <returns></returns>
        protected virtual void EndUpdateDoc(OracleTransConn transaction)
        {
            // This gets the state captured by BeginUpdateDoc, so it must be called only after
            // BeginUpdateDoc on the same adapter.
            const string postDbCall = "Zentemex.SMPostEndUpdateDoc";
            using (OracleSafeCommand procComm = new OracleSafeCommand(postDbCall, transaction))
            {
                procComm.CommandType = System.Data.CommandType.StoredProcedure;
                // Тип документа
                procComm.Parameters.Add("pType", OracleDbType.Varchar2).Value = Owner.Id.ObjectType;
                // Идентификатор документа
                procComm.Parameters.Add("pID", OracleDbType.Varchar2).Value = Owner.Id.ObjectId;
                // Статус документа
                procComm.Parameters.Add("pPrevState", OracleDbType.Int32).Value = oldDocState;

                OracleRunner.ExecuteNonQuery(procComm);
            }
        }

        /// <summary>
        /// Выполнить дополнительную обработку документа перед загрузкой
        /// </summary>
        /// <param name="transaction">Транзакция, в рамках которой выполнить обработку</param>
        protected virtual void BeginProcessDoc(OracleTransConn transaction)
        {
            // Only UD handling is acted on, and only for type "OR". The processor is created
            // through COM by its CLSID and runs inside the same transaction before the document
            // procedures.
            if (Owner.Info.ParamInt != (int)Objects.PostObjectHandling.None)
            {
                IPostProcess pp;
                switch (Owner.Info.ParamInt)
                {
                    case (int)Objects.PostObjectHandling.UD:
                        if (Owner.Id.ObjectType == "OR")
                        {
                            Type t = Type.GetTypeFromCLSID(new Guid(ProcessAdapterClassGuids.ProcessDLVRGuid));
                            pp = (IPostProcess)Activator.CreateInstance(t);
                            pp.BeginProcessDoc(transaction, Owner);
                        }
                        break;
                }
            }
        }
    }
}
