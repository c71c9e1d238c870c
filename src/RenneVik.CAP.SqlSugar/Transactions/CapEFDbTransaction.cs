/*
 * Presents a CAP transaction as an EF Core IDbContextTransaction. Commit, rollback and dispose
 * calls from EF code all forward to the wrapped ICapTransaction.
 */
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore.Storage;

internal class CapEFDbTransaction : IDbContextTransaction
{
    private readonly ICapTransaction _transaction;

    public CapEFDbTransaction(ICapTransaction transaction)
    {
        _transaction = transaction;
        // The wrapped DbTransaction must itself be an IDbContextTransaction; any other type makes
        // the cast throw, and null throws when TransactionId is read.
        TransactionId = ((IDbContextTransaction)_transaction.DbTransaction!).TransactionId;
    }

    public void Dispose()
    {
        _transaction.Dispose();
    }

    public void Commit()
    {
        _transaction.Commit();
    }

    public void Rollback()
    {
        _transaction.Rollback();
    }

    public Task CommitAsync(CancellationToken cancellationToken = new CancellationToken())
    {
        return _transaction.CommitAsync(cancellationToken);
    }

    public Task RollbackAsync(CancellationToken cancellationToken = new CancellationToken())
    {
        return _transaction.RollbackAsync(cancellationToken);
    }

    public Guid TransactionId { get; }

    public ValueTask DisposeAsync()
    {
        // The synchronous Dispose runs on a thread-pool task, and the returned ValueTask completes
        // when it finishes.
        return new ValueTask(Task.Run(() => _transaction.Dispose()));
    }

    /// <summary>
    /// GetDbTransaction exposes the ADO.NET transaction underneath the EF transaction held by CAP.
    /// </summary>
    public System.Data.Common.DbTransaction Instance => ((IDbContextTransaction)_transaction.DbTransaction!).GetDbTransaction();
}
