/*
 * Reads reference objects by filling each table of the owner's RealScheme from a select built by
 * GetSelectCommand, with empty where, filter and group clauses. Rows go into the matching table of
 * the passed post's content. Integrity and post-action checks do nothing, so no key or action rule
 * is enforced for this kind.
 */
using System;
using System.Collections.Generic;
using Britevex.Core;
using Britevex.Server.Database;
using Britevex.Server;
using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта типа "Ссылочный объект в рантайме"
	/// </summary>
	public class PostObjectReferenceAdapter : PostObjectAdapter
	{
		public PostObjectReferenceAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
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
			using (OracleSafeAdapter adapter = new OracleSafeAdapter())
			{
				// Error makes Fill throw if the result has a column the content table lacks,
				// instead of silently adding it.
				adapter.MissingSchemaAction = System.Data.MissingSchemaAction.Error;

				// Table definitions come from Owner, but rows are written into post, which may be
				// a different object.
				foreach (PostObjectTable table in Owner.RealScheme.Tables)
				{
					try
					{
						adapter.SelectCommand = GetSelectCommand(connection, table);
						try
						{
							OracleRunner.Fill(adapter, post.Content.Tables[table.Name]);
						}
						catch (Exception x)
						{
							// The inner catch attaches the SQL text. The outer catch then wraps
							// that again with the object id and table name, giving two layers over
							// the original error.
							if ((null != adapter) && (null != adapter.SelectCommand))
								throw new BaseException(string.Format("Запрос «{0}»", adapter.SelectCommand.CommandText), x);
							else
								throw;
						}
					}
					catch (Exception x)
					{
						throw new BaseException(string.Format(
							"Невозможно прочесть из БД объект «{0}», таблица «{1}»", post.Id.ToString(), table.Name), x);
					}
				}
			}
			return true;
		}

		protected override void CheckIntegrity(System.Data.DataTable table)
		{
		}
		protected override void CheckPostAction(PostObject post)
		{
		}
	}
}
