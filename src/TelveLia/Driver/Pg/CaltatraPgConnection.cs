/*
 * Wraps an ADO.NET connection and an optional transaction for PostgreSQL, mapping the base class
 * savepoint hooks onto Npgsql transaction savepoints.
 */
using Npgsql;
using System.Data.Common;
using TelveLia.Core.Data;

namespace TelveLia.Driver.Pg
{
    public class CaltatraPgConnection : CaltatraConnection
    {
        public CaltatraPgConnection(DbConnection connection)
            : base(connection)
        {
        }

        public CaltatraPgConnection(DbConnection connection, DbTransaction transaction)
            : base(connection, transaction)
        {

        }

        /// <summary>
        /// This casts the held transaction, so both savepoint hooks need it to be an
        /// NpgsqlTransaction.
        /// </summary>
        protected override void SavePoint(string savePointName)
        {
            ((NpgsqlTransaction)_transaction).Save(savePointName);
        }

        protected override void RollbackPoint(string rollbackPointName)
        {
            ((NpgsqlTransaction)_transaction).Rollback(rollbackPointName);
        }
    }
}
