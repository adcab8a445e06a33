/*
 * Handles post objects of type ER only, keyed by a single field that must equal the object id. The
 * constructor rejects any other type. Reads select rows whose first column equals the quoted id,
 * and CheckIntegrity then requires each row's first column to match the id exactly. Writing over
 * an object that already exists always throws, so a given id can be received only once.
 */
using System;
using System.Data;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Server.Database;
using Britevex.Objects;

namespace Britevex.Post
{
	class PostObjectEgaisAdapter : PostObjectOneFieldKeyAdapter
	{
		public PostObjectEgaisAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
			if (owner.Id.ObjectType != "ER")
				throw new ArgumentException("Неподдерживаемый тип объекта " + owner.Id.ObjectType);
		}

		protected override string GetWhereStatement(PostObjectTable table)
		{
			StringBuilder whereStatement = new StringBuilder(100);
			whereStatement.Append(" where ");
			// The key column is taken by position: whatever column comes first in the table is
			// compared with the object id.
			whereStatement.Append(table.Columns[0].Name);
			whereStatement.Append("=");
			whereStatement.Append(Safe.ToSqlString(Owner.Id.ObjectId));
			return whereStatement.ToString();
		}
		protected override void CheckIntegrity(DataTable table)
		{
			foreach (DataRow row in table.Rows)
			{
				// The comparison is ordinal and on the string form, so "0100" and "100" count as
				// different values.
				if (!Owner.Id.ObjectId.Equals(row[0].ToString(), StringComparison.Ordinal))
					throw new BaseException("Объект «" + Owner.Id.FullName + "» в таблице " + table.TableName
						+ " содержит в поле " + table.Columns[0].ColumnName + " значение «" + row[0].ToString() + "» вместо ожидаемого «"
						+ Owner.Id.ObjectId + "»");
			}
		}
		protected override void WriteExistingObject(OracleTransConn transaction, PostObject oldPost)
		{
			// This is the only outcome for an existing object. The message carries oldPost's id.
			throw new BaseException(null, "Поштучные остатки по УТМ FSRARID={0} уже имеются в БД. Повторный приём запрещён.", oldPost.Id.ObjectId);
		}
	}
}
