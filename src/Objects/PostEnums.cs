namespace Britevex.Objects
{
	/// <summary>
	/// Operation carried by a post object (TransFlags of the queue, TransMode of the server).
	/// </summary>
	public enum PostAction
	{
		Normal = 0,
		Add = 0,
		Create = 0,
		Change = 1,
		Delete = 2,
		remove = 2,
		Insert = 3,
		Request = 4
	}

	/// <summary>
	/// Result of comparing an object between two databases, stored in SMPostSynchroItems.Result.
	/// 5, 6 and 7 are the failed forms of 2, 3 and 4 and are set by SQL only.
	/// </summary>
	public enum PostSynchroCompare
	{
		NotDefined = 0,
		Equals = 1,
		Different = 2,
		Miss = 3,
		Exist = 4,
		Created = 8,
		Updated = 9,
		Deleted = 10
	}

	/// <summary>
	/// State of a synchronization process, stored in SMPostSynchroProcess.State.
	/// </summary>
	public enum PostSynchroState
	{
		Ready = 0,
		Sent = 1,
		Completed = 2,
		InProgress = 3,
		Terminated = 4,
		Breaked = 5
	}

	/// <summary>
	/// Extra handling of a document before it is written (PostInfo.ParamInt).
	/// </summary>
	public enum PostObjectHandling
	{
		None = 0,
		UD = 1
	}

	/// <summary>
	/// Progress callback of the loaders: percent from 0 to 100.
	/// </summary>
	public delegate void ShowProgress(object sender, int percent);
}
