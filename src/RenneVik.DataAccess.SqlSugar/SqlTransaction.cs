/*
 * Wraps the ISqlSugarClient resolved from a service provider and forwards begin, commit, rollback
 * and dispose, in sync and async form, to that client's Ado object.
 */
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace RenneVik.DataAccess.SqlSugar;

/// <summary>
/// SqlSugar 事务：在注册的 ISqlSugarClient 上开启、提交、回滚
/// </summary>
public class SqlTransaction : IDisposable
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="serviceProvider"></param>
    public SqlTransaction(IServiceProvider serviceProvider)
    {
        Client = serviceProvider.GetRequiredService<ISqlSugarClient>();
    }

    /// <summary>
    /// SqlSugar 客户端
    /// </summary>
    public ISqlSugarClient Client { get; }

    public void BeginTransaction() => Client.Ado.BeginTran();

    // 不是 async 方法：事务要开启在调用方的异步流上
    public Task BeginTransactionAsync(CancellationToken cancellationToken = default) => Client.Ado.BeginTranAsync();

    public void Commit() => Client.Ado.CommitTran();

    public Task CommitAsync(CancellationToken cancellationToken = default) => Client.Ado.CommitTranAsync();

    public void Rollback() => Client.Ado.RollbackTran();

    public Task RollbackAsync(CancellationToken cancellationToken = default) => Client.Ado.RollbackTranAsync();

    /// <summary>
    /// Client comes from the container, so with AddSqlSugar it is the one singleton shared by every
    /// SqlTransaction, and Dispose acts on that shared Ado.
    /// </summary>
    public void Dispose() => Client.Ado.Dispose();
}
