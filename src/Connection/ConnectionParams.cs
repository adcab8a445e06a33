/*
 * Holds the database name and credentials for a connection and renders them as a connection
 * string.
 */
namespace Britevex.Post.Connection
{
    public class ConnectionParams
    {
        private readonly string database;
        private readonly string userName;
        private readonly string password;

        public ConnectionParams(string database, string userName, string password)
        {
            this.database = database;
            this.userName = userName;
            this.password = password;
        }

        /// <summary>
        /// The Oracle client's connection string.
        /// </summary>
        public override string ToString()
        {
            // The values are joined exactly as given, e.g. database "DB", user "u" and password
            // "p" give "Data Source=DB;User Id=u;Password=p".
            return "Data Source=" + database + ";User Id=" + userName + ";Password=" + password;
        }
    }
}
