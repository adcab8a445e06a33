using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Britevex.Core;
using Britevex.Objects;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// Post objects, their schemes from the dictionary, their data hash and the package file.
    /// </summary>
    public class PackageTests
    {
        private static readonly string[] Items =
        {
            "create table ITEMS(ID VARCHAR2(20) not null primary key, NAME VARCHAR2(100), PRICE NUMBER(12,3), MADE DATE, PIC BLOB)",
            "insert into SMPostTable(ObjType, TableName, TableOrder) values('IT', 'ITEMS', 1)",
            "insert into ITEMS(ID, NAME, PRICE, MADE, PIC) values('a', 'O''Brien <&>', 1.5, to_date('2024-03-01 10:20:30','YYYY-MM-DD HH24:MI:SS'), X'00FF10')",
            "insert into ITEMS(ID) values('b')",
        };

        private static PostObject Read(PostObjectSchemeFactory factory, IOracleDatabase db, string type, string id)
        {
            PostObject post = new PostObject(factory, new ZentemexObject(type, id));
            Assert.True(PostObjectAdapterFactory.CreateAdapter(factory, post).ReadObject(db.Connection));
            return post;
        }

        [Fact]
        public void PackageWithTwoObjectsAndRemovedOneReadsBackEqual()
        {
            using (StandIn a = new StandIn(StandIn.Site.Concat(Items).ToArray()))
            using (IOracleDatabase db = a.Open())
            using (PostObjectSchemeFactory factory = new PostObjectSchemeFactory(db))
            {
                string file = Path.Combine(a.Folder, "p.SVP");
                PostInfo info = new PostInfo(-1, 5, "x=1&y=2", PostAction.Add, "note", new DateTime(2024, 1, 2, 3, 4, 5), 123456789012m);
                Dictionary<string, string> hashes = new Dictionary<string, string>();
                using (VirtualPackageData writer = new VirtualPackageData())
                using (PostObjectV30Formatter formatter = new PostObjectV30Formatter())
                {
                    formatter.VirtualPackageWriter = writer;
                    writer.Create(file, new DateTime(2024, 3, 5), "4.5", "7", 12, "GUID-A");
                    foreach (string id in new[] { "a", "b" })
                        using (PostObject post = Read(factory, db, "IT", id))
                        {
                            hashes[id] = new PostObjectDataHash(post).ToString();
                            formatter.Serialize(post);
                            writer.RegisterObject(post.Id, info);
                        }
                    writer.RegisterObject(new ZentemexObject("IT", "c"), new PostInfo(-1, 0, "", PostAction.Delete, "", null, 3));
                    writer.Close();
                }

                using (VirtualPackageData reader = new VirtualPackageData())
                using (PostObjectV30Formatter formatter = new PostObjectV30Formatter())
                {
                    reader.Open(file, 7, true);
                    formatter.VirtualPackageReader = reader;
                    Assert.Equal(12, reader.HeaderData.VirtualPackageId);
                    Assert.Equal("GUID-A", reader.HeaderData.DbaseGuid);
                    PostObjectInfo[] objects = reader.Objects.Cast<PostObjectInfo>().ToArray();
                    Assert.Equal(new[] { "IT a", "IT b", "IT c" }, objects.Select(o => o.Id.FullName));
                    foreach (PostObjectInfo item in objects.Take(2))
                    {
                        Assert.Equal(new object[] { 7, 5, "x=1&y=2", PostAction.Add, "note", info.ObjectVersion, info.QueueId },
                            new object[] { item.Info.SourceDBId, item.Info.ParamInt, item.Info.ParamStr, item.Info.Action, item.Info.Commentary, item.Info.ObjectVersion, item.Info.QueueId });
                        using (PostObject post = formatter.Deserialize(factory, item.Id, item.RealFillData))
                            Assert.Equal(hashes[item.Id.ObjectId], new PostObjectDataHash(post).ToString());
                    }
                    Assert.Equal(PostAction.Delete, objects[2].Info.Action);
                    Assert.Empty(objects[2].RealFillData);
                }
            }
        }

        [Fact]
        public void DataHashIsEqualForEqualRowsInTwoDatabases()
        {
            string[] document =
            {
                "insert into SMDOCUMENTS(ID, DOCTYPE, DOCSTATE, TOTALSUM) values('D1', 'WI', 1, 10)",
                "insert into SMSPEC(DOCID, DOCTYPE, SPECITEM, ARTICLE, QUANTITY) values('D1', 'WI', 1, 'A1', 2)",
                "insert into SMSPEC(DOCID, DOCTYPE, SPECITEM, ARTICLE, QUANTITY) values('D1', 'WI', 2, 'A2', 3)",
            };
            using (StandIn a = new StandIn(StandIn.Site.Concat(document).ToArray()))
            using (StandIn b = new StandIn(StandIn.Site.Concat(document.Reverse()).ToArray()))
            {
                Func<StandIn, string> hash = site =>
                {
                    using (IOracleDatabase db = site.Open())
                    using (PostObjectSchemeFactory factory = new PostObjectSchemeFactory(db))
                    using (PostObject post = Read(factory, db, "WI", "D1"))
                        return new PostObjectDataHash(post).ToString();
                };
                Assert.Equal(hash(a), hash(b));
                b.Execute("update SMSPEC set QUANTITY=3.5 where SPECITEM=2");
                Assert.NotEqual(hash(a), hash(b));
            }
        }

        [Fact]
        public void SchemeTakesKeyAndTypesFromDictionary()
        {
            using (StandIn a = new StandIn(
                "create table KEYED(NAME VARCHAR2(30) not null, CODE NUMBER(10) not null, VAL NUMBER(12,2), MADE DATE, primary key(CODE, NAME))",
                "insert into SMPostTable(ObjType, TableName, TableOrder) values('KY', 'keyed', 1)"))
            using (IOracleDatabase db = a.Open())
            using (PostObjectSchemeFactory factory = new PostObjectSchemeFactory(db))
            using (PostObject post = new PostObject(factory, new ZentemexObject("KY", "5\tx")))
            {
                PostObjectTable table = Assert.Single(post.Scheme.Tables);
                Assert.Equal("KEYED", table.Name);
                Assert.Equal(new[] { 2, 1, 0, 0 }, table.Columns.Select(c => c.PrimaryKey));
                Assert.Equal(new[] { OracleDbType.Varchar2, OracleDbType.Decimal, OracleDbType.Decimal, OracleDbType.Date }, table.Columns.Select(c => c.DataType.ParameterCode));
                Assert.Equal(new[] { 30, 2 }, new[] { table["NAME"].Length, table["VAL"].NumberScale });
                Assert.True(table["CODE"].NotNull);
                Assert.False(table["VAL"].NotNull);
                DataTable content = post.Content.Tables["KEYED"];
                Assert.Equal(new[] { "CODE", "NAME" }, content.PrimaryKey.Select(c => c.ColumnName));
                Assert.Equal(new[] { typeof(string), typeof(decimal), typeof(decimal), typeof(DateTime) }, content.Columns.Cast<DataColumn>().Select(c => c.DataType));

                using (PostObject unknown = new PostObject(factory, new ZentemexObject("ZZ", "1")))
                {
                    Exception error = Assert.ThrowsAny<Exception>(() => PostObjectAdapterFactory.CreateAdapter(factory, unknown));
                    Assert.Equal("Отсутствует описание почтового объекта «ZZ» в SMPostTable", error.Message);
                }
            }
        }
    }
}
