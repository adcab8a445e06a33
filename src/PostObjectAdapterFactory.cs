/*
 * Chooses the adapter that will load and save a post object, based on the object type in its
 * identifier. Most types map straight to one adapter class. "EQ" also inspects the object id, and
 * any type not listed becomes a document adapter when the scheme factory reports it as a post
 * document, otherwise a composite-key adapter. Both arguments are required.
 */
using System;
using Britevex.Objects;

namespace Britevex.Post
{
	/// <summary>
	/// Фабрика обработчиков почтовых объектов
	/// </summary>
	public static class PostObjectAdapterFactory
	{
		/// <summary>
		/// фабричный метод, который создает обработчик для заданного почтового объекта в зависимости
		/// от его типа.
		/// </summary>
		/// <param name="factory">Фабрика структур для почтовых объектов, необходимая для создания таблиц</param>
		/// <param name="owner">Почтовый объект, для которого создается обработчик.</param>
		public static PostObjectAdapter CreateAdapter(PostObjectSchemeFactory factory, PostObject owner)
		{
            // Both arguments are passed on to every adapter constructor, so nulls are rejected
            // here.
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }

		    switch (owner.Id.ObjectType)
			{
				case "AC" :
					return new PostObjectDocACAdapter(factory, owner);
				
				case "AP" :
					return new PostObjectPricerArticleAdapter(factory, owner);

				case "CL" :
					return new PostObjectClientAdapter(factory, owner);

				case "RF" :
					return new PostObjectReferenceAdapter(factory, owner);

				case "IO" :
					return new PostObjectInfoAdapter(factory, owner);

				case "CD" :
					return new PostObjectCardAdapter(factory, owner);

				case "DC" :
					return new PostObjectDiscCardAdapter(factory, owner);

				case "PS" :
					return new PostObjectPositionAdapter(factory, owner);

                case "CF":
                    return new PostObjectDatabaseAdapter(factory, owner);

                case "RQ":
                    return new PostObjectRequestAdapter(factory, owner);

                case "OA":
                    return new PostObjectArrayAdapter(factory, owner);

                case "SY":
			        return new PostObjectSynchroAdapter(factory,owner);

			    case "EQ":
			        // Example: id "Barcode\t123" splits into two parts with "Barcode" first, so it
			        // gets the composite-key adapter. "Barcode" alone, or "Other\t1", gets the
			        // empty adapter, whose read methods load nothing.
			        string[] arrayKeys = owner.Id.ObjectId.Split('\t');
                    if (arrayKeys.Length == 2 && arrayKeys[0] == "Barcode")
			        {
                        return new PostObjectOneFieldKeyAdapter(factory, owner);
                    }
                    else
			        {
			            return new PostObjectEmptyAdapter(factory, owner);
			        }

			    case "ER":
			        return new PostObjectEgaisAdapter(factory, owner);
                
                case "UD":
                    return new PostObjectDocUDAdapter(factory,owner);

				default:
					// Types not listed fall back on the scheme factory's own check for post
					// documents.
					if (factory.IsPostDocument(owner.Id.ObjectType))
					{
						return new PostObjectDocumentAdapter(factory, owner);
					}
					else
					{
						return new PostObjectOneFieldKeyAdapter(factory, owner);
					}
			}
		}

	}
}
