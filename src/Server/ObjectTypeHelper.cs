using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server
{
    public static class ObjectTypeHelper
    {
        /// <summary>
        /// The title of the object type, or the type itself when the database has none.
        /// </summary>
        public static string GetName(OracleTransConn connection, string objectType)
        {
            using (OracleSafeCommand command = connection.CreateCommand("Select Title from Zentemex.SMObjTypes where ObjType=:pObjType"))
            {
                command.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = objectType;
                return command.ExecuteScalar<string>() ?? objectType;
            }
        }
    }
}
