using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Адаптер почтового объекта AP (артикула прайс-листа) с составным идентификатором
	/// </summary>
	public class PostObjectPricerArticleAdapter : PostObjectOneFieldKeyAdapter
	{
		public PostObjectPricerArticleAdapter(PostObjectSchemeFactory factory, PostObject owner)
			: base(factory, owner)
		{
		}
	}
}
