/*
 * Unit-of-work filter hooks that run a SqlSugar transaction and attach it to CAP's publisher, so
 * messages published during the action join the same database transaction. Call BeginTransaction
 * first, then CommitTransaction or RollbackTransaction, and OnCompleted last. Each later step
 * prefers the CAP wrapper when it was created and falls back to the raw SqlTransaction otherwise.
 */
using DotNetCore.CAP;
using Furion.DatabaseAccessor;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.DataAccess.SqlSugar;

namespace RenneVik.CAP.SqlSugar;

/// <summary>
/// SqlSugar 工作单元拦截器
/// </summary>
public sealed class SqlSugarUnitOfWork : IUnitOfWork
{
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Set only when BeginTransaction gets the dispatcher and publisher; when set, it owns commit,
    /// rollback and disposal of _transaction.
    /// </summary>
    private ICapTransaction? _capTransaction;
    private SqlTransaction? _transaction;
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="provider"></param>
    public SqlSugarUnitOfWork(IServiceProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// 开启事务
    /// </summary>
    /// <param name="context"></param>
    /// <param name="unitOfWork"></param>
    public void BeginTransaction(FilterContext context, UnitOfWorkAttribute unitOfWork)
    {
        // Request services are used when an HTTP request is present, so the transaction and
        // publisher share the request scope; otherwise the constructor's provider is used.
        var serviceProvider = context?.HttpContext?.RequestServices != null ? context.HttpContext.RequestServices : _provider;

        // GetRequiredService throws if CAP is not registered, so BeginTransaction fails before any
        // transaction is opened.
        var dispatcher = serviceProvider.GetRequiredService<DotNetCore.CAP.Transport.IDispatcher>();

        var capPublisher = serviceProvider.GetRequiredService<ICapPublisher>();

        _transaction = new SqlTransaction(serviceProvider);

        if (_transaction != null && dispatcher != null && capPublisher != null)
        {
            // The database transaction is started before it is wrapped, so the CAP wrapper
            // receives a transaction that is already active.
            _transaction.BeginTransaction();

            _capTransaction = new SqlSugarTransaction(dispatcher, _transaction);
            // From here on, messages published through this publisher in the same scope are stored
            // inside this transaction.
            capPublisher.Transaction = _capTransaction;
        }
    }

    /// <summary>
    /// 提交事务
    /// </summary>
    /// <param name="resultContext"></param>
    /// <param name="unitOfWork"></param>
    public void CommitTransaction(FilterContext resultContext, UnitOfWorkAttribute unitOfWork)
    {
        if (_capTransaction != null)
        {
            // Commits through the CAP wrapper, which holds the dispatcher next to the database
            // transaction.
            _capTransaction.Commit();
        }
        else
        {
            // The null-conditional call does nothing if BeginTransaction was never called.
            _transaction?.Commit();
        }
    }

    /// <summary>
    /// 回滚事务
    /// </summary>
    /// <param name="resultContext"></param>
    /// <param name="unitOfWork"></param>
    public void RollbackTransaction(FilterContext resultContext, UnitOfWorkAttribute unitOfWork)
    {
        if (_capTransaction != null)
        {
            _capTransaction.Rollback();
        }
        else
        {
            _transaction?.Rollback();
        }
    }

    /// <summary>
    /// 完成
    /// </summary>
    /// <param name="context"></param>
    /// <param name="resultContext"></param>
    public void OnCompleted(FilterContext context, FilterContext resultContext)
    {
        if (_capTransaction != null)
        {
            // Disposing the wrapper takes the place of disposing _transaction directly in this
            // branch.
            _capTransaction.Dispose();
        }
        else
        {
            _transaction?.Dispose();
        }
    }
}
