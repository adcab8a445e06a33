/*
 * Adapter that loads nothing. ReadObject reports success without reading, and ReadObjects and
 * CheckIntegrity do nothing. The three SQL-building methods throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Britevex.Objects;
using Britevex.Server.Database;
using Britevex.Core;

namespace Britevex.Post
{
	public class PostObjectEmptyAdapter : PostObjectAdapter
	{
		public PostObjectEmptyAdapter(PostObjectSchemeFactory factory, PostObject owner) : base (factory, owner)
		{
		}

		protected override bool ReadObject(OracleTransConn connection, PostObject post)
		{
			// Returns true without querying, so callers treat the read as successful and post
			// keeps whatever content it already had.
			return true;
		}

		protected override void ReadObjects(OracleTransConn connection, PostObject post, ICollection<string> objectIds)
		{
		}

		protected override void CheckIntegrity(DataTable table)
		{
		}

		protected override string GetWhereStatement(PostObjectTable table)
		{
			throw new NotSupportedException();
		}

		protected override string GetFilterStatement(PostObjectTable table)
		{
			throw new NotSupportedException();
		}

		protected override string GetWhereGroupStatement(PostObjectTable table, ICollection<string> objectIds)
		{
			throw new NotSupportedException();
		}


	}
	
}
