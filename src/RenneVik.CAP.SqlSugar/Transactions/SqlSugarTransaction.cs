/*
 * Wraps a SqlSugar SqlTransaction as a CAP transaction. The constructor exposes the transaction's
 * client as Context and stores the transaction as DbTransaction. Commit and CommitAsync commit the
 * database work and then call the base Flush to hand buffered messages to the dispatcher; the
 * rollback methods do not flush.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Transport;
using SqlSugar;
using RenneVik.CAP;
using System;
using System.Threading;
using System.Threading.Tasks;
using RenneVik.DataAccess.SqlSugar;

namespace DotNetCore.CAP
{
    public class SqlSugarTransaction : CapTransactionBase
    {
        private readonly SqlTransaction _transaction;

        public SqlSugarTransaction(
            IDispatcher dispatcher,
            SqlTransaction transaction)
            : base(dispatcher)
        {
            _transaction = transaction;
            Context = _transaction.Client;
            this.DbTransaction = _transaction;
        }

        public ISqlSugarClient Context { get; set; }

        public override void Commit()
        {
            _transaction?.Commit();
            // Flush comes after the commit, so if Commit throws, no buffered message is handed on.
            Flush();
        }

        public override async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            if (_transaction != null)
            {
                await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            Flush();
        }

        public override void Dispose()
        {
            Context.Dispose();
        }

        public override void Rollback()
        {
            // No Flush here, so messages buffered in this transaction are not dispatched by this
            // call.
            _transaction?.Rollback();
        }

        public override async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            if (_transaction != null)
            {
                await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
