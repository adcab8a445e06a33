/*
 * Runs object types through a full exchange: site A gets rows and queue entries and downloads a
 * package, then site B uploads it, and the tests check the reply's errors per object and the
 * tables B ends up with. Each site is built from StandIn.Site's shared statements plus the test's
 * own schema, SMPostTable registrations and rows, and those registrations name the tables of a
 * type in TABLEORDER. Entries are queued with Enqueue under the same package and target numbers
 * that Download is later given. Each entry is read back from the reply by its "type id" full name.
 * After a refusal the tests also check that B's rows are left as they were.
 */
using System;
using System.Data;
using System.Linq;
using Britevex.Objects;
using Xunit;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// Each object type's adapter through a download at site A and an upload at site B.
    /// </summary>
    public class AdapterTests
    {
        /// <summary>
        /// The shared statements go first, so a test's own rows and create statements rely on that
        /// schema; SMDOCUMENTS, SMSPEC and GOODSGROUPS are filled here without any test creating
        /// them.
        /// </summary>
        private static StandIn Site(params Sql[] statements)
        {
            return new StandIn(StandIn.Site.Concat(statements).ToArray());
        }

        /// <summary>
        /// The routines read these rows ordered by TABLEORDER, so order 1 is the type's first
        /// table: LoadObjArray takes its key from it, and DocDelete goes through the tables from
        /// the highest order down.
        /// </summary>
        private static Sql PostTable(string type, string table, int order)
        {
            return new Sql("insert into SMPostTable(ObjType, TableName, TableOrder) values(:p0, :p1, :p2)", type, table, order);
        }

        /// <summary>
        /// Every document gets the same CREATEDAT and a TOTALSUM of 30, so only id, type and state
        /// differ; BeginUpdateDoc reads state, date and sum back by DOCTYPE and ID and gives a
        /// state of -1 with a null date and sum when no row matches.
        /// </summary>
        private static Sql Doc(string id, string type, int state)
        {
            return new Sql("insert into SMDOCUMENTS(ID, DOCTYPE, DOCSTATE, CREATEDAT, TOTALSUM) values(:p0, :p1, :p2, :p3, 30)",
                id, type, state, new DateTime(2024, 3, 1, 10, 0, 0));
        }

        // Package 1 of site A to location 2, loaded at B from location 1.
        private static PostReply Transfer(StandIn a, StandIn b)
        {
            return b.Upload(a.Download(1, 2), 1);
        }

        private static string Error(PostReply reply, string fullName)
        {
            // Single throws unless exactly one entry has that full name (type code, a space, then
            // the object id), so a missing or doubled entry fails the test here; ToString keeps
            // the exception message, which the tests match with Assert.Contains.
            Exception error = reply.Entries.Single(e => e.Id.FullName == fullName).Error;
            return error == null ? null : error.ToString();
        }

        private static string[] Column(StandIn site, string sql)
        {
            // Only the first column is read and turned into text, so numbers compare as strings
            // such as "150", and a NULL becomes an empty string.
            return site.Select(sql).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToArray();
        }

        [Fact]
        public void DocumentDeleteRemovesRowsOfEveryTable()
        {
            using (StandIn a = Site())
            using (StandIn b = Site(Doc("D1", "WI", 1), Doc("D2", "WI", 1),
                "insert into SMSPEC(DOCID, DOCTYPE, SPECITEM, ARTICLE) values('D1', 'WI', 1, 'A1')",
                "insert into SMSPEC(DOCID, DOCTYPE, SPECITEM, ARTICLE) values('D2', 'WI', 1, 'A1')"))
            {
                a.Enqueue(1, 2, "WI", "D1", PostAction.Delete);
                // D9 exists at neither site, yet its delete must still come back without an error,
                // as the checks below require of both entries.
                a.Enqueue(1, 2, "WI", "D9", PostAction.Delete);
                PostReply reply = Transfer(a, b);

                Assert.Equal(2, reply.Entries.Count);
                Assert.All(reply.Entries, e => Assert.Null(e.Error));
                // D2 stays in both tables, so the delete matched D1 by id and type and did not
                // empty the tables.
                Assert.Equal(new[] { "D2" }, Column(b, "select ID from SMDOCUMENTS"));
                Assert.Equal(new[] { "D2" }, Column(b, "select DOCID from SMSPEC"));
            }
        }

        [Fact]
        public void ActMarkDocumentAndProcessedOrderTakeTheirOwnSteps()
        {
            // Both sites get the same schema: AC and UD each have SMDOCUMENTS first and their own
            // detail table second, and OR has SMDOCUMENTS alone.
            Sql[] types =
            {
                "create table SMDOCPROPS(DOCID VARCHAR2(50) not null, DOCTYPE CHAR(2) not null, PARAMNAME VARCHAR2(100) not null, PARAMVALUE VARCHAR2(255), primary key(DOCID, DOCTYPE, PARAMNAME))",
                "create table SMSPECTOBACCOUD(DOCID VARCHAR2(50) not null, DOCTYPE CHAR(2) not null, SPECITEM NUMBER(10) not null, MARKCODE VARCHAR2(200), primary key(DOCID, DOCTYPE, SPECITEM))",
                PostTable("AC", "SMDOCUMENTS", 1), PostTable("AC", "SMDOCPROPS", 2),
                PostTable("UD", "SMDOCUMENTS", 1), PostTable("UD", "SMSPECTOBACCOUD", 2),
                PostTable("OR", "SMDOCUMENTS", 1),
            };
            using (StandIn a = Site(types))
            using (StandIn b = Site(types))
            {
                // A3 exists only at B, so the delete that A queues for it acts on B's row.
                b.Execute(Doc("A3", "AC", 1));
                a.Execute(Doc("A1", "AC", 3), Doc("U1", "UD", 1), Doc("O1", "OR", 1),
                    "insert into SMDOCPROPS(DOCID, DOCTYPE, PARAMNAME, PARAMVALUE) values('A1', 'AC', 'System.AutoBlockAC', '1')",
                    "insert into SMSPECTOBACCOUD(DOCID, DOCTYPE, SPECITEM, MARKCODE) values('U1', 'UD', 1, '0104600000000017\u001d21ABC')");
                a.Enqueue(1, 2, "AC", "A1");
                a.Enqueue(1, 2, "AC", "A3", PostAction.Delete);
                a.Enqueue(1, 2, "UD", "U1");
                // The handling value travels as the entry's integer parameter.
                a.Enqueue(1, 2, "OR", "O1", paramInt: (int)PostObjectHandling.UD);
                PostReply reply = Transfer(a, b);

                // A Done act with its auto-block flag is written with its properties.
                Assert.Null(Error(reply, "AC A1"));
                Assert.Equal("1", b.Scalar<string>("select PARAMVALUE from SMDOCPROPS where DOCID='A1'"));
                // A removed act carries no content and is deleted.
                Assert.Null(Error(reply, "AC A3"));
                Assert.Equal(0, b.Scalar<int>("select count(*) from SMDOCUMENTS where ID='A3'"));
                // The mark codes of a UD document are read without separators.
                Assert.Null(Error(reply, "UD U1"));
                Assert.Equal("010460000000001721ABC", b.Scalar<string>("select MARKCODE from SMSPECTOBACCOUD where DOCID='U1'"));
                // An order with UD handling needs its COM processor, which can't be had here.
                Assert.IsType<ArgumentNullException>(reply.Entries.Single(e => e.Id.FullName == "OR O1").Error);
                // The failed order leaves no SMDOCUMENTS row at B.
                Assert.Equal(0, b.Scalar<int>("select count(*) from SMDOCUMENTS where ID='O1'"));
            }
        }

        [Fact]
        public void DatabaseRegistryImportsDatabasesFirstAndNeedsItsScheme()
        {
            // The object id is the hex text of the key that dbId holds as bytes; the
            // SMPostImportDatabase routine turns such text back into bytes with
            // Convert.FromHexString before it writes SVDATABASES.
            const string id = "00112233445566778899AABBCCDDEEFF";
            byte[] dbId = Convert.FromHexString(id);
            Sql[] scheme = { PostTable("CF", "SVDATABASES", 1), PostTable("CF", "SVSYSINFOEX", 2) };
            // At B an info row needs its database row first, as a foreign key would have it.
            Sql reference = "create trigger SVSYSINFOEX_DB before insert on SVSYSINFOEX"
                + " when not exists(select * from SVDATABASES where DBID=new.DBID) begin select raise(abort, 'no database'); end";
            using (StandIn a = Site(scheme))
            using (StandIn b = Site(scheme.Append(reference).ToArray()))
            using (StandIn c = Site(PostTable("CF", "SVDATABASES", 1)))
            {
                // A holds one database row and one info row for it, and both belong to the single
                // CF object queued next.
                a.Execute(new Sql("insert into SVDATABASES(DBID, DBNAME) values(:p0, 'Shop 7')", dbId),
                    new Sql("insert into SVSYSINFOEX(DBID, PARAMNAME, PARAMVALUE) values(:p0, 'DBVERSION', '4.5')", dbId));
                a.Enqueue(1, 2, "CF", id);
                // One package serves two uploads: b has the same two-table registration as A,
                // while c registers only SVDATABASES for CF.
                string file = a.Download(1, 2);

                PostReply reply = b.Upload(file, 1);
                Assert.Null(Error(reply, "CF " + id));
                Assert.Equal("Shop 7", b.Scalar<string>("select DBNAME from SVDATABASES where DBID=:p0", dbId));
                Assert.Equal("4.5", b.Scalar<string>("select PARAMVALUE from SVSYSINFOEX where DBID=:p0", dbId));

                // At c the package's tables do not fit the one-table registration, so the object
                // is refused and no SVDATABASES row remains.
                reply = c.Upload(file, 1);
                Assert.Contains("Неверные данные в таблице SVPOSTTABLE для объекта CF", Error(reply, "CF " + id));
                Assert.Equal(0, c.Scalar<int>("select count(*) from SVDATABASES"));
            }
        }

        [Fact]
        public void RequestRunsOnlyWhenTheDatabaseKnowsIt()
        {
            // Both sites can run Stock.Recalc and Price.Reload; Debt.Close is added below at A
            // only.
            Sql[] requests =
            {
                "create table SMPOSTREQUESTS(PROCNAME VARCHAR2(100) not null primary key)",
                PostTable("RQ", "SMPOSTREQUESTS", 1),
                "insert into SMPOSTREQUESTS(PROCNAME) values('Stock.Recalc')",
                "insert into SMPOSTREQUESTS(PROCNAME) values('Price.Reload')",
            };
            using (StandIn a = Site(requests))
            using (StandIn b = Site(requests))
            {
                // B never gets Debt.Close, so that request is sent and then refused on upload.
                a.Execute("insert into SMPOSTREQUESTS(PROCNAME) values('Debt.Close')");
                a.Enqueue(1, 2, "RQ", "Stock.Recalc", paramStr: "store=2");
                a.Enqueue(1, 2, "RQ", "Price.Reload", commentary: "Site C");
                a.Enqueue(1, 2, "RQ", "Debt.Close");
                PostReply reply = Transfer(a, b);

                // Without a target the request is also forwarded.
                Assert.Null(Error(reply, "RQ Stock.Recalc"));
                Assert.Null(Error(reply, "RQ Price.Reload"));
                Assert.Contains("В базе не предусмотрено выполнение команды Debt.Close", Error(reply, "RQ Debt.Close"));
                // SMPostExecRequest writes rqParam to PARAM and rqTarget to TARGET, so these rows
                // show paramStr landing in PARAM and the commentary in TARGET; ordering by
                // PROCNAME puts Price.Reload before Stock.Recalc, and the refused Debt.Close adds
                // no third row.
                DataTable log = b.Select("select PROCNAME, PARAM, TARGET from SMPostRequestLog order by PROCNAME");
                Assert.Equal(new object[] { "Price.Reload", DBNull.Value, "Site C" }, log.Rows[0].ItemArray);
                Assert.Equal(new object[] { "Stock.Recalc", "store=2", DBNull.Value }, log.Rows[1].ItemArray);
                Assert.Equal(2, log.Rows.Count);
            }
        }

        [Fact]
        public void BulkDeleteRemovesFilteredObjectsMissingFromTheList()
        {
            // OA is registered with TTPOSTOBJ as its table, which LoadObjArray empties and then
            // refills with the key values of the rows that match the where-text.
            using (StandIn a = Site(PostTable("OA", "TTPOSTOBJ", 1),
                "insert into GOODSGROUPS(ID, NAME) values(1, 'Bread')", "insert into GOODSGROUPS(ID, NAME) values(5, 'Milk')"))
            using (StandIn b = Site(PostTable("OA", "TTPOSTOBJ", 1),
                "insert into GOODSGROUPS(ID, NAME) values(5, 'Milk')", "insert into GOODSGROUPS(ID, NAME) values(7, 'Tea')",
                "insert into GOODSGROUPS(ID, NAME) values(9, 'Salt')", "insert into GOODSGROUPS(ID, NAME) values(150, 'Soap')"))
            {
                // With the filter ID < 100, A's groups 1 and 5 pass; at B, 7 and 9 also pass but
                // are missing from A's list, so they go, 5 is kept, and 150 lies outside the
                // filter. Group 1 is not added, since the entry only deletes.
                a.Enqueue(1, 2, "OA", "GR", paramStr: "ID < 100");
                Assert.Null(Error(Transfer(a, b), "OA GR"));
                Assert.Equal(new[] { "5", "150" }, Column(b, "select ID from GOODSGROUPS order by ID"));

                // Each delete takes its object's lock, here held by another session.
                b.Execute("insert into GOODSGROUPS(ID, NAME) values(8, 'Salt')",
                    "insert into SMObjLocks(ObjType, ObjID, SessionID) values('GR', '8', 'other')");
                // In package 2 the same filter leaves group 8 as the only one to delete, but
                // LockObject finds its lock held by session 'other', which is not the connection's
                // own session id, so it refuses and 8 stays.
                a.Enqueue(2, 2, "OA", "GR", paramStr: "ID < 100");
                Assert.Contains("GR 8 заблокирован", Error(b.Upload(a.Download(2, 2), 1), "OA GR"));
                Assert.Equal(new[] { "5", "8", "150" }, Column(b, "select ID from GOODSGROUPS order by ID"));
            }
        }

        [Fact]
        public void BarcodeIsWrittenByKeyAndOtherEquipmentIdsCarryNothing()
        {
            // The primary key spans KIND and CODE, and the ids queued below join the two with a
            // tab.
            Sql[] items =
            {
                "create table EQITEMS(KIND VARCHAR2(20) not null, CODE VARCHAR2(50) not null, ARTICLE VARCHAR2(50), primary key(KIND, CODE))",
                PostTable("EQ", "EQITEMS", 1),
            };
            using (StandIn a = Site(items))
            using (StandIn b = Site(items))
            {
                a.Execute("insert into EQITEMS(KIND, CODE, ARTICLE) values('Barcode', '4600001', 'A1')",
                    "insert into EQITEMS(KIND, CODE, ARTICLE) values('Scale', '12', 'A2')");
                // Barcode 4600001 has a different article at B and must be overwritten, while
                // Barcode 4600002 is absent from A and must be kept.
                b.Execute("insert into EQITEMS(KIND, CODE, ARTICLE) values('Barcode', '4600001', 'Old')",
                    "insert into EQITEMS(KIND, CODE, ARTICLE) values('Barcode', '4600002', 'A3')");
                a.Enqueue(1, 2, "EQ", "Barcode\t4600001");
                a.Enqueue(1, 2, "EQ", "Scale\t12");
                PostReply reply = Transfer(a, b);

                Assert.All(reply.Entries, e => Assert.Null(e.Error));
                // No Scale row appears at B even though A sent Scale 12 without an error, so only
                // the barcode row is written.
                Assert.Equal(new[] { "4600001 A1", "4600002 A3" }, Column(b, "select CODE || ' ' || ARTICLE from EQITEMS order by KIND, CODE"));
            }
        }

        [Fact]
        public void RestsAreReceivedOnlyOnce()
        {
            // FSRARID is the first key column and the object id, so one entry carries all of that
            // id's rows.
            Sql[] rests =
            {
                "create table EGAISRESTS(FSRARID VARCHAR2(20) not null, ALCCODE VARCHAR2(30) not null, QUANTITY NUMBER(12,3), primary key(FSRARID, ALCCODE))",
                PostTable("ER", "EGAISRESTS", 1),
            };
            using (StandIn a = Site(rests))
            using (StandIn b = Site(rests))
            {
                a.Execute("insert into EGAISRESTS(FSRARID, ALCCODE, QUANTITY) values('0300001', 'AC1', 5)",
                    "insert into EGAISRESTS(FSRARID, ALCCODE, QUANTITY) values('0300001', 'AC2', 7)");
                a.Enqueue(1, 2, "ER", "0300001");
                Assert.Null(Error(Transfer(a, b), "ER 0300001"));
                // 5 + 7 gives 12 after the first reception.
                Assert.Equal(12m, b.Scalar<decimal>("select sum(QUANTITY) from EGAISRESTS"));

                // Had the second package been written, the sum would have dropped to 1 + 1 = 2; it
                // stays 12 because B already has rows for that FSRARID.
                a.Execute("update EGAISRESTS set QUANTITY=1");
                a.Enqueue(2, 2, "ER", "0300001");
                PostReply reply = b.Upload(a.Download(2, 2), 1);
                Assert.Contains("FSRARID=0300001 уже имеются в БД. Повторный приём запрещён", Error(reply, "ER 0300001"));
                Assert.Equal(12m, b.Scalar<decimal>("select sum(QUANTITY) from EGAISRESTS"));
            }
        }

        [Fact]
        public void InfoObjectIsReadThroughItsFunctionAndRefusedOnUpload()
        {
            // A registers IO with IOGOODS, while the entry names GOODSBYSTORE, whose rows are
            // filtered by the parameter text.
            using (StandIn a = Site(
                "create table IOGOODS(ID NUMBER(10) not null primary key, NAME VARCHAR2(100))",
                "create table GOODSBYSTORE(ID NUMBER(10), NAME VARCHAR2(100), STORE NUMBER(10), KIND VARCHAR2(10))",
                PostTable("IO", "IOGOODS", 1),
                "insert into GOODSBYSTORE(ID, NAME, STORE, KIND) values(1, 'Bread', 2, 'A')",
                "insert into GOODSBYSTORE(ID, NAME, STORE, KIND) values(2, 'Milk', 2, 'B')",
                "insert into GOODSBYSTORE(ID, NAME, STORE, KIND) values(3, 'Salt', 3, 'A')"))
            using (StandIn b = Site("insert into SMObjTypes(ObjType, Title) values('IO', 'Выгрузка для партнёров')"))
            {
                // Of A's three GOODSBYSTORE rows, only ID 1 has both STORE 2 and KIND A, so the
                // package holds that one row.
                a.Enqueue(1, 2, "IO", "GOODSBYSTORE", paramStr: "STORE=2&KIND=A");
                string file = a.Download(1, 2);

                using (VirtualPackageData package = new VirtualPackageData())
                {
                    package.Open(file, 1, true);
                    // The row sits under IOGOODS and has only that table's two columns, ID as a
                    // decimal and NAME, without STORE and KIND.
                    DataTable goods = (DataTable)package.Objects.Cast<PostObjectInfo>().Single().RealFillData["IOGOODS"];
                    Assert.Equal(new object[] { 1m, "Bread" }, goods.Rows.Cast<DataRow>().Single().ItemArray);
                }
                // B knows the type only through its title in SMObjTypes, and the refusal message
                // quotes that title.
                Assert.Contains("Объект типа «Выгрузка для партнёров» запрещён к приёму", Error(b.Upload(file, 1), "IO GOODSBYSTORE"));
            }
        }

        [Fact]
        public void ReferenceCarriesEveryRowOfItsTables()
        {
            Sql[] units = { "create table UNITS(ID NUMBER(10) not null primary key, NAME VARCHAR2(50))", PostTable("RF", "UNITS", 1) };
            using (StandIn a = Site(units))
            using (StandIn b = Site(units))
            {
                a.Execute("insert into UNITS(ID, NAME) values(1, 'kg')", "insert into UNITS(ID, NAME) values(2, 'pcs')",
                    "insert into UNITS(ID, NAME) values(3, 'l')");
                // B starts with a different name for ID 1 and an extra ID 9.
                b.Execute("insert into UNITS(ID, NAME) values(1, 'KG')", "insert into UNITS(ID, NAME) values(9, 'box')");
                a.Enqueue(1, 2, "RF", "UNITS");

                Assert.Null(Error(Transfer(a, b), "RF UNITS"));
                // Afterwards B equals A row for row: ID 1 takes A's name, ID 9 is gone, and 2 and
                // 3 are added.
                Assert.Equal(new[] { "1 kg", "2 pcs", "3 l" }, Column(b, "select ID || ' ' || NAME from UNITS order by ID"));
            }
        }

        [Fact]
        public void PositionsAreWrittenNewAndChangedWithTheirRoles()
        {
            // The module and function grants of each position are child rows keyed by POSID.
            Sql[] positions =
            {
                "create table SMPOSITIONS(ID NUMBER(10) not null primary key, NAME VARCHAR2(100))",
                "create table SMGRANTEDMODULES(POSID NUMBER(10) not null, APPID NUMBER(10) not null, primary key(POSID, APPID))",
                "create table SMGRANTEDFUNCTIONS(POSID NUMBER(10) not null, FUNCID NUMBER(10) not null, primary key(POSID, FUNCID))",
                PostTable("PS", "SMPOSITIONS", 1), PostTable("PS", "SMGRANTEDMODULES", 2), PostTable("PS", "SMGRANTEDFUNCTIONS", 3),
            };
            using (StandIn a = Site(positions))
            using (StandIn b = Site(positions))
            {
                a.Execute("insert into SMPOSITIONS(ID, NAME) values(1, 'Cashier')", "insert into SMPOSITIONS(ID, NAME) values(2, 'Manager')",
                    "insert into SMGRANTEDMODULES(POSID, APPID) values(1, 10)", "insert into SMGRANTEDMODULES(POSID, APPID) values(2, 11)",
                    "insert into SMGRANTEDFUNCTIONS(POSID, FUNCID) values(1, 20)");
                // B's position 2 differs from A's in its name, its module and its function.
                b.Execute("insert into SMPOSITIONS(ID, NAME) values(2, 'Clerk')", "insert into SMGRANTEDMODULES(POSID, APPID) values(2, 12)",
                    "insert into SMGRANTEDFUNCTIONS(POSID, FUNCID) values(2, 21)");
                a.Enqueue(1, 2, "PS", "1");
                a.Enqueue(1, 2, "PS", "2");
                PostReply reply = Transfer(a, b);

                Assert.All(reply.Entries, e => Assert.Null(e.Error));
                // Position 2 takes A's name, module 12 gives way to 11, and function 21 goes
                // because A grants none to position 2, so a position's child rows are replaced
                // rather than merged. The AdminOffice role routines return null and do nothing
                // here, so only table rows are checked.
                Assert.Equal(new[] { "1 Cashier", "2 Manager" }, Column(b, "select ID || ' ' || NAME from SMPOSITIONS order by ID"));
                Assert.Equal(new[] { "1 10", "2 11" }, Column(b, "select POSID || ' ' || APPID from SMGRANTEDMODULES order by POSID"));
                Assert.Equal(new[] { "1 20" }, Column(b, "select POSID || ' ' || FUNCID from SMGRANTEDFUNCTIONS"));
            }
        }

        [Fact]
        public void BlobIsWrittenWholeAndOlderVersionIsRefused()
        {
            // With CHECKOBJECTVERSION set to '1', Post.IsCheckObjectVersionEnabled answers "1", so
            // uploads compare object versions.
            Sql[] images =
            {
                "create table IMAGES(ID NUMBER(10) not null primary key, DATA BLOB)",
                PostTable("IM", "IMAGES", 1),
                "insert into SSSysInfo(ParamName, ParamValue) values('CHECKOBJECTVERSION', '1')",
            };
            using (StandIn a = Site(images))
            using (StandIn b = Site(images))
            {
                a.Execute("insert into IMAGES(ID, DATA) values(1, randomblob(9000))",
                    "insert into GOODSGROUPS(ID, NAME) values(2, 'Tea')",
                    "insert into SMPostObjVersions(ObjType, ObjID, ObjVersion) values('IM', '1', '2024-03-02 10:00:00')",
                    "insert into SMPostObjVersions(ObjType, ObjID, ObjVersion) values('GR', '2', '2024-03-01 10:00:00')");
                // B's saved version of GR 2 is later than the one A sends, so CheckObjectVersion
                // throws for A's older version.
                b.Execute("insert into SMPostObjVersions(ObjType, ObjID, ObjVersion) values('GR', '2', '2024-03-05 10:00:00')");
                a.Enqueue(1, 2, "IM", "1");
                a.Enqueue(1, 2, "GR", "2");
                PostReply reply = Transfer(a, b);

                Assert.Null(Error(reply, "IM 1"));
                byte[] data = b.Scalar<byte[]>("select DATA from IMAGES where ID=1");
                Assert.Equal(9000, data.Length);
                // Equal length and bytes show the value arrived whole; here BLOBWriteFull appends
                // each chunk and BLOBFlush writes the joined buffer in one update.
                Assert.Equal(a.Scalar<byte[]>("select DATA from IMAGES where ID=1"), data);
                // B now keeps A's version of IM 1, which later packages are compared against.
                Assert.Equal(new DateTime(2024, 3, 2, 10, 0, 0), b.Scalar<DateTime>("select ObjVersion from SMPostObjVersions where ObjType='IM'"));

                Assert.Contains("старше сохранённой", Error(reply, "GR 2"));
                // The refused GR 2 leaves GOODSGROUPS at B empty.
                Assert.Equal(0, b.Scalar<int>("select count(*) from GOODSGROUPS"));
            }
        }

        [Fact]
        public void ObjectFromSourceNotAdmittedIsSkipped()
        {
            using (StandIn a = Site("insert into GOODSGROUPS(ID, NAME) values(1, 'Bread')"))
            using (StandIn b = Site())
            {
                a.Enqueue(1, 2, "GR", "1");
                // B takes the package as coming from location 3 instead of 1; the entry comes back
                // without an error, yet nothing is written.
                PostReply reply = b.Upload(a.Download(1, 2), 3);

                Assert.Null(Error(reply, "GR 1"));
                Assert.Equal(0, b.Scalar<int>("select count(*) from GOODSGROUPS"));
            }
        }
    }
}
