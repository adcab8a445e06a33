/*
 * Typed table of the outgoing queue. The table defines its columns and overrides the row type, so
 * every row it creates is an SMPostQueueRow. Those rows expose columns as properties that turn
 * NULL into "" or 0, and enumerating the table yields its rows.
 */
using System;
using System.Collections;
using System.Data;

namespace Britevex.Post
{
    /// <summary>
    /// Typed tables of the download.
    /// </summary>
    public static class DownloadDataset
    {
        /// <summary>
        /// Rows of the outgoing queue (SMPostQueueInProcessing).
        /// </summary>
        public class SMPostQueueDataTable : DataTable, IEnumerable
        {
            /// <summary>
            /// The table name matches the queue's upper-case name, SMPOSTQUEUEINPROCESSING.
            /// </summary>
            public SMPostQueueDataTable()
                : base("SMPOSTQUEUEINPROCESSING")
            {
                Columns.Add("ENQTIME", typeof(DateTime));
                Columns.Add("ENQSEQ", typeof(decimal));
                Columns.Add("TARGET", typeof(decimal));
                Columns.Add("OBJTYPE", typeof(string));
                Columns.Add("OBJID", typeof(string));
                Columns.Add("PARAMINT", typeof(int));
                Columns.Add("PARAMSTR", typeof(string));
                Columns.Add("TRANSFLAGS", typeof(int));
                Columns.Add("VIRTPACK", typeof(decimal));
                Columns.Add("COMMENTARY", typeof(string));
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// Enumerating the table walks Rows, so a foreach over it yields the typed rows.
            /// </summary>
            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            protected override Type GetRowType()
            {
                return typeof(SMPostQueueRow);
            }

            /// <summary>
            /// DataTable calls this for every new row, which makes a cast of its rows to
            /// SMPostQueueRow valid.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new SMPostQueueRow(builder);
            }
        }

        /// <summary>
        /// A queue row; NULL text reads as "" (the database keeps '' as NULL), a NULL number as 0.
        /// </summary>
        public class SMPostQueueRow : DataRow
        {
            internal SMPostQueueRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public decimal ENQSEQ
            {
                // DBNull is not a decimal, so the "as" test gives null and the property returns 0.
                get { return this["ENQSEQ"] as decimal? ?? 0; }
            }

            public string OBJTYPE
            {
                get { return this["OBJTYPE"] as string ?? string.Empty; }
            }

            public string OBJID
            {
                get { return this["OBJID"] as string ?? string.Empty; }
            }

            public int PARAMINT
            {
                // Just as with ENQSEQ, a NULL PARAMINT reads as 0, which is indistinguishable from
                // a stored 0.
                get { return this["PARAMINT"] as int? ?? 0; }
            }

            public string PARAMSTR
            {
                get { return this["PARAMSTR"] as string ?? string.Empty; }
            }

            public int TRANSFLAGS
            {
                get { return this["TRANSFLAGS"] as int? ?? 0; }
            }

            public string COMMENTARY
            {
                get { return this["COMMENTARY"] as string ?? string.Empty; }
            }
        }
    }
}
