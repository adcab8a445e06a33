using System;

namespace Britevex.Core
{
    /// <summary>
    /// An error of the application, shown to the user with its message.
    /// </summary>
    public class BaseException : Exception
    {
        public BaseException(string message)
            : base(message)
        {
        }

        public BaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public BaseException(Exception innerException, string format, params object[] args)
            : base(string.Format(format, args), innerException)
        {
        }
    }

    /// <summary>
    /// An error in the program's own logic or data description rather than in the user's data.
    /// </summary>
    public class InternalException : BaseException
    {
        public InternalException(string message)
            : base(message)
        {
        }

        public InternalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
