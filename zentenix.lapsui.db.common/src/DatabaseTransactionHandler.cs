/*
 * Opens its own connection through DatabaseSettings and starts a ReadCommitted transaction on it
 * at construction. Callers run work through the internal Connection and Transaction, then Commit
 * or Rollback; Dispose releases both.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace zentenix.lapsui.db.common
{
    public class DatabaseTransactionHandler : IDisposable
    {
        internal SQLiteConnection Connection;
        internal SQLiteTransaction Transaction;

        public DatabaseTransactionHandler()
        {
            this.Connection = DatabaseSettings.GetConnection();
            this.Transaction = this.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public void Rollback()
        {
            this.Transaction.Rollback();
        }

        public void Commit()
        {
            this.Transaction.Commit();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // The transaction is disposed before its connection; disposing a transaction that was
            // neither committed nor rolled back rolls it back.
            this.Transaction.Dispose();
            this.Connection.Dispose();
            this.Transaction = null;
            this.Connection = null;
        }
    }
}
