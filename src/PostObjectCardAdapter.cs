using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта CD (карточки товара) с составным идентификатором
	/// </summary>
	public class PostObjectCardAdapter : PostObjectOneFieldKeyAdapter
	{
		public PostObjectCardAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}
	}
}
