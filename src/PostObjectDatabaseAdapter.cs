/*
 * Writes a received CF post object into the database by calling one import stored procedure per
 * row of its two content tables. WriteNewObject first checks that the scheme has exactly the
 * tables SVDATABASES and SVSYSINFOEX in that order. It then writes every SVDATABASES row before
 * any SVSYSINFOEX row, all on the caller's transaction. WriteExistingObject follows the same path,
 * so an object that is already stored is simply imported again row by row. A failure on any row
 * stops the loop there and is rethrown as a BaseException carrying the object id.
 */
using System.Data;
using Oracle.ManagedDataAccess.Client;
using Britevex.Core;
using Britevex.Server.Database;
using Britevex.Objects;

namespace Britevex.Post
{
    /// <summary>
    /// Адаптер почтового объекта типа CF "База данных целиком"
    /// </summary>
    public class PostObjectDatabaseAdapter : PostObjectOneFieldKeyAdapter
    {
        public PostObjectDatabaseAdapter(PostObjectSchemeFactory factory, PostObject owner)
            : base(factory, owner)
        {
        }

        protected override void WriteNewObject(OracleTransConn transaction)
        {
            // Table names are compared by position and case-sensitively, so a scheme listing the
            // same two tables in reverse order, or holding a third table, throws InternalException
            // before any procedure runs.
            if ((Owner.Scheme.Tables.Count != 2)
                || (Owner.Scheme.Tables[0].Name != "SVDATABASES")
                || ((Owner.Scheme.Tables[1].Name != "SVSYSINFOEX")))
                throw new InternalException("Неверные данные в таблице SVPOSTTABLE для объекта CF");
            // The order is fixed: all database rows are imported before any of their parameter
            // rows.
            WriteSVDatabases(transaction);
            WriteSVSysInfoEx(transaction);
        }
        private void WriteSVDatabases(OracleTransConn transaction)
        {
            string cmdText = "Supermag.SMPostImportDatabase";
            // Rows come from Content, looked up by name, while the check above only inspected
            // Scheme. An empty table writes nothing.
            foreach (DataRow row in Owner.Content.Tables["SVDATABASES"].Rows)
            {
                try
                {
                    // A fresh command is built and disposed for each row, with DBID bound as Raw
                    // and DBNAME as Varchar2.
                    using (OracleSafeCommand com = new OracleSafeCommand(cmdText, transaction))
                    {
                        com.CommandType = System.Data.CommandType.StoredProcedure;
                        com.Parameters.Add("pDbId", OracleDbType.Raw).Value = row["DBID"];
                        com.Parameters.Add("pDbName", OracleDbType.Varchar2).Value = row["DBNAME"];
                        // The procedure declares an Int32 output pNewItem, so it must be bound for
                        // the call to match its signature.
                        OracleSafeParameter output = new OracleSafeParameter("pNewItem", OracleDbType.Int32);
                        output.Direction = ParameterDirection.Output;
                        com.Parameters.Add(output);
                        OracleRunner.ExecuteNonQuery(com);
                    }
                }
                catch (System.Exception x)
                {
                    // The original exception stays as the inner exception. Rows already executed
                    // remain on the transaction, and committing or rolling back is left to the
                    // caller.
                    throw new BaseException(string.Format("Невозможно записать в БД объект «{0}»", Owner.Id.ToString()), x);
                }
            }
        }
        private void WriteSVSysInfoEx(OracleTransConn transaction)
        {
            // Same per-row pattern as WriteSVDatabases, with three inputs: DBID, PARAMNAME and
            // PARAMVALUE.
            string cmdText = "Supermag.SMPostImportSysInfo";
            foreach (DataRow row in Owner.Content.Tables["SVSYSINFOEX"].Rows)
            {
                try
                {
                    using (OracleSafeCommand com = new OracleSafeCommand(cmdText, transaction))
                    {
                        com.CommandType = System.Data.CommandType.StoredProcedure;
                        com.Parameters.Add("pDbId", OracleDbType.Raw).Value = row["DBID"];
                        com.Parameters.Add("pParamName", OracleDbType.Varchar2).Value = row["PARAMNAME"];
                        com.Parameters.Add("pParamValue", OracleDbType.Varchar2).Value = row["PARAMVALUE"];
                        OracleSafeParameter output = new OracleSafeParameter("pNewItem", OracleDbType.Int32);
                        output.Direction = ParameterDirection.Output;
                        com.Parameters.Add(output);
                        OracleRunner.ExecuteNonQuery(com);
                    }
                }
                catch (System.Exception x)
                {
                    throw new BaseException(string.Format("Невозможно записать в БД объект «{0}»", Owner.Id.ToString()), x);
                }
            }
        }

        /// <summary>
        /// oldPost plays no part; an existing object is written exactly like a new one.
        /// </summary>
        protected override void WriteExistingObject(OracleTransConn transaction, PostObject oldPost)
        {
            WriteNewObject(transaction);
        }
    }
}
