using System;

namespace Britevex.Core
{
    public static class DisposableObject
    {
        /// <summary>
        /// Disposes the object when there is one.
        /// </summary>
        public static void SafeDispose(this IDisposable value)
        {
            if (value != null)
                value.Dispose();
        }
    }
}
