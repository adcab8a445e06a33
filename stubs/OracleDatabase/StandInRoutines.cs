// Stand-in for the Oracle server's stored procedures and functions, written plainly in C# (not the real server code).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    internal sealed partial class OracleStandIn
    {
        internal sealed class Routine
        {
            public Routine(Func<OracleStandIn, object[], object> body, params string[] formals)
            {
                Body = body;
                Formals = formals;
            }

            public readonly Func<OracleStandIn, object[], object> Body;
            public readonly string[] Formals;
        }

        // Session state of this connection.
        private readonly string sessionId = Guid.NewGuid().ToString("N");
        private object sourceLocation;
        private string blobTable, blobField, blobCondition;
        private MemoryStream blobData;

        private static object Nothing(OracleStandIn s, object[] a) => null;

        private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);

        // Names as the callers in the library write them (owner dropped), with the formal parameter names.
        private static readonly Dictionary<string, Routine> Routines = new Dictionary<string, Routine>(StringComparer.OrdinalIgnoreCase)
        {
            ["Core.NewSession"] = new Routine(Nothing, "handle"),
            ["SMStartSMPostSession"] = new Routine(Nothing),
            ["AdminCore.SetSourceSMPostLocation"] = new Routine((s, a) => s.sourceLocation = a[0], "locID"),
            ["AdminCore.GetSMPostSourceLoc"] = new Routine((s, a) => s.sourceLocation),
            ["Post.IsCheckObjectVersionEnabled"] = new Routine((s, a) =>
                Text(s.Scalar("select PARAMVALUE from SSSYSINFO where PARAMNAME='CHECKOBJECTVERSION'")) == "1" ? "1" : "0"),
            ["Post.GetObjectVersion"] = new Routine((s, a) =>
                s.Scalar("select OBJVERSION from SMPOSTOBJVERSIONS where OBJTYPE=@p0 and OBJID=@p1", a[0], a[1]), "aObjType", "aObjID"),
            ["Post.SaveObjectVersion"] = new Routine((s, a) =>
                s.Upsert("SMPOSTOBJVERSIONS", 2, new[] { "OBJTYPE", "OBJID", "OBJVERSION" }, a), "aObjType", "aObjID", "aObjVersion"),
            ["Post.CheckObjectVersion"] = new Routine(CheckObjectVersion, "aObjType", "aObjID", "aObjVersion"),
            ["SMIsAllowedReceive"] = new Routine((s, a) =>
                Convert.ToInt64(s.Scalar("select count(*) from SMPOSTLOCATIONS where ID=@p0", a[0])) > 0 ? "1" : "0",
                "srcDb", "type", "id", "action", "paramInt", "paramStr", "flag"),
            ["SMIsSynchroObject"] = new Routine((s, a) =>
                Convert.ToInt64(s.Scalar("select count(*) from SMPOSTTABLE where OBJTYPE=@p0", a[0])) > 0 ? 1m : 0m, "type"),
            ["SMPostLoadObjArray"] = new Routine(LoadObjArray, "pObjType", "pWhere"),
            ["SMPostBeginUpdateDoc"] = new Routine(BeginUpdateDoc, "pSrcDb", "pType", "pID", "pCurrState", "pDocDate", "pTotalSum"),
            ["SMDocDelete"] = new Routine(DocDelete, "aDocType", "aID"),
            ["SMPostForward"] = new Routine(Nothing, "srcDb", "oType", "oID", "pInt", "pStr", "pTransMode", "pComment"),
            ["SMPostBeginUpdateAct"] = new Routine(Nothing, "pSrcDb", "pType", "pID", "pNewState", "pIsAutoBlock"),
            ["SMPostEndUpdateDoc"] = new Routine(Nothing, "pType", "pID", "pPrevState"),
            ["SMPostEndDeleteDoc"] = new Routine(Nothing, "pType", "pID", "pPrevState", "pDocDate", "pTotalSum"),
            ["AdminOffice.SMPostRevokeRole"] = new Routine(Nothing, "m", "r", "p"),
            ["AdminOffice.SMPostCreatePosRole"] = new Routine(Nothing, "p"),
            ["AdminOffice.SMPostGrantPosRoles"] = new Routine(Nothing, "p"),
            ["SMPostImportDatabase"] = new Routine((s, a) =>
                a[2] = (decimal)s.Upsert("SVDATABASES", 1, new[] { "DBID", "DBNAME" }, Bytes(a[0]), a[1]), "pDbId", "pDbName", "pNewItem"),
            ["SMPostImportSysInfo"] = new Routine((s, a) =>
                a[3] = (decimal)s.Upsert("SVSYSINFOEX", 2, new[] { "DBID", "PARAMNAME", "PARAMVALUE" }, Bytes(a[0]), a[1], a[2]),
                "pDbId", "pParamName", "pParamValue", "pNewItem"),
            ["Post.SetSynchroProcessState"] = new Routine((s, a) =>
                s.Upsert("SMPOSTSYNCHROPROCESS", 2, new[] { "PROCESSID", "PROCESSTYPE", "STATE", "REMOTEDB", "OBJTYPE", "CONDITION" },
                    a[0], a[3], a[1], a[2], a[4], a[5]),
                "aProcessID", "aState", "aRemoteDB", "aProcessType", "aObjType", "aCondition"),
            ["Post.PostObject"] = new Routine(PostObject, "pTargetDb", "pObjType", "pObjID", "pInt", "pStr", "pTransMode", "pComment"),
            ["Core.LockObject"] = new Routine(LockObject, "fLock", "pObjType", "pObjID"),
            ["BLOBProcess.BLOBInit"] = new Routine(BlobInit, "aTable", "aField", "aCondition"),
            ["BLOBProcess.BLOBWriteFull"] = new Routine(BlobWrite, "aBuffer"),
            ["BLOBProcess.BLOBFlush"] = new Routine(BlobFlush),
            ["SMPostExecRequest"] = new Routine((s, a) =>
                s.Exec("insert into SMPOSTREQUESTLOG(PROCNAME, PARAM, TARGET, EXECTIME) values(@p0, @p1, @p2, @p3)", a[0], a[1], a[2], DateTime.Now),
                "rqProcName", "rqParam", "rqTarget"),
        };

        private Routine FindRoutine(string name)
        {
            string key = string.Join(".", SqlDialect.DropOwner(name.Split('.'), IsTableOrRoutine));
            if (!Routines.TryGetValue(key, out var routine))
                throw OracleException.Raise(6550, "PLS-00201: identifier '" + name + "' must be declared");
            return routine;
        }

        // Runs a routine with its arguments in formal order (missing ones are null).
        private object Invoke(Routine routine, IList<object> args)
        {
            var all = new object[routine.Formals.Length];
            if (args.Count > all.Length)
                throw OracleException.Raise(6550, "PLS-00306: wrong number or types of arguments in call");
            args.CopyTo(all, 0);
            return routine.Body(this, all);
        }

        private OracleDataReader CallProcedure(OracleCommand cmd)
        {
            var ret = cmd.Parameters.Cast<OracleParameter>().FirstOrDefault(p => p.Direction == ParameterDirection.ReturnValue);
            var given = cmd.Parameters.Cast<OracleParameter>().Where(p => p != ret).ToList();
            string name = string.Join(".", SqlDialect.DropOwner(cmd.CommandText.Split('.'), IsTableOrRoutine));
            if (!Routines.ContainsKey(name) && ret != null && ret.OracleDbType == OracleDbType.RefCursor && tables.ContainsKey(name))
            {
                ret.Value = Cursor(name, given);
                return Empty(-1);
            }
            var routine = FindRoutine(cmd.CommandText);
            // Formals that no given parameter names stay null here, and Invoke likewise pads
            // missing arguments with null; Oracle instead uses a formal's declared default and
            // rejects the call with PLS-00306 when an omitted argument has none.
            var args = new object[routine.Formals.Length];
            var bound = new OracleParameter[args.Length];
            for (int k = 0; k < given.Count; k++)
            {
                var p = given[k];
                int i = Array.FindIndex(routine.Formals, f => f.Equals(p.ParameterName.TrimStart(':'), StringComparison.OrdinalIgnoreCase));
                if (i < 0 || i >= args.Length)
                    throw OracleException.Raise(6550, "PLS-00306: wrong number or types of arguments in call to '" + name + "'");
                bound[i] = p;
                args[i] = p.Direction == ParameterDirection.Output ? null : ArgValue(p);
            }
            object result = routine.Body(this, args);
            for (int i = 0; i < args.Length; i++)
                if (bound[i] != null && (bound[i].Direction == ParameterDirection.Output || bound[i].Direction == ParameterDirection.InputOutput))
                    bound[i].Value = OutValue(args[i], bound[i].OracleDbType);
            if (ret != null)
                ret.Value = OutValue(result, ret.OracleDbType);
            return Empty(-1);
        }

        // A function named as a table or view: a cursor over its rows, filtered by the named
        // parameters as column = value.
        private OracleRefCursor Cursor(string name, List<OracleParameter> filters)
        {
            var table = Table(name);
            var where = new List<string>();
            var values = new List<object>();
            foreach (var p in filters)
            {
                var column = table.Columns.FirstOrDefault(c => c.Name.Equals(p.ParameterName.TrimStart(':'), StringComparison.OrdinalIgnoreCase));
                if (column == null)
                    throw OracleException.Raise(6550, "PLS-00306: wrong number or types of arguments in call to '" + name + "'");
                where.Add("\"" + column.Name + "\"=@p" + values.Count.ToString(CultureInfo.InvariantCulture));
                values.Add(ArgValue(p));
            }
            string sql = "select * from \"" + table.Name + "\"" + (where.Count > 0 ? " where " + string.Join(" and ", where) : "");
            return new OracleRefCursor(Query(sql, values.ToArray()));
        }

        // Updates the row with the first `keys` columns as its key, or inserts it: 1 when inserted.
        private int Upsert(string table, int keys, string[] columns, params object[] values)
        {
            string p(int i) => "@p" + i.ToString(CultureInfo.InvariantCulture);
            string set = string.Join(", ", columns.Skip(keys).Select((c, i) => c + "=" + p(i + keys)));
            string where = string.Join(" and ", columns.Take(keys).Select((c, i) => c + "=" + p(i)));
            if (Exec("update " + table + " set " + set + " where " + where, values) > 0)
                return 0;
            Exec("insert into " + table + "(" + string.Join(", ", columns) + ") values(" + string.Join(", ", columns.Select((c, i) => p(i))) + ")", values);
            return 1;
        }

        private static object Bytes(object v)
        {
            return v is string s ? Convert.FromHexString(s) : v;
        }

        private static object CheckObjectVersion(OracleStandIn s, object[] a)
        {
            var stored = s.Scalar("select OBJVERSION from SMPOSTOBJVERSIONS where OBJTYPE=@p0 and OBJID=@p1", a[0], a[1]);
            if (stored is DateTime saved && a[2] is DateTime incoming && incoming < saved)
                throw Refuse(string.Format(CultureInfo.InvariantCulture, "Версия объекта {0} {1} ({2:dd.MM.yyyy HH:mm:ss}) старше сохранённой ({3:dd.MM.yyyy HH:mm:ss})",
                    a[0], a[1], incoming, saved));
            return null;
        }

        // Fills TTPOSTOBJ with the first key column of the type's first table for the rows that match the where-text.
        private static object LoadObjArray(OracleStandIn s, object[] a)
        {
            s.Exec("delete from TTPOSTOBJ");
            var table = s.Table(Text(s.Scalar("select TABLENAME from SMPOSTTABLE where OBJTYPE=@p0 order by TABLEORDER", a[0])));
            var key = table.Columns.OrderBy(c => c.Pk == 0 ? long.MaxValue : c.Pk).First();
            s.Exec("insert into TTPOSTOBJ(OBJID) select distinct \"" + key.Name + "\" from \"" + table.Name + "\"" + s.Where(a[1]));
            return null;
        }

        private static object BeginUpdateDoc(OracleStandIn s, object[] a)
        {
            using (var r = s.Query("select DOCSTATE, CREATEDAT, TOTALSUM from SMDOCUMENTS where DOCTYPE=@p0 and ID=@p1", a[1], a[2]))
            {
                bool found = r.Read();
                a[3] = found ? r.GetValue(0) : -1m;
                a[4] = found ? r.GetValue(1) : null;
                a[5] = found ? r.GetValue(2) : null;
            }
            return null;
        }

        // Deletes the document's rows from every table of its type, last table first
        // (document tables: column 1 is the id, column 2 the type).
        private static object DocDelete(OracleStandIn s, object[] a)
        {
            var names = new List<string>();
            using (var r = s.Query("select TABLENAME from SMPOSTTABLE where OBJTYPE=@p0 order by TABLEORDER desc", a[0]))
                while (r.Read())
                    names.Add(r.GetString(0));
            foreach (string name in names)
            {
                var table = s.Table(name);
                if (table.Columns.Count >= 2)
                    s.Exec("delete from \"" + table.Name + "\" where \"" + table.Columns[0].Name + "\"=@p0 and \"" + table.Columns[1].Name + "\"=@p1", a[1], a[0]);
            }
            return null;
        }

        private static object PostObject(OracleStandIn s, object[] a)
        {
            decimal seq = Convert.ToDecimal(s.Scalar("select coalesce(max(ENQSEQ), 0) + 1 from SMPOSTQUEUEINPROCESSING"), CultureInfo.InvariantCulture);
            s.Exec("insert into SMPOSTQUEUEINPROCESSING(ENQTIME, ENQSEQ, TARGET, OBJTYPE, OBJID, PARAMINT, PARAMSTR, TRANSFLAGS, COMMENTARY)"
                + " values(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", DateTime.Now, seq, a[0], a[1], a[2], a[3], a[4], a[5], a[6]);
            return seq;
        }

        // '1' locks the object for this session, '0' unlocks it.
        private static object LockObject(OracleStandIn s, object[] a)
        {
            if (Text(a[0]) != "1")
            {
                s.Exec("delete from SMOBJLOCKS where OBJTYPE=@p0 and OBJID=@p1 and SESSIONID=@p2", a[1], a[2], s.sessionId);
                return null;
            }
            object holder = s.Scalar("select SESSIONID from SMOBJLOCKS where OBJTYPE=@p0 and OBJID=@p1", a[1], a[2]);
            if (holder == null)
                s.Exec("insert into SMOBJLOCKS(OBJTYPE, OBJID, SESSIONID) values(@p0, @p1, @p2)", a[1], a[2], s.sessionId);
            else if (Text(holder) != s.sessionId)
                throw Refuse("Объект " + a[1] + " " + a[2] + " заблокирован другим сеансом");
            return null;
        }

        private static object BlobInit(OracleStandIn s, object[] a)
        {
            var table = s.Table(Text(a[0]));
            var field = table.Columns.FirstOrDefault(c => c.Name.Equals(Text(a[1]), StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw Refuse("Поле " + a[1] + " не найдено в таблице " + a[0]);
            s.blobTable = table.Name;
            s.blobField = field.Name;
            s.blobCondition = Text(a[2]);
            s.blobData = new MemoryStream();
            return null;
        }

        private static object BlobWrite(OracleStandIn s, object[] a)
        {
            if (s.blobData == null)
                throw Refuse("BLOBInit не вызван");
            if (a[0] is byte[] chunk)
                s.blobData.Write(chunk, 0, chunk.Length);
            return null;
        }

        private static object BlobFlush(OracleStandIn s, object[] a)
        {
            if (s.blobData == null)
                throw Refuse("BLOBInit не вызван");
            byte[] data = s.blobData.ToArray();
            s.blobData = null;
            s.Exec("update \"" + s.blobTable + "\" set \"" + s.blobField + "\"=@p0" + s.Where(s.blobCondition), data);
            return null;
        }
    }
}
