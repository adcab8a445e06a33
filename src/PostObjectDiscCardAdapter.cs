using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта DC (дисконтной карты) с составным идентификатором
	/// </summary>
	public class PostObjectDiscCardAdapter : PostObjectOneFieldKeyAdapter
	{
		public PostObjectDiscCardAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}
	}
}
