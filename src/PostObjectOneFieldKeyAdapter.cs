/*
 * Handles post objects whose ObjectId joins several key values with a tab. The constructor splits
 * the id into arrayID and takes the key column count from the first scheme table. The where and
 * filter builders then pair the i-th column of a table with the i-th key and format each value by
 * its Oracle type. GetWhereGroupStatement builds an IN condition on the first column for many ids,
 * and CheckIntegrity compares loaded rows with the keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Post
{
    /// <summary>
    /// Обработчик для сохранения в БД почтовых объекта, которые имеют составной идентификатор.
    /// В идентификаторе разделены ключи. Разделитель между ключами задает свойство SeparatorID.
    /// </summary>
    public class PostObjectOneFieldKeyAdapter : PostObjectAdapter
    {
        // Разделитель ключей в конкатенированном id объектов
        private char separatorID = '\t';
        /// <summary>
        /// The id is split only when LoadArrayID runs, so a derived class that sets another
        /// separator after construction must call LoadArrayID again.
        /// </summary>
        protected char SeparatorID
        {
            set { separatorID = value; }
            get { return separatorID; }
        }

        public PostObjectOneFieldKeyAdapter(PostObjectSchemeFactory factory, PostObject owner)
            : base(factory, owner)
        {
            // Must be set before LoadArrayID splits the id.
            SeparatorID = '\t';
            // Created before LoadArrayID, which clears it.
            arrayID = new ArrayList();
            LoadArrayID();
            // Throws InternalException when the scheme has no tables, so construction fails for
            // object types without a table description.
            LoadPKColumnsCountForBaseTable();
        }

        /// <summary>
        /// Кол-во элементов в массиве id
        /// </summary>
        /// <returns></returns>
        protected int GetArrayIDCount()
        {
            return arrayID.Count;
        }

        /// <summary>
        /// Разбиение ключей составного идентификатора в массив
        /// </summary>
        protected void LoadArrayID()
        {
            // Example: "A\tB\t" gives "A", "B", "": the last separator leaves an empty tail, which
            // is still added. An empty ObjectId gives a single empty element.
            arrayID.Clear();
            string strID = Owner.Id.ObjectId;
            int nPos = strID.IndexOf(SeparatorID);
            while (nPos >= 0)
            {
                arrayID.Add(strID.Substring(0, nPos));
                strID = strID.Substring(nPos + 1);
                nPos = strID.IndexOf(SeparatorID);
            }
            arrayID.Add(strID);
        }

        /// <summary>
        /// получить ключевоe значение по номеру
        /// </summary>
        /// <param name="idx">номер ключевого значения</param>
        /// <returns></returns>
        public string GetKeyValueFromID(int idx)
        {
            // Asking past the end throws InternalException naming the id. A negative idx is passed
            // on to ArrayList, which throws.
            if (idx > arrayID.Count - 1)
                throw new InternalException("Запрашиваемого значения поля [" + idx.ToString() + "] нет в массиве полей составного идентификатора объекта " + Owner.Id.ObjectId);
            return arrayID[idx].ToString();
        }

        public int PKColumnsCountForBaseTable
        {
            get { return _PKColumnsCountForBaseTable; }
        }

        public void LoadPKColumnsCountForBaseTable()
        {
            // The count is the largest PrimaryKey value among the first table's columns. Example:
            // values 1, 2, 0 give 2. The builders then read table.Columns[0] and [1] as the key
            // columns, so key columns are expected to come first.
            _PKColumnsCountForBaseTable = 0;

            if (Owner.Scheme.Tables.Count == 0)
            {
                throw new InternalException(string.Format("Отсутствует описание почтового объекта «{0}» в SMPostTable", Owner.Id.ObjectType));
            }

            PostObjectTable dtable = Owner.Scheme.Tables[0];
            foreach (PostObjectColumn column in dtable.Columns)
            {
                if (column.PrimaryKey > _PKColumnsCountForBaseTable)
                {
                    _PKColumnsCountForBaseTable = column.PrimaryKey;
                }
            }
        }

        private ArrayList arrayID;
        private int _PKColumnsCountForBaseTable;

        /// <summary>
        /// Example: key columns ID (Decimal, scale 0) and NAME (Varchar2) with id "5\t" produce "
        /// where ID=5 and NAME IS NULL".
        /// </summary>
        protected override string GetWhereStatement(PostObjectTable table)
        {
            var sqlWhere = new StringBuilder(100);
            sqlWhere.Append(" where ");
            for (int i = 0; i < PKColumnsCountForBaseTable; i++)
            {
                if (i > 0)
                    sqlWhere.Append(" and ");
                sqlWhere.Append(table.Columns[i].Name);
                // Throws when the id holds fewer keys than there are key columns.
                string sValue = GetKeyValueFromID(i);
                switch (table.Columns[i].DataType.ParameterCode)
                {
                    case OracleDbType.Date:
                        {
                            // Преобразование к типу даты
                            sqlWhere.Append("=");
                            // The key must already be text in the day.month.year hours:minutes
                            // form that the to_date mask expects.
                            sqlWhere.Append("to_date(" + Britevex.Core.Safe.ToSqlString(sValue) + "," + Britevex.Core.Safe.ToSqlString("DD.MM.YYYY HH24:MI") + ")");
                            break;
                        }

                    case OracleDbType.Decimal:
                        {
                            // Предполагается, что целочисленные поля - это битовые маски, декодированные число
                            // не может быть дробным
                            if (table.Columns[i].NumberScale > 0)
                            {
                                throw new InternalException("Неподдерживаемый тип ключевого параметра (нецелый числовой). Таблица «" + table.Name + "»");
                            }
                            sqlWhere.Append("=");
                            // Parsing and reprinting normalizes the value, e.g. "007" becomes "7".
                            // A non-integer or a value outside the Int32 range throws from
                            // int.Parse.
                            sqlWhere.Append(int.Parse(sValue, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            break;
                        }

                    case OracleDbType.Raw:
                        {
                            sqlWhere.Append("=");
                            sqlWhere.Append(Britevex.Core.Safe.ToSqlString(sValue));
                            break;
                        }

                    case OracleDbType.Char:
                    case OracleDbType.Varchar2:
                        {
                            // An empty key is matched with IS NULL, because Oracle stores empty
                            // strings as NULL and "= ''" would match no row.
                            if (sValue == "")
                                sqlWhere.Append(" IS NULL");
                            else
                            {
                                sqlWhere.Append("=");
                                sqlWhere.Append(Britevex.Core.Safe.ToSqlString(sValue));
                            }
                            break;
                        }
                    default:
                        // Key types other than Date, Decimal, Raw, Char and Varchar2 are rejected.
                        throw new InternalException("Неподдерживаемый тип ключевого параметра. Таблица «" + table.Name + "»");
                }
            }
            return sqlWhere.ToString();
        }

        /// <summary>
        /// Only the first column is used, so this suits single-key objects. Integer Decimal and
        /// Char/Varchar2 columns get the same IN condition, and dates and raw keys are rejected.
        /// </summary>
        protected override string GetWhereGroupStatement(PostObjectTable table, ICollection<string> objectIds)
        {
            switch (table.Columns[0].DataType.ParameterCode)
            {
                case OracleDbType.Decimal:
                    if (table.Columns[0].NumberScale > 0)
                    {
                        throw new InternalException("Неподдерживаемый тип ключевого параметра (нецелый числовой). Таблица «" + table.Name + "»");
                    }
                    return " where " + Britevex.Core.Safe.CreateInStatement(table.Columns[0].Name, objectIds);
                case OracleDbType.Char:
                case OracleDbType.Varchar2:
                    return " where " + Britevex.Core.Safe.CreateInStatement(table.Columns[0].Name, objectIds);
                default:
                    throw new InternalException("Неподдерживаемый тип ключевого параметра. Таблица «" + table.Name + "»");
            }
        }

        protected override string GetFilterStatement(PostObjectTable table)
        {
            var sqlWhere = new StringBuilder(100);
            for (int i = 0; i < PKColumnsCountForBaseTable; i++)
            {
                if (i > 0)
                    sqlWhere.Append(" and ");
                sqlWhere.Append(table.Columns[i].Name);
                string sValue = GetKeyValueFromID(i);
                switch (table.Columns[i].DataType.ParameterCode)
                {
                    // ParseExact throws FormatException unless the key matches "dd.MM.yyyy HH:mm"
                    // exactly, including two-digit day and month.
                    case OracleDbType.Date:
                        {
                            // Фильтры из майла всегда должны быть в формате 'dd.MM.yyyy HH:mm'
                            DateTime value = DateTime.ParseExact(sValue, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
                            sqlWhere.Append("=");
                            sqlWhere.Append(Safe.ToDotNetSqlDateTime(value));
                            break;
                        }

                    case OracleDbType.Decimal:
                        {
                            // Предполагается, что целочисленные поля - это битовые маски, декодированные число
                            // не может быть дробным
                            if (table.Columns[i].NumberScale > 0)
                            {
                                throw new InternalException("Неподдерживаемый тип ключевого параметра (нецелый числовой). Таблица «" + table.Name + "»");
                            }
                            sqlWhere.Append("=");
                            // As in GetWhereStatement, "007" becomes "7", and non-integers or
                            // values beyond Int32 throw.
                            sqlWhere.Append(int.Parse(sValue, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                            break;
                        }

                    case OracleDbType.Raw:
                        {
                            sqlWhere.Append("=");
                            sqlWhere.Append(Britevex.Core.Safe.ToDotNetSqlString(sValue));
                            break;
                        }

                    case OracleDbType.Char:
                    case OracleDbType.Varchar2:
                        {
                            // An empty key becomes an IS NULL test, as in GetWhereStatement.
                            if (sValue == "")
                            {
                                sqlWhere.Append(" IS NULL");
                            }
                            else
                            {
                                sqlWhere.Append("=");
                                sqlWhere.Append(Britevex.Core.Safe.ToDotNetSqlString(sValue));
                            }
                            break;
                        }
                    default:
                        throw new InternalException("Неподдерживаемый тип ключевого параметра. Таблица «" + table.Name + "»");
                }
            }
            return sqlWhere.ToString();
        }

        /// <summary>
        /// Checks that every row's first key columns hold the values from the object id. The first
        /// test is an exact ordinal text match. On a mismatch, DateTime values are retried in
        /// "dd.MM.yyyy HH:mm" form and byte arrays through Safe.ToSafeString ignoring case.
        /// Anything still different throws BaseException naming the field, the found value and the
        /// expected one.
        /// </summary>
        protected override void CheckIntegrity(DataTable table)
        {
            // With no key columns there is nothing to compare.
            if (PKColumnsCountForBaseTable <= 0)
            {
                return;
            }

            // Получаем значения первичных ключей для данного почтового объекта на основе его идентификатора.
            string[] pkValues = new string[PKColumnsCountForBaseTable];
            for (int i = 0; i < PKColumnsCountForBaseTable; i++)
            {
                pkValues[i] = GetKeyValueFromID(i);
            }

            // Для каждой строки в таблице результатов сравниваем значения первичных ключей
            // со значениями в почтовом объекте. Если результаты не совпадают, возникает ошибка.
            foreach (DataRow row in table.Rows)
            {
                for (var fieldIndex = 0; fieldIndex < PKColumnsCountForBaseTable; fieldIndex++)
                {
                    // Columns are taken by position in the DataTable, so its first columns must be
                    // the key columns in id order. Example: key "007" against a stored 7 compares
                    // "007" with "7" and throws.
                    if (!pkValues[fieldIndex].Equals(row[fieldIndex].ToString(), StringComparison.Ordinal))
                    {

                        // Возможные расхождения:
                        //  - формат даты (предполагается 'dd.MM.yyyy HH:mm');
                        //  - значения GUID (Case Insensitive)

                        //
                        //  Даты
                        //
                        if (row[fieldIndex].GetType() == typeof(DateTime))
                        {
                            // формат для сравнения строк задан для использования в π-почте
                            string rowValue = ((DateTime)row[fieldIndex]).ToString("dd.MM.yyyy HH:mm");
                            // A DateTime that still differs is not a byte array, so it reaches the
                            // else branch and throws.
                            if (pkValues[fieldIndex].Equals(rowValue, StringComparison.Ordinal))
                            {
                                continue;
                            }
                        }

                        //
                        // Двоичные сигнатуры
                        //
                        if (row[fieldIndex].GetType() == typeof(byte[]))
                        {
                            string rowValue = Safe.ToSafeString(row[fieldIndex]);
                            // A byte array whose text matches ignoring case, e.g. "ab01" against
                            // "AB01", lets the loop go on to the next field.
                            if (!pkValues[fieldIndex].Equals(rowValue, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Britevex.Core.BaseException("Объект «" + Owner.Id.FullName + "» в таблице " + table.TableName + " содержит в поле " + table.Columns[fieldIndex].ColumnName + " значение «" + rowValue + "» вместо ожидаемого «" + pkValues[fieldIndex] + "»");
                            }
                        }
                        else
                        {
                            // Covers every other type, and dates that did not match even after
                            // formatting.
                            throw new Britevex.Core.BaseException("Объект «" + Owner.Id.FullName + "» в таблице " + table.TableName + " содержит в поле " + table.Columns[fieldIndex].ColumnName + " значение «" + row[fieldIndex].ToString() + "» вместо ожидаемого «" + pkValues[fieldIndex] + "»");
                        }
                    }
                }
            }
        }
    }
}
