/*
 * Opens one Npgsql connection when the object is built and runs every command over it until the
 * object is disposed. The non-query methods open a transaction, run one or several commands inside
 * it and commit; on failure they roll back and rethrow. The transaction field holds that
 * transaction only for the length of the call. The query methods run without a transaction and
 * fill either a new DataTable or a named table in a DataSet through an adapter.
 */
using Npgsql;
using FenvatroUtility.DataBases;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PostgreSqlController.Postgresql
{
    public class PostgreSqlAccess : ContinuousDataBaseAccessBase, IDisposable
    {
        private NpgsqlConnection connection;
        private NpgsqlTransaction transaction;

        /// <summary>
        /// Opening here means a bad connection string or an unreachable server fails in the
        /// constructor. The reason is recorded through SetConnectionFailReason before the exception
        /// is rethrown. TransactionCommitted starts true, and while it is true Commit and RollBack
        /// do nothing.
        /// </summary>
        public PostgreSqlAccess(string DataBaseConnectionString)
        {
            try
            {
                this.DataBaseConnectionString = DataBaseConnectionString;
                connection = new NpgsqlConnection(this.DataBaseConnectionString);
                connection.Open();
                TransactionCommitted = true;
            }
            catch (Exception e)
            {
                SetConnectionFailReason(e);
                throw e;
            }
        }
        /// <summary>
        /// Builds the connection string from separate parts, with the port defaulting to 5432.
        /// </summary>
        public PostgreSqlAccess(string DataSource, string DataBaseName, string DataBaseUserID, string DataBaseUserPassword, int Port = 5432)
        {
            try
            {
                var connectionStringBuilder = new NpgsqlConnectionStringBuilder();
                connectionStringBuilder["Server"] = DataSource;
                connectionStringBuilder["Port"] = Port;
                connectionStringBuilder["Database"] = DataBaseName;
                connectionStringBuilder["User Id"] = DataBaseUserID;
                connectionStringBuilder["Password"] = DataBaseUserPassword;
                // Taking the string from the builder lets it quote values that contain separators,
                // such as a password with a semicolon.
                DataBaseConnectionString = connectionStringBuilder.ConnectionString;
                connection = new NpgsqlConnection(DataBaseConnectionString);
                connection.Open();
                TransactionCommitted = true;
            }
            catch (Exception e)
            {
                SetConnectionFailReason(e);
                throw e;
            }
        }


        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Dispose() passes true and the finalizer passes false. The disposedValue flag guards only
        /// the first block.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                GC.Collect();
                disposedValue = true;
            }

            // Runs on every call, not just the first, so a repeated Dispose is harmless because
            // connection is then null. The finalizer leaves the connection alone: it may already
            // be finalized, and an exception on the finalizer thread would end the process.
            if (disposing && connection != null)
            {
                connection.Close();
                connection.Dispose();
            }
            transaction = null;
            connection = null;
        }
        ~PostgreSqlAccess()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running Dispose(false) after the connection has already
            // been released.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region "實作Commit,RollBack"
        /// <summary>
        /// Acts only while TransactionCommitted is false. Setting the flag back to true turns a
        /// second Commit, or a later RollBack, into a no-op.
        /// </summary>
        public override void Commit()
        {
            if (TransactionCommitted == false)
            {
                transaction.Commit();
                transaction.Dispose();
                GC.Collect();
                TransactionCommitted = true;
            }
        }
        public override void RollBack()
        {
            if (TransactionCommitted == false)
            {
                transaction.Rollback();
                transaction.Dispose();
                GC.Collect();
                TransactionCommitted = true;
            }
        }
        #endregion

        #region "ExecuteSQLNoneQuery"
        public void ExecuteSQLNoneQuery(PostgreSqlCommand command)
        {
            try
            {
                // The transaction is stored in the field so the catch and finally blocks can reach
                // it. Each call starts a fresh transaction and ends it before returning.
                transaction = connection.BeginTransaction();
                // Binding the command to the transaction makes its effect part of the commit or
                // rollback. The using declaration disposes the command when the try block ends.
                using var npgsqlcommand = command.ToExecutableCommand(ref connection, ref transaction);
                npgsqlcommand.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (Exception exception)
            {
                if (transaction != null)
                {
                    // A failed Commit or a lost connection has already ended the transaction; a
                    // Rollback that fails then must not hide the exception that caused it.
                    try { transaction.Rollback(); } catch (Exception) { }
                }
                throw exception;
            }
            finally
            {
                // Runs after either a commit or a rollback. Clearing the field means the next
                // call, and Commit or RollBack, never see a finished transaction.
                if (transaction != null) { transaction.Dispose(); }
                transaction = null;
                GC.Collect();
            }
        }
        /// <summary>
        /// All commands share one transaction. If the third of five commands fails, the first two
        /// are undone as well. An empty sequence begins and commits an empty transaction.
        /// </summary>
        public void ExecuteSQLNoneQuery(IEnumerable<PostgreSqlCommand> commands)
        {
            try
            {
                transaction = connection.BeginTransaction();
                foreach (var command in commands)
                {
                    // Each command is disposed at the end of its own loop pass, before the next
                    // one is built.
                    using var npgsqlcommand = command.ToExecutableCommand(ref connection, ref transaction);
                    npgsqlcommand.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch (Exception exception)
            {
                if (transaction != null) { try { transaction.Rollback(); } catch (Exception) { } }
                throw exception;
            }
            finally
            {
                if (transaction != null) { transaction.Dispose(); }
                transaction = null;
                GC.Collect();
            }
        }
        #endregion
        #region "ExecuteQuery" 
        /// <summary>
        /// Runs without a transaction. Fill uses the connection that is already open and leaves it
        /// open. Each call returns a new table.
        /// </summary>
        public DataTable ExecuteQuery(PostgreSqlCommand querycommand)
        {
            NpgsqlDataAdapter npgsqlDataAdapter = null;
            try
            {
                DataTable resultTable = new DataTable();
                npgsqlDataAdapter = new NpgsqlDataAdapter(querycommand.ToExecutableCommand(ref connection));
                npgsqlDataAdapter.Fill(resultTable);
                return resultTable;
            }
            finally
            {
                if (npgsqlDataAdapter != null) npgsqlDataAdapter.Dispose();
                GC.Collect();
            }
        }
        /// <summary>
        /// Because the DataSet is passed by ref, a null argument is replaced with a new set that
        /// the caller then sees. A name already in the set throws ArgumentException before any
        /// query runs. For example, filling "Orders" twice into the same set fails on the second
        /// call.
        /// </summary>
        public void ExecuteQuery(
            PostgreSqlCommand querycommand,
            ref DataSet resultDataSet,
            string ResultDataTableName)
        {
            NpgsqlDataAdapter npgsqlDataAdapter = null;
            try
            {
                if (resultDataSet == null) resultDataSet = new DataSet();
                else if (resultDataSet.Tables.Contains(ResultDataTableName)) throw new ArgumentException("目的地表格名稱(" + ResultDataTableName + ")重複。", "ResultDataTableName");
                npgsqlDataAdapter = new NpgsqlDataAdapter(querycommand.ToExecutableCommand(ref connection));
                // Fill creates the table under ResultDataTableName and loads the rows into it.
                npgsqlDataAdapter.Fill(resultDataSet, ResultDataTableName);
                GC.Collect();
            }
            finally
            {
                if (npgsqlDataAdapter != null) npgsqlDataAdapter.Dispose();
            }
        }
        #endregion
    }
}
