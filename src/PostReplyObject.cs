/*
 * Makes a sealed PostReply subclass visible to COM and adds a hook that runs when the assembly is
 * registered for COM.
 */
using System;
using System.Runtime.InteropServices;
using Britevex.Post;
using Britevex.Core;
using Britevex.Objects;


namespace Britevex.Post
{
	[Guid("F456622D-C504-45d9-8BFA-0F204AE1288A"),
		ClassInterface(ClassInterfaceType.None),
		ComVisible(true)]
	public sealed class PostReplyObject : PostReply
	{
		[ComRegisterFunction]
		static void Register( Type t )
		{
			// Registration continues only when the type passed in is exactly PostReplyObject.
			if( t != typeof( PostReplyObject ) )
				return ;

			ComRegister.RegisterSingleVersion( t );
		}
	}
}
