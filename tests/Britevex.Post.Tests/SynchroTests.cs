using System;
using System.Data;
using System.Linq;
using Britevex.Objects;
using Xunit;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// Synchronization processes (SY objects) between site A (location 1) and site B (location 2),
    /// each query and answer going through the host's download and upload.
    /// </summary>
    public class SynchroTests
    {
        // GR objects under the condition ID < 10: 1 equal, 2 different, 3 only at A, 4 only at B.
        private static StandIn SiteA()
        {
            // Group 50 lies outside the condition, so its differing price at B is never compared
            // or transferred, and it keeps A's value after a transfer.
            return Site("GUID-A", (1, "Bread", 10), (2, "Milk", 5), (3, "Salt", 1), (50, "Other", 1));
        }

        private static StandIn SiteB()
        {
            return Site("GUID-B", (1, "Bread", 10), (2, "Milk", 6), (4, "Tea", 3), (50, "Other", 2));
        }

        /// <summary>
        /// Each site maps type SY to TTPOSTOBJHASH and then inserts its own groups, bound as ints
        /// and strings.
        /// </summary>
        private static StandIn Site(string guid, params (int Id, string Name, int Price)[] groups)
        {
            StandIn site = new StandIn(StandIn.Site);
            site.Execute(
                new Sql("insert into SSSysInfo(ParamName, ParamValue) values('DBID', :p0)", guid),
                "insert into SMPostTable(ObjType, TableName, TableOrder) values('SY', 'TTPOSTOBJHASH', 1)");
            site.Execute(groups.Select(g => new Sql("insert into GOODSGROUPS(ID, NAME, PRICE) values(:p0, :p1, :p2)", g.Id, g.Name, g.Price)).ToArray());
            return site;
        }

        /// <summary>
        /// The rows of a ready process that a user sets up at A, with its items.
        /// </summary>
        private static void Process(StandIn a, string id, string type, string parent, int remoteDb, params string[] items)
        {
            // A child process names its parent with type SYCP, and a root process has null there.
            // Each process compares GR objects, starts in State 0, and each of its items starts in
            // Result 0.
            a.Execute(
                new Sql("insert into SMProcess(ProcessID, ProcessType, ParentProcessID, ParentProcessType) values(:p0, :p1, :p2, :p3)",
                    id, type, parent, parent == null ? null : "SYCP"),
                new Sql("insert into SMPostSynchroProcess(ProcessID, ProcessType, RemoteDB, ObjType, State) values(:p0, :p1, :p2, 'GR', 0)", id, type, remoteDb));
            a.Execute(items.Select(i => new Sql("insert into SMPostSynchroItems(ProcessID, ProcessType, ObjID, Result) values(:p0, :p1, :p2, 0)", id, type, i)).ToArray());
        }

        /// <summary>
        /// Puts what Post.PostObject queued into a virtual package, as the host's queue does, and
        /// writes the package file.
        /// </summary>
        private static string Package(StandIn site, int package, int target)
        {
            // Every queue row not yet in a package goes into this one, so the rows B queued while
            // loading A's query form its answer.
            site.Execute(
                new Sql("insert into SMPostVirtPacks(ID, Created, Target) values(:p0, Sysdate, :p1)", package, target),
                new Sql("update SMPostQueueInProcessing set VirtPack=:p0 where VirtPack is null", package));
            return site.Download(package, target);
        }

        /// <summary>
        /// Sends the query of process id from A to B and B's answer back to A.
        /// </summary>
        private static void Cycle(StandIn a, StandIn b, int package, string id, int signature, string condition = null)
        {
            // The process is named by type GR, a tab and its id. The signature goes to ParamInt
            // and the optional condition to ParamStr.
            a.Enqueue(package, 2, "SY", "GR\t" + id, PostAction.Add, signature, condition);
            // B loads the query from source 1, and Package sends B's answer back to A, which loads
            // it from source 2. Any error entry fails the test.
            Assert.All(b.Upload(a.Download(package, 2), 1).Entries, e => Assert.Null(e.Error));
            Assert.All(a.Upload(Package(b, package, 1), 2).Entries, e => Assert.Null(e.Error));
        }

        private static void Compare(StandIn a, StandIn b)
        {
            Process(a, "10", "SYCP", null, 2);
            // The compare process starts with no items, and the answer creates one for each object
            // under the condition found at either site.
            Cycle(a, b, 1, "10", 1188, "ID < 10");
        }

        private static string Items(StandIn a, string id)
        {
            // Rows are sorted by ObjID as text, which matches numeric order for the one-digit ids
            // used here.
            DataTable items = a.Select("select ObjID, Result from SMPostSynchroItems where ProcessID=:p0 order by ObjID", id);
            // Result is read as a number and shown by its PostSynchroCompare name, giving for
            // example "2 Different".
            return string.Join(", ", items.Rows.Cast<DataRow>().Select(r => r["OBJID"] + " " + (PostSynchroCompare)Convert.ToInt32(r["RESULT"])));
        }

        private static PostSynchroState State(StandIn a, string id)
        {
            return (PostSynchroState)a.Scalar<int>("select State from SMPostSynchroProcess where ProcessID=:p0", id);
        }

        [Fact]
        public void CompareCycleRecordsResultOfEveryObject()
        {
            using (StandIn a = SiteA())
            using (StandIn b = SiteB())
            {
                Compare(a, b);

                // Group 1 is equal, group 2 differs in price, group 3 is at A only and group 4 is
                // at B only. Group 50 falls outside ID < 10 and is not listed.
                Assert.Equal("1 Equals, 2 Different, 3 Exist, 4 Miss", Items(a, "10"));
                Assert.Equal(PostSynchroState.InProgress, State(a, "10"));
            }
        }

        [Fact]
        public void TransferCycleWritesObjectsOfBAndDeletesWhatBLacks()
        {
            using (StandIn a = SiteA())
            using (StandIn b = SiteB())
            {
                Compare(a, b);
                // Items 2, 3 and 4 are the ones the compare found different or at one site only.
                // The equal item 1 is left out.
                Process(a, "11", "SYT", "10", 2, "2", "3", "4");
                Cycle(a, b, 2, "11", 2277);

                // After the answer, A holds B's version. Group 2 has price 6, group 4 is added,
                // group 3 is deleted because B lacks it, and group 50 is unchanged.
                Assert.Equal("1 Bread 10, 2 Milk 6, 4 Tea 3, 50 Other 1",
                    string.Join(", ", a.Select("select ID, NAME, PRICE from GOODSGROUPS order by ID").Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray))));
                Assert.Equal("2 Updated, 3 Exist, 4 Created", Items(a, "11"));
                Assert.Equal(PostSynchroState.InProgress, State(a, "11"));
            }
        }

        [Fact]
        public void RestoreCycleConfirmsObjectsThatMatchA()
        {
            using (StandIn a = SiteA())
            using (StandIn b = SiteB())
            {
                Compare(a, b);
                // B is restored from A by the ordinary post; then the SYR process checks it.
                a.Enqueue(2, 2, "GR", "2");
                a.Enqueue(2, 2, "GR", "3");
                a.Enqueue(2, 2, "GR", "4", PostAction.remove);
                Assert.All(b.Upload(a.Download(2, 2), 1).Entries, e => Assert.Null(e.Error));
                Process(a, "12", "SYR", "10", 2, "1", "2", "3", "4");
                // The SYR query carries no condition.
                a.Enqueue(3, 2, "SY", "GR\t12", PostAction.Add, 2299);
                Assert.All(b.Upload(a.Download(3, 2), 1).Entries, e => Assert.Null(e.Error));
                // An item that A dropped after the query is made again from B's answer.
                a.Execute(new Sql("delete from SMPostSynchroItems where ProcessID=:p0 and ObjID=:p1", "12", "4"));
                // Package 3 at B is apart from A's package 3, since each database has its own
                // package table.
                Assert.All(a.Upload(Package(b, 3, 1), 2).Entries, e => Assert.Null(e.Error));

                // The four results equal those of the compare cycle, and the dropped item 4 is
                // back, giving a count of 4.
                Assert.Equal("1 Equals, 2 Different, 3 Exist, 4 Miss", Items(a, "12"));
                Assert.Equal(4, a.Scalar<int>("select count(*) from SMPostSynchroItems where ProcessID=:p0 and ProcessType=:p1", "12", "SYR"));
                Assert.Equal(PostSynchroState.InProgress, State(a, "12"));
            }
        }

        [Fact]
        public void AnswersNotMatchingTheirProcessAreRefused()
        {
            using (StandIn a = SiteA())
            using (StandIn b = SiteB())
            {
                // Process 11 holds item 2. Process 12 names remote database 3, while the answers
                // come from location 2.
                Process(a, "11", "SYT", "10", 2, "2");
                Process(a, "12", "SYT", "10", 3); // a process with database 3
                // Each of the three answers is wrong in one way. GR 2 carries signature 5566 for
                // the SYT process named in ParamStr. SY WI 11 names process 11 with type WI,
                // though that process compares GR. SY GR 12 answers a process whose remote
                // database is 3.
                b.Enqueue(1, 1, "GR", "2", PostAction.Add, 5566, "SYT\t11");
                b.Enqueue(1, 1, "SY", "WI\t11", PostAction.Add, 5544);
                b.Enqueue(1, 1, "SY", "GR\t12", PostAction.Add, 5544);
                PostReply reply = a.Upload(b.Download(1, 1), 2);

                Assert.Equal(new[] { "GR 2", "SY WI\t11", "SY GR\t12" }, reply.Entries.Select(e => e.Id.FullName));
                Assert.Equal("Сигнатура процесса не соответствует его типу. Тип=«SYT», ParamInt=5566", reply.Entries[0].Error.Message);
                Assert.StartsWith("Несоответствие типа объекта процесса синхронизации «11»", reply.Entries[1].Error.Message);
                Assert.StartsWith("Несоответствие БД процесса синхронизации «12»", reply.Entries[2].Error.Message);
                // No refused answer changes A: group 2 keeps price 5, and its item keeps Result 0,
                // shown as NotDefined.
                Assert.Equal(5m, a.Scalar<decimal>("select PRICE from GOODSGROUPS where ID=2"));
                Assert.Equal("2 NotDefined", Items(a, "11"));
            }
        }
    }
}
