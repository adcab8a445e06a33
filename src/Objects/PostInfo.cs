using System;
using System.Collections.Generic;

namespace Britevex.Objects
{
	/// <summary>
	/// Post data of an object: where it comes from, what to do with it and its queue row.
	/// </summary>
	public class PostInfo
	{
		private string paramStr = "";
		private string commentary = "";

		/// <summary>
		/// Empty info: no source, Normal action, empty strings.
		/// </summary>
		public PostInfo()
		{
		}

		public PostInfo(int sourceDbId, int paramInt, string paramStr, PostAction action, string commentary,
			DateTime? objectVersion, decimal queueId)
		{
			SourceDBId = sourceDbId;
			ParamInt = paramInt;
			ParamStr = paramStr;
			Action = action;
			Commentary = commentary;
			ObjectVersion = objectVersion;
			QueueId = queueId;
		}

		public int SourceDBId { get; set; }

		public int ParamInt { get; set; }

		/// <summary>
		/// Never null: null is kept as "".
		/// </summary>
		public string ParamStr
		{
			get { return paramStr; }
			set { paramStr = value ?? ""; }
		}

		public PostAction Action { get; set; }

		/// <summary>
		/// Never null: null is kept as "".
		/// </summary>
		public string Commentary
		{
			get { return commentary; }
			set { commentary = value ?? ""; }
		}

		public DateTime? ObjectVersion { get; set; }

		public decimal QueueId { get; set; }

		/// <summary>
		/// ParamStr read as name=value pairs separated by '&amp;', e.g. "a=1&amp;b=x" gives
		/// {a: "1", b: "x"}. A pair without '=' gives an empty value, empty pairs are skipped and a
		/// repeated name keeps its last value.
		/// </summary>
		public IDictionary<string, string> ParamsDictionary
		{
			get
			{
				var result = new Dictionary<string, string>(StringComparer.Ordinal);
				foreach (string pair in paramStr.Split('&'))
				{
					if (pair.Length == 0)
						continue;
					int i = pair.IndexOf('=');
					if (i < 0)
						result[pair] = "";
					else
						result[pair.Substring(0, i)] = pair.Substring(i + 1);
				}
				return result;
			}
		}

		public PostInfo Copy()
		{
			return (PostInfo)MemberwiseClone();
		}
	}
}
