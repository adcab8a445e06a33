/*
 * Takes and releases database locks on objects through the stored procedure
 * Zentemex.Core.LockObject, with flag "1" to lock and "0" to unlock. LockObject locks one object
 * in its constructor and unlocks it on Dispose. LockMultiObjects tries each object of a set in
 * turn, keeps the ones it locked and records a LockMultiObjectException for each one it could not
 * lock, so the caller checks HasErrors or calls HandleErrors. On Dispose it unlocks only the
 * objects it actually locked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Britevex.Core;
using Britevex.Server.Database;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server
{
    /// <summary>
    /// Holds the database lock of one object until disposed.
    /// </summary>
    public class LockObject : IDisposable
    {
        private readonly OracleTransConn connection;
        private readonly ZentemexObject id;

        /// <summary>
        /// The lock is taken here. If Execute throws, no instance exists and there is nothing to
        /// release.
        /// </summary>
        public LockObject(OracleTransConn connection, ZentemexObject id)
        {
            this.connection = connection;
            this.id = id;
            Execute(connection, "1", id);
        }

        public void Dispose()
        {
            // Unlocks on the same connection the lock was taken on. A second Dispose sends a
            // second unlock.
            Execute(connection, "0", id);
        }

        /// <summary>
        /// lockFlag is "1" to lock and "0" to unlock. Parameters are added by name, to match the
        /// procedure's formals.
        /// </summary>
        internal static void Execute(OracleTransConn connection, string lockFlag, ZentemexObject id)
        {
            using (OracleSafeCommand command = new OracleSafeCommand("Zentemex.Core.LockObject", connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add("fLock", OracleDbType.Char).Value = lockFlag;
                command.Parameters.Add("pObjType", OracleDbType.Varchar2).Value = id.ObjectType;
                command.Parameters.Add("pObjID", OracleDbType.Varchar2).Value = id.ObjectId;
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Locks every object it can of a set; the ones it can't are kept with their errors. Disposing
    /// releases the locks taken.
    /// </summary>
    public class LockMultiObjects : IDisposable
    {
        private readonly OracleTransConn connection;
        private readonly List<ZentemexObject> lockedObjects = new List<ZentemexObject>();
        private readonly Dictionary<ZentemexObject, LockMultiObjectException> failedObjects = new Dictionary<ZentemexObject, LockMultiObjectException>();

        public LockMultiObjects(OracleTransConn connection, ICollection<ZentemexObject> ids)
        {
            this.connection = connection;
            // If ids holds the same object twice, it is locked twice and listed twice in
            // lockedObjects, so Dispose unlocks it twice.
            foreach (ZentemexObject id in ids)
            {
                try
                {
                    LockObject.Execute(connection, "1", id);
                    lockedObjects.Add(id);
                }
                catch (Exception ex)
                {
                    // Assigning through the indexer keeps only the last error for a repeated
                    // object instead of throwing on the duplicate key.
                    failedObjects[id] = new LockMultiObjectException(id, ex);
                }
            }
        }

        public bool HasErrors
        {
            get { return failedObjects.Count > 0; }
        }

        public IDictionary<ZentemexObject, LockMultiObjectException> FailedObjects
        {
            get { return failedObjects; }
        }

        /// <summary>
        /// An exception thrown by the handler stops the loop, so the remaining errors are not
        /// passed to it.
        /// </summary>
        public void HandleErrors(Action<LockMultiObjectException> handler)
        {
            foreach (LockMultiObjectException error in failedObjects.Values)
                handler(error);
        }

        public void Dispose()
        {
            // A failed unlock is only logged and the loop goes on, so one bad object does not keep
            // the others locked.
            foreach (ZentemexObject id in lockedObjects)
            {
                try
                {
                    LockObject.Execute(connection, "0", id);
                }
                catch (Exception ex)
                {
                    ServerErrorHandler.LogException(ex);
                }
            }
            // Clearing the list makes a second Dispose do nothing.
            lockedObjects.Clear();
        }
    }

    public class LockMultiObjectException : BaseException
    {
        private readonly ZentemexObject id;

        public LockMultiObjectException(ZentemexObject id, Exception innerException)
            : base(string.Format("Не удалось заблокировать объект «{0}»", id.FullName), innerException)
        {
            this.id = id;
        }

        public ZentemexObject Id
        {
            get { return id; }
        }
    }
}
