/*
 * Wraps an OracleDataAdapter and keeps the OracleSafeCommand wrappers for its select, insert,
 * update and delete commands next to it, so the adapter and the wrappers it uses are disposed
 * together. Each command setter passes the wrapper's inner OracleCommand to the adapter.
 * OracleRunner.Fill and OracleRunner.Update reach the adapter through the internal Adapter
 * property to read rows into a DataTable and write them back.
 */
using System;
using System.Data;
using Britevex.Core;
using Oracle.ManagedDataAccess.Client;

namespace Britevex.Server.Database
{
    /// <summary>
    /// Moves DataTable rows in and out through its commands.
    /// </summary>
    public class OracleSafeAdapter : IDisposable
    {
        /// <summary>
        /// Created once per instance and never replaced; the commands are attached to it through
        /// the properties below.
        /// </summary>
        private readonly OracleDataAdapter adapter = new OracleDataAdapter();
        private OracleSafeCommand selectCommand;
        private OracleSafeCommand insertCommand;
        private OracleSafeCommand updateCommand;
        private OracleSafeCommand deleteCommand;

        public OracleSafeAdapter()
        {
        }

        /// <summary>
        /// Only the select command is built here; insert, update and delete are assigned afterwards
        /// through their properties.
        /// </summary>
        public OracleSafeAdapter(string selectText, OracleTransConn connection)
        {
            SelectCommand = new OracleSafeCommand(selectText, connection);
        }

        /// <summary>
        /// Internal so OracleRunner.Fill and Update can call the inner adapter directly.
        /// </summary>
        internal OracleDataAdapter Adapter
        {
            get { return adapter; }
        }

        public OracleSafeCommand SelectCommand
        {
            get { return selectCommand; }
            set
            {
                selectCommand = value;
                // Assigning null also clears the adapter's command, so the wrapper field and the
                // adapter always refer to the same command. The three setters below follow the
                // same rule.
                adapter.SelectCommand = value == null ? null : value.Command;
            }
        }

        public OracleSafeCommand InsertCommand
        {
            get { return insertCommand; }
            set
            {
                insertCommand = value;
                adapter.InsertCommand = value == null ? null : value.Command;
            }
        }

        public OracleSafeCommand UpdateCommand
        {
            get { return updateCommand; }
            set
            {
                updateCommand = value;
                adapter.UpdateCommand = value == null ? null : value.Command;
            }
        }

        public OracleSafeCommand DeleteCommand
        {
            get { return deleteCommand; }
            set
            {
                deleteCommand = value;
                adapter.DeleteCommand = value == null ? null : value.Command;
            }
        }

        public MissingSchemaAction MissingSchemaAction
        {
            get { return adapter.MissingSchemaAction; }
            set { adapter.MissingSchemaAction = value; }
        }

        /// <summary>
        /// Disposes the four wrappers held at this moment, and each wrapper disposes its
        /// OracleCommand, before disposing the adapter.
        /// </summary>
        public void Dispose()
        {
            selectCommand.SafeDispose();
            insertCommand.SafeDispose();
            updateCommand.SafeDispose();
            deleteCommand.SafeDispose();
            adapter.Dispose();
        }
    }
}
