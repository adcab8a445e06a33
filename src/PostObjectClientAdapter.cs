using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта CL (клиента) с составным идентификатором
	/// </summary>
	public class PostObjectClientAdapter : PostObjectOneFieldKeyAdapter
	{
		public PostObjectClientAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}
	}
}
