using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Britevex.Core;
using Britevex.Objects;
using Xunit;

namespace Britevex.Post.Tests
{
    /// <summary>
    /// The SQL text and id rules the adapters build their queries with.
    /// </summary>
    public class CoreRulesTests
    {
        [Fact]
        public void SqlLiteralsAreQuotedAndInvariant()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                Assert.Equal("'O''Brien'", Safe.ToSqlString("O'Brien"));
                Assert.Equal("NULL", Safe.ToSqlString(null));
                Assert.Equal("12.5", Safe.ToSqlNumber(12.5m));
                Assert.Equal("Insert values('a''b',12.5,NULL);", SqlText.Format("Insert values({0:S},{1:N},{2:S});", "a'b", 12.5m, null));
                Assert.Equal("NAME='x''y'", "NAME=" + Safe.ToDotNetSqlString("x'y"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LongIdListsArePackedAndSplitIntoInLists()
        {
            List<string> ids = Enumerable.Range(1, 10000).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
            List<int> packs = new List<int>();
            ServiceFunc.PackAction(ids, 4096, pack => packs.Add(pack.Count));
            Assert.Equal(new[] { 4096, 4096, 1808 }, packs);

            // Oracle takes at most 1000 values in one IN list.
            string statement = Safe.CreateInStatement("ID", ids.Take(2500).ToList());
            Assert.Equal(3, Regex.Matches(statement, @"ID in \(").Count);
            Assert.StartsWith("(ID in ('1','2',", statement);
            Assert.Contains("'1000') or ID in ('1001',", statement);
        }

        [Fact]
        public void PackageErrorIsReportedWithoutObjectId()
        {
            using (StandIn b = new StandIn(StandIn.Site))
            {
                PostReply reply = b.Upload(System.IO.Path.Combine(b.Folder, "missing.SVP"), 1);

                PostReplyEntry entry = Assert.Single(reply.Entries);
                Assert.Equal(default(ZentemexObject), entry.Id);
                Assert.IsType<System.IO.FileNotFoundException>(entry.Error);
            }
        }
    }
}
