using System;
using System.Diagnostics;
using System.Text;

namespace Britevex.Server
{
    public static class ServerErrorHandler
    {
        /// <summary>
        /// Writes the error and its inner errors to the trace and to standard error.
        /// </summary>
        public static void LogException(Exception ex)
        {
            if (ex == null)
                return;
            StringBuilder text = new StringBuilder();
            for (Exception error = ex; error != null; error = error.InnerException)
            {
                if (text.Length > 0)
                    text.Append(" ---> ");
                text.Append(error.GetType().Name).Append(": ").Append(error.Message);
            }
            Trace.TraceError(text.ToString());
            Console.Error.WriteLine(text.ToString());
        }
    }
}
