using System;
using System.Data;
using System.IO;
using System.Linq;
using Britevex.Core;
using Britevex.Objects;
using Xunit;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// Download of a virtual package at site A and its upload at site B, as the host runs them.
    /// </summary>
    public class LoaderTests
    {
        /// <summary>
        /// Package 12 for target 2 gets four queue rows in this order. GR 1 and WI D1 exist at A.
        /// GR 99 has no row in GOODSGROUPS. The removal of GR 5 needs no data at A. Document D1 has
        /// two SMSPEC rows, so its upload must write both detail rows.
        /// </summary>
        private static StandIn SiteA()
        {
            StandIn a = new StandIn(StandIn.Site);
            a.Execute(
                "insert into SSSysInfo(ParamName, ParamValue) values('DBID', 'GUID-A')",
                "insert into GOODSGROUPS(ID, NAME, PRICE) values(1, 'Bread', 12.5)",
                "insert into SMDOCUMENTS(ID, DOCTYPE, DOCSTATE, CREATEDAT, TOTALSUM) values('D1', 'WI', 1, to_date('2024-03-01 10:00:00','YYYY-MM-DD HH24:MI:SS'), 30)",
                "insert into SMSPEC(DOCID, DOCTYPE, SPECITEM, ARTICLE, QUANTITY) values('D1', 'WI', 1, 'A1', 2)",
                "insert into SMSPEC(DOCID, DOCTYPE, SPECITEM, ARTICLE, QUANTITY) values('D1', 'WI', 2, 'A2', 3.5)");
            a.Enqueue(12, 2, "GR", "1");
            a.Enqueue(12, 2, "WI", "D1");
            a.Enqueue(12, 2, "GR", "99");
            a.Enqueue(12, 2, "GR", "5", PostAction.remove);
            return a;
        }

        [Fact]
        public void DownloadWritesPackageFileAndMarksItFiled()
        {
            using (StandIn a = SiteA())
            {
                PostReply reply = new PostReplyObject();
                int lastPercent = 0;
                // The callback keeps only the last percent it receives, and the test expects the
                // downloader to end at 100.
                string file = a.Download(12, 2, reply, delegate(object sender, int percent) { lastPercent = percent; });

                // The name is the package's fixed Created time as two-digit year-to-second digits,
                // followed by the package id and the target.
                Assert.Equal("240305140709_12_2.SVP", Path.GetFileName(file));
                Assert.Equal(100, lastPercent);
                // After writing, the downloader stamps the package row with a filing time and with
                // the folder and file name it used.
                DataRow pack = a.Select("select Filed, FileDir, FileName from SMPostVirtPacks where ID=12").Rows[0];
                Assert.IsType<DateTime>(pack["FILED"]);
                Assert.Equal(a.Folder, pack["FILEDIR"]);
                Assert.Equal("240305140709_12_2.SVP", pack["FILENAME"]);

                // GR 99 has no source row, so it is the one object reported. It is left out of the
                // package without stopping the download.
                PostReplyEntry missing = Assert.Single(reply.Entries);
                Assert.Equal("GR 99", missing.Id.FullName);
                Assert.Contains("не найден", missing.Error.Message);

                using (VirtualPackageData package = new VirtualPackageData())
                {
                    package.Open(file, 1, true);
                    // Objects keep queue order. WI D1 carries two fill-data entries, and the
                    // removed GR 5 is stored with action Delete and no data.
                    PostObjectInfo[] objects = package.Objects.Cast<PostObjectInfo>().ToArray();
                    Assert.Equal(new[] { "GR 1", "WI D1", "GR 5" }, objects.Select(o => o.Id.FullName));
                    Assert.Equal(2, objects[1].RealFillData.Count);
                    Assert.Equal(PostAction.Delete, objects[2].Info.Action);
                    Assert.Empty(objects[2].RealFillData);
                }
            }
        }

        [Fact]
        public void DownloadRefusesMissingVirtualPackage()
        {
            // No Enqueue call is made, so SMPostVirtPacks has no row for package 99 and Download
            // throws before writing a file.
            using (StandIn a = new StandIn(StandIn.Site))
            {
                BaseException error = Assert.Throws<BaseException>(() => a.Download(99, 3));
                Assert.Equal("Нет записи о виртуальном пакете № 99", error.Message);
            }
        }

        [Fact]
        public void UploadWritesUpdatesAndDeletesObjects()
        {
            using (StandIn a = SiteA())
            using (StandIn b = new StandIn(StandIn.Site))
            {
                // B already has group 5, so the removal in the package has a row to delete.
                b.Execute("insert into GOODSGROUPS(ID, NAME, PRICE) values(5, 'Old', 1)");
                PostReply reply = b.Upload(a.Download(12, 2), 1);

                // The reply names the package and the source database by the DBID value set at A.
                // GR 99 is absent from the file, so it gets no entry here.
                Assert.Equal(12, reply.VirtualPackageId);
                Assert.Equal("GUID-A", reply.DbaseGuid);
                Assert.Equal(new[] { "GR 1", "WI D1", "GR 5" }, reply.Entries.Select(e => e.Id.FullName));
                Assert.All(reply.Entries, e => Assert.Null(e.Error));
                Assert.Equal("Bread", b.Scalar<string>("select NAME from GOODSGROUPS where ID=1"));
                Assert.Equal(0, b.Scalar<int>("select count(*) from GOODSGROUPS where ID=5"));
                Assert.Equal(2, b.Scalar<int>("select count(*) from SMSPEC where DOCID='D1'"));
                // There is one log row per received object, naming the source by the title of
                // location 1.
                Assert.Equal(3, b.Scalar<int>("select count(*) from SMPostInLog where Failed='0' and SourceDb='Site A'"));

                // A later package of the same objects with other values and fewer detail rows.
                a.Execute(
                    "update GOODSGROUPS set NAME='Rye bread' where ID=1",
                    "delete from SMSPEC where SPECITEM=2",
                    "update SMSPEC set QUANTITY=4 where SPECITEM=1");
                // Enqueue reuses the fixed creation time, so package 13's file name differs only
                // in the package id.
                a.Enqueue(13, 2, "GR", "1");
                a.Enqueue(13, 2, "WI", "D1");
                reply = b.Upload(a.Download(13, 2), 1);

                Assert.All(reply.Entries, e => Assert.Null(e.Error));
                Assert.Equal("Rye bread", b.Scalar<string>("select NAME from GOODSGROUPS where ID=1"));
                Assert.Equal(4m, b.Scalar<decimal>("select QUANTITY from SMSPEC where DOCID='D1'"));
                // Only one detail row remains at B, holding the new quantity. SPECITEM 2, deleted
                // at A, is gone at B too, so the loader replaces a document's detail rows rather
                // than merging them.
                Assert.Equal(1, b.Scalar<int>("select count(*) from SMSPEC where DOCID='D1'"));
            }
        }

        [Fact]
        public void PackageErrorIsReportedWithoutObjectId()
        {
            using (StandIn b = new StandIn(StandIn.Site))
            {
                // A failure to read the package file comes back as a reply entry with a default
                // object id instead of being thrown from Upload.
                PostReply reply = b.Upload(Path.Combine(b.Folder, "missing.SVP"), 1);

                PostReplyEntry entry = Assert.Single(reply.Entries);
                Assert.Equal(default(ZentemexObject), entry.Id);
                Assert.IsType<FileNotFoundException>(entry.Error);
            }
        }

        [Fact]
        public void UploadStopsAfterAllowedErrors()
        {
            using (StandIn a = new StandIn(StandIn.Site))
            using (StandIn b = new StandIn(StandIn.Site))
            {
                // Type XX is described at A only, so B refuses each of its objects.
                a.Execute(
                    "create table XXITEMS(ID NUMBER(10) not null primary key)",
                    "insert into SMPostTable(ObjType, TableName, TableOrder) values('XX', 'XXITEMS', 1)",
                    "insert into XXITEMS(ID) values(1)",
                    "insert into XXITEMS(ID) values(2)",
                    "insert into GOODSGROUPS(ID, NAME) values(3, 'Milk')");
                a.Enqueue(1, 2, "XX", "1");
                a.Enqueue(1, 2, "XX", "2");
                a.Enqueue(1, 2, "GR", "3");
                // The error limit is "1". XX 1 and XX 2 both fail, and an error count of 2 exceeds
                // 1, so a third entry reports the stop and GR 3 is never written at B.
                PostReply reply = b.Upload(a.Download(1, 2), 1, "1");

                Assert.Equal(3, reply.Entries.Count);
                Assert.Equal(new[] { "XX 1", "XX 2" }, reply.Entries.Take(2).Select(e => e.Id.FullName));
                Assert.Contains("Отсутствует описание", reply.Entries[0].Error.Message);
                Assert.StartsWith("Число ошибок превысило 1", reply.Entries[2].Error.Message);
                Assert.Equal(0, b.Scalar<int>("select count(*) from GOODSGROUPS"));
                // Both refused objects are logged as failed.
                Assert.Equal(2, b.Scalar<int>("select count(*) from SMPostInLog where Failed='1'"));
            }
        }
    }
}
