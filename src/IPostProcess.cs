using Sm.Core;
using Sm.Core.UserSessionParameters;
using Sm.Objects;
using Sm.Objects.Blanks;
using Sm.Server;
using Sm.Server.Database;

namespace Britevex.Post
{
	/// <summary>
	/// Hook called when processing of a posted document begins.
	/// </summary>
	public interface IPostProcess
	{
		void BeginProcessDoc(OracleTransConn transaction, PostObject postObject);
	}
}
