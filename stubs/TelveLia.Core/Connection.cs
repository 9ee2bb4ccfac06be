// A plain stand-in for the host framework TelveLia.Core, which no registry serves. It holds only
// what the driver uses; the host's own services are not rebuilt here.
using System.Data.Common;

namespace TelveLia.Core.Data
{
    /// <summary>
    /// A database connection, and the transaction it runs in when it was given one.
    /// </summary>
    public class CaltatraConnection : IDisposable, IAsyncDisposable
    {
        protected readonly DbConnection _connection;
        protected readonly DbTransaction _transaction;

        public CaltatraConnection(DbConnection connection)
        {
            _connection = connection;
        }

        public CaltatraConnection(DbConnection connection, DbTransaction transaction)
            : this(connection)
        {
            _transaction = transaction;
        }

        /// <summary>
        /// A command on the connection, in its transaction if it has one.
        /// </summary>
        public DbCommand CreateCommand()
        {
            DbCommand command = _connection.CreateCommand();
            command.Transaction = _transaction;
            return command;
        }

        /// <summary>
        /// Sets a named savepoint in the transaction.
        /// </summary>
        public void SetSavePoint(string savePointName) => SavePoint(savePointName);

        /// <summary>
        /// Rolls the transaction back to a named savepoint.
        /// </summary>
        public void RollbackToSavePoint(string savePointName) => RollbackPoint(savePointName);

        protected virtual void SavePoint(string savePointName) => _transaction.Save(savePointName);

        protected virtual void RollbackPoint(string rollbackPointName) => _transaction.Rollback(rollbackPointName);

        /// <summary>
        /// Disposes the connection unless it came with a transaction, which the editing session
        /// that opened it owns.
        /// </summary>
        public void Dispose()
        {
            if (_transaction is null)
            {
                _connection.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        public async ValueTask DisposeAsync()
        {
            if (_transaction is null)
            {
                await _connection.DisposeAsync().ConfigureAwait(false);
            }
            GC.SuppressFinalize(this);
        }
    }
}
