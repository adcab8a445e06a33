using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server.Database
{
    /// <summary>
    /// A connection together with the transaction open on it. Every OracleTransConn made from the
    /// same connection sees the same open transaction, as the client runs every command of the
    /// connection in it.
    /// </summary>
    public class OracleTransConn
    {
        private readonly OracleConnection connection;
        private readonly OracleTransConn root;
        private OracleTransaction transaction;

        internal OracleTransConn(OracleConnection connection)
        {
            this.connection = connection;
            root = this;
        }

        protected OracleTransConn(OracleTransConn parent)
        {
            connection = parent.connection;
            root = parent.root;
        }

        public OracleConnection Connection
        {
            get { return connection; }
        }

        public OracleTransaction Transaction
        {
            get { return root.transaction; }
        }

        protected void SetTransaction(OracleTransaction value)
        {
            root.transaction = value;
        }

        public OracleSafeCommand CreateCommand(string text)
        {
            return new OracleSafeCommand(text, this);
        }
    }

    /// <summary>
    /// A transaction that is rolled back on Dispose unless committed. Inside a transaction already
    /// open on the connection it joins it, and committing or rolling back stays with the outer one.
    /// </summary>
    public class OracleSafeTransaction : OracleTransConn, System.IDisposable
    {
        private OracleTransaction ownTransaction;

        public OracleSafeTransaction(OracleTransConn connection)
            : base(connection)
        {
            if (Transaction == null)
            {
                ownTransaction = Connection.BeginTransaction();
                SetTransaction(ownTransaction);
            }
        }

        public void Commit()
        {
            if (ownTransaction == null)
                return;
            ownTransaction.Commit();
            Release();
        }

        public void Dispose()
        {
            if (ownTransaction == null)
                return;
            try
            {
                ownTransaction.Rollback();
            }
            finally
            {
                Release();
            }
        }

        private void Release()
        {
            SetTransaction(null);
            ownTransaction.Dispose();
            ownTransaction = null;
        }
    }
}
