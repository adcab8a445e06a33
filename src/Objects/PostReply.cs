using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Britevex.Core;

namespace Britevex.Objects
{
	/// <summary>
	/// Receives the result of loading a package: its header, then an entry per error or success.
	/// </summary>
	public interface IPostReplyClient
	{
		void SetHeader(string packageVersion, int virtualPackageId, string dbaseGuid, string dbaseVersion, bool errorsOnly);

		/// <summary>
		/// An error of the package as a whole.
		/// </summary>
		void AddError(Exception error);

		void AddError(ZentemexObject id, Exception error);

		void AddError(ZentemexObject id, int queueId, int action, int paramInt, string paramStr, Exception error);

		void AddSuccess(ZentemexObject id, int queueId, int action, int paramInt, string paramStr);
	}

	/// <summary>
	/// One entry of a reply. Error is null for a success; an entry with no object has an empty
	/// Id.ObjectType.
	/// </summary>
	public sealed class PostReplyEntry
	{
		internal PostReplyEntry(ZentemexObject id, int queueId, int action, int paramInt, string paramStr, Exception error)
		{
			Id = id;
			QueueId = queueId;
			Action = action;
			ParamInt = paramInt;
			ParamStr = paramStr ?? "";
			Error = error;
		}

		public ZentemexObject Id { get; private set; }

		public int QueueId { get; private set; }

		public int Action { get; private set; }

		public int ParamInt { get; private set; }

		public string ParamStr { get; private set; }

		public Exception Error { get; private set; }
	}

	/// <summary>
	/// Keeps the reply in memory: the header values and the entries in the order they came.
	/// </summary>
	public class PostReply : IPostReplyClient
	{
		private readonly List<PostReplyEntry> entries = new List<PostReplyEntry>();

		public string PackageVersion { get; private set; }

		public int VirtualPackageId { get; private set; }

		public string DbaseGuid { get; private set; }

		public string DbaseVersion { get; private set; }

		public ReadOnlyCollection<PostReplyEntry> Entries
		{
			get { return entries.AsReadOnly(); }
		}

		public void SetHeader(string packageVersion, int virtualPackageId, string dbaseGuid, string dbaseVersion, bool errorsOnly)
		{
			PackageVersion = packageVersion;
			VirtualPackageId = virtualPackageId;
			DbaseGuid = dbaseGuid;
			DbaseVersion = dbaseVersion;
		}

		public void AddError(Exception error)
		{
			entries.Add(new PostReplyEntry(default(ZentemexObject), 0, 0, 0, "", error));
		}

		public void AddError(ZentemexObject id, Exception error)
		{
			entries.Add(new PostReplyEntry(id, 0, 0, 0, "", error));
		}

		public void AddError(ZentemexObject id, int queueId, int action, int paramInt, string paramStr, Exception error)
		{
			entries.Add(new PostReplyEntry(id, queueId, action, paramInt, paramStr, error));
		}

		public void AddSuccess(ZentemexObject id, int queueId, int action, int paramInt, string paramStr)
		{
			entries.Add(new PostReplyEntry(id, queueId, action, paramInt, paramStr, null));
		}
	}
}
