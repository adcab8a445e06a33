using System;
using System.Data;
using System.Linq;
using Britevex.Objects;
using Xunit;
using Xunit.Abstractions;

namespace Britevex.Post.Tests
{
    public class SynchroTests
    {
        private readonly ITestOutputHelper output;

        public SynchroTests(ITestOutputHelper output)
        {
            this.output = output;
        }

        private static StandIn Site(string guid, params string[] statements)
        {
            StandIn site = new StandIn(StandIn.Site);
            site.Execute("insert into SSSysInfo(ParamName, ParamValue) values('DBID', '" + guid + "')",
                "insert into SMPostTable(ObjType, TableName, TableOrder) values('SY', 'TTPOSTOBJHASH', 1)");
            site.Execute(statements);
            return site;
        }

        private static string SendQueued(StandIn site, int package, int target)
        {
            site.Execute(
                "insert into SMPostVirtPacks(ID, Created, Target) values(" + package + ", to_date('2024-03-06 10:00:00','YYYY-MM-DD HH24:MI:SS'), " + target + ")",
                "update SMPostQueueInProcessing set VirtPack=" + package + " where VirtPack is null");
            return site.Download(package, target);
        }

        private void Dump(string title, PostReply reply)
        {
            output.WriteLine(title);
            foreach (PostReplyEntry e in reply.Entries)
                output.WriteLine("  " + e.Id.FullName + " " + (e.Error == null ? "ok" : e.Error.ToString()));
        }

        private void Dump(StandIn site, string sql)
        {
            DataTable t = site.Select(sql);
            output.WriteLine(sql);
            foreach (DataRow r in t.Rows)
                output.WriteLine("  " + string.Join(" | ", r.ItemArray.Select(v => Convert.ToString(v))));
        }

        [Fact]
        public void Explore()
        {
            using (StandIn a = Site("GUID-A",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(1, 'Bread', 10)",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(2, 'Milk', 5)",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(3, 'Salt', 1)",
                "insert into SMProcess(ProcessID, ProcessType) values('10', 'SYCP')",
                "insert into SMPostSynchroProcess(ProcessID, ProcessType, RemoteDB, ObjType, State) values('10', 'SYCP', 2, 'GR', 0)"))
            using (StandIn b = Site("GUID-B",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(1, 'Bread', 10)",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(2, 'Milk', 6)",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(4, 'Tea', 3)"))
            {
                PostReply dr = new PostReplyObject();
                a.Enqueue(1, 2, "SY", "GR\t10", PostAction.Add, 1188, null);
                string f = a.Download(1, 2, dr);
                Dump("download A", dr);
                Dump(a, "select * from SMPostSynchroProcess");
                PostReply r = b.Upload(f, 1);
                Dump("upload B", r);
                Dump(b, "select * from SMPostQueueInProcessing");
                Dump(b, "select * from SMPostQueueLink");
                dr = new PostReplyObject();
                string fb = SendQueued(b, 5, 1);
                r = a.Upload(fb, 2);
                Dump("upload A", r);
                Dump(a, "select * from SMPostSynchroItems");
                Dump(a, "select * from SMPostSynchroProcess");
            }
        }
    }
}
