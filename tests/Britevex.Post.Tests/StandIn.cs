/*
 * Gives each test a throwaway site database in its own temporary folder. It wraps the operations
 * the tests need: running statements, reading a table or a single value, queuing objects into a
 * virtual package, and running the host's downloader and uploader against that database. Every
 * helper opens its own connection through Open and disposes it before returning, so nothing is
 * held between calls and they can be made in any order. Package files are written into and read
 * from the same folder, and Dispose deletes that folder together with the database. Sql pairs
 * statement text with the values bound to it by position.
 */
using System;
using System.Data;
using System.IO;
using Britevex.Objects;
using Britevex.Post.Connection;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;
using PostHost;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// A database file of the Oracle stand-in in a temporary folder, filled by plain SQL through
    /// the library's own Oracle layer.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        /// <summary>
        /// A composite-key type GR (table GOODSGROUPS keyed by ID) and a document type WI
        /// (SMDOCUMENTS with the detail table SMSPEC), locations 1 and 2.
        /// </summary>
        public static readonly Sql[] Site =
        {
            "create table GOODSGROUPS(ID NUMBER(10) not null primary key, NAME VARCHAR2(100), PRICE NUMBER(12,2))",
            "create table SMSPEC(DOCID VARCHAR2(50) not null, DOCTYPE CHAR(2) not null, SPECITEM NUMBER(10) not null, ARTICLE VARCHAR2(50), QUANTITY NUMBER(12,3), primary key(DOCID, DOCTYPE, SPECITEM))",
            "insert into SMPostTable(ObjType, TableName, TableOrder) values('GR', 'GOODSGROUPS', 1)",
            "insert into SMPostTable(ObjType, TableName, TableOrder) values('WI', 'SMDOCUMENTS', 1)",
            "insert into SMPostTable(ObjType, TableName, TableOrder) values('WI', 'SMSPEC', 2)",
            "insert into SMPostLocations(ID, Title) values(1, 'Site A')",
            "insert into SMPostLocations(ID, Title) values(2, 'Site B')",
        };

        private readonly string folder;

        public StandIn(params Sql[] statements)
        {
            folder = Path.Combine(Path.GetTempPath(), "britevex-post-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File = Path.Combine(folder, "site.db");
            // Runs the given statements on the new file in order. With no statements, nothing is
            // executed.
            Execute(statements);
        }

        public string File { get; private set; }

        public string Folder
        {
            get { return folder; }
        }

        public IOracleDatabase Open()
        {
            // Each call makes a new connection, and the caller must dispose it.
            return new OracleDb(new ConnectionParams(File, "user", "password").ToString(), null, true);
        }

        public void Execute(params Sql[] statements)
        {
            // All statements of one call share this connection and run in the given order, each
            // through its own command that is disposed after it runs.
            using (IOracleDatabase db = Open())
            {
                foreach (Sql statement in statements)
                    using (OracleSafeCommand command = Command(db, statement))
                        command.ExecuteNonQuery();
            }
        }

        public DataTable Select(string text, params object[] values)
        {
            using (IOracleDatabase db = Open())
            using (OracleSafeAdapter adapter = new OracleSafeAdapter())
            {
                adapter.SelectCommand = Command(db, new Sql(text, values));
                DataTable table = new DataTable();
                // The table is returned after the connection is disposed, so it holds filled rows,
                // not a live reader.
                OracleRunner.Fill(adapter, table);
                return table;
            }
        }

        public T Scalar<T>(string text, params object[] values)
        {
            using (IOracleDatabase db = Open())
            using (OracleSafeCommand command = Command(db, new Sql(text, values)))
            {
                return command.ExecuteScalar<T>();
            }
        }

        // The values are bound in order as :p0, :p1, ...
        private static OracleSafeCommand Command(IOracleDatabase db, Sql statement)
        {
            OracleSafeCommand command = db.Connection.CreateCommand(statement.Text);
            for (int i = 0; i < statement.Values.Length; i++)
            {
                object value = statement.Values[i];
                // The Oracle type comes from the value's runtime type: string as Varchar2,
                // DateTime as Date, byte[] as Raw, and everything else, ints, decimals and null
                // included, as Decimal. For example, new Sql(text, "GR", 5) binds p0 as Varchar2
                // "GR" and p1 as Decimal 5.
                OracleDbType type = value is string ? OracleDbType.Varchar2
                    : value is DateTime ? OracleDbType.Date
                    : value is byte[] ? OracleDbType.Raw
                    : OracleDbType.Decimal;
                command.Parameters.Add("p" + i, type).Value = value;
            }
            return command;
        }

        /// <summary>
        /// Makes the virtual package row, created 2024-03-05 14:07:09, when it is missing, and
        /// queues one object into it.
        /// </summary>
        public void Enqueue(int virtualPackage, int target, string objectType, string objectId,
            PostAction action = PostAction.Add, int paramInt = 0, string paramStr = null, string commentary = null)
        {
            // The package row is inserted only when no row has this ID, so repeated calls for one
            // package add objects to it without duplicating the row.
            using (IOracleDatabase db = Open())
            using (OracleSafeCommand pack = db.Connection.CreateCommand("insert into Zentemex.SMPostVirtPacks(ID, Created, Target) select :pId, :pCreated, :pTarget from dual where not exists(select * from Zentemex.SMPostVirtPacks where ID=:pId)"))
            using (OracleSafeCommand queue = db.Connection.CreateCommand("insert into Zentemex.SMPostQueueInProcessing(EnqTime, EnqSeq, Target, ObjType, ObjID, ParamInt, ParamStr, TransFlags, VirtPack, Commentary) select Sysdate, coalesce(max(EnqSeq), 0) + 1, :pTarget, :pType, :pId, :pInt, :pStr, :pFlags, :pPack, :pComment from Zentemex.SMPostQueueInProcessing"))
            {
                pack.Parameters.Add("pId", OracleDbType.Decimal).Value = virtualPackage;
                // The creation time is fixed, so the downloader's file name for a given package
                // and target is the same in every run, and LoaderTests compares it with a literal.
                pack.Parameters.Add("pCreated", OracleDbType.Date).Value = new DateTime(2024, 3, 5, 14, 7, 9);
                pack.Parameters.Add("pTarget", OracleDbType.Decimal).Value = target;
                pack.ExecuteNonQuery();
                // EnqSeq is one more than the largest value in the whole queue table, or 1 when
                // the table is empty, so rows follow the order of Enqueue calls.
                queue.Parameters.Add("pTarget", OracleDbType.Decimal).Value = target;
                queue.Parameters.Add("pType", OracleDbType.Char).Value = objectType;
                queue.Parameters.Add("pId", OracleDbType.Varchar2).Value = objectId;
                queue.Parameters.Add("pInt", OracleDbType.Decimal).Value = paramInt;
                queue.Parameters.Add("pStr", OracleDbType.Varchar2).Value = paramStr;
                // The action is stored as its enum value in TransFlags.
                queue.Parameters.Add("pFlags", OracleDbType.Decimal).Value = (int)action;
                queue.Parameters.Add("pPack", OracleDbType.Decimal).Value = virtualPackage;
                queue.Parameters.Add("pComment", OracleDbType.Varchar2).Value = commentary;
                queue.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the virtual package into this site's folder as the host does; returns the file.
        /// </summary>
        public string Download(int virtualPackage, int target, IPostReplyClient reply = null, ShowProgress progress = null)
        {
            using (PostDownloader loader = new PostDownloader())
            {
                ISmPostDownloader downloader = loader;
                // The session parameters send the downloader's output to this site's folder.
                downloader.Initialize(File, "user", "password", 1, target,
                    new SessionParameters().Set(PostSessionParameter.PostDirectory, folder));
                downloader.CreateVirtualPackage(virtualPackage, reply, progress);
            }
            // The search runs after the downloader is disposed. For package 12 and target 2 the
            // pattern is "*_12_2.SVP". If nothing matches, indexing the empty array throws
            // IndexOutOfRangeException.
            return Directory.GetFiles(folder, "*_" + virtualPackage + "_" + target + ".SVP")[0];
        }

        /// <summary>
        /// Loads a package file from the source location as the host does, with success entries
        /// and the log of received objects.
        /// </summary>
        public PostReply Upload(string file, int source, string maxErrors = "-1")
        {
            // Load errors land in this reply, which is returned after the uploader is disposed.
            // LoaderTests shows a missing file reported this way rather than thrown.
            PostReplyObject reply = new PostReplyObject();
            using (PostUploader loader = new PostUploader())
            {
                ISmPostUploader uploader = loader;
                uploader.Initialize(File, "user", "password", 1, source,
                    new SessionParameters()
                        .Set(PostSessionParameter.MaxPostExceptions, maxErrors)
                        .Set(PostSessionParameter.OneTransactionPerActionGroup, "1"));
                uploader.UploadVirtualPackage(file, reply, null, true);
            }
            return reply;
        }

        public void Dispose()
        {
            // The recursive delete removes the database file and every package file written into
            // the folder.
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A statement with the values it binds; plain text converts to one without values.
    /// </summary>
    internal sealed class Sql
    {
        /// <summary>
        /// Values is kept as given. With text alone it is an empty array, so Command binds nothing.
        /// </summary>
        public Sql(string text, params object[] values)
        {
            Text = text;
            Values = values;
        }

        public string Text { get; private set; }

        public object[] Values { get; private set; }

        /// <summary>
        /// Lets plain strings stand in Sql arrays and params lists, as in Site and in Execute
        /// calls.
        /// </summary>
        public static implicit operator Sql(string text)
        {
            return new Sql(text);
        }
    }
}
