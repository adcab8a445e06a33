using System.Globalization;

namespace Britevex.Post.Connection
{
    /// <summary>
    /// The session settings that the host program hands in.
    /// </summary>
    public interface ISmPostSessionParams
    {
        /// <returns>The value of the named setting, or null when it is not set</returns>
        string GetValue(string name);
    }

    public enum PostSessionParameter
    {
        /// <summary>Folder of the package files</summary>
        PostDirectory,
        /// <summary>Errors allowed in a package before its upload stops; -1 for no limit</summary>
        MaxPostExceptions,
        /// <summary>Turns on the log of received objects</summary>
        OneTransactionPerActionGroup
    }

    /// <summary>
    /// Reads the host's settings as text, numbers and flags.
    /// </summary>
    public class PostSessionParameterWrapper
    {
        private readonly ISmPostSessionParams parameters;

        public PostSessionParameterWrapper(ISmPostSessionParams parameters)
        {
            this.parameters = parameters;
        }

        public string GetString(PostSessionParameter parameter)
        {
            return parameters.GetValue(parameter.ToString());
        }

        /// <returns>0 when the setting is not set</returns>
        public int GetInt(PostSessionParameter parameter)
        {
            string value = GetString(parameter);
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        public bool GetBool(PostSessionParameter parameter)
        {
            return Britevex.Core.Safe.ToBool(GetString(parameter));
        }
    }
}
