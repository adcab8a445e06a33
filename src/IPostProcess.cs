/*
 * Declares the hook for processing a document within an open Oracle transaction.
 */
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server;
using Britevex.Server.Database;

namespace Britevex.Post
{
	public interface IPostProcess
	{
		void BeginProcessDoc(OracleTransConn transaction, PostObject postObject);
	}
}
