/*
 * Runs end-to-end tests on a generic host set up like an application: SqlSugar with one connection
 * named main, CAP storing messages through UseSqlSugar and carrying them on the in-memory queue,
 * and OrderSubscriber listening on sample.order. StartHostAsync finishes CAP's bootstrap before
 * starting the host, so tables and processors exist before the first publish. WaitUntilAsync polls
 * a condition for a bounded time. RunUnitOfWorkAsync plays one request through SqlSugarUnitOfWork
 * inside its own DI scope.
 */
using System.Collections.Concurrent;
using DotNetCore.CAP;
using Furion.DatabaseAccessor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.DataAccess.SqlSugar.Configuration;
using SqlSugar;

namespace RenneVik.CAP.SqlSugar.Tests;

public class HostTests
{
    /// <summary>
    /// 与示例相同的接入：宿主、AddSqlSugar、AddCap(UseSqlSugar + 内存队列)、一个订阅者
    /// </summary>
    private static async Task<IHost> StartHostAsync()
    {
        var builder = Host.CreateApplicationBuilder();
        // One connection with ConfigId main, the same set-up StorageTests uses.
        builder.Services.AddSqlSugar(new DbConnectionOptions { ConnectionConfigs = [new DbConnectionConfig { ConfigId = "main" }] });
        builder.Services.AddCap(x =>
        {
            x.UseSqlSugar();
            x.UseInMemoryMessageQueue();
            // The storage lock is on here; StorageTests shows that lock rows are seeded only when
            // this is set.
            x.UseStorageLock = true;
        });
        // Registered as a singleton, so the instance the tests resolve to read Received is the
        // same one CAP is expected to call.
        builder.Services.AddSingleton<OrderSubscriber>();
        var host = builder.Build();

        // CAP 在后台启动：先把它启动完（建表、启动处理器），再启动宿主
        await host.Services.GetRequiredService<IBootstrapper>().BootstrapAsync();
        await host.StartAsync();
        return host;
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // Up to 100 checks 100 ms apart, about ten seconds; on timeout it just returns, and the
        // asserts that follow fail instead.
        for (var i = 0; i < 100 && !await condition(); i++) await Task.Delay(100);
    }

    /// <summary>
    /// Reads through the root provider's ISqlSugarClient, outside any request scope or transaction.
    /// </summary>
    private static Task<List<T>> RowsAsync<T>(IHost host) =>
        host.Services.GetRequiredService<ISqlSugarClient>().Queryable<T>().ToListAsync();

    // 一次请求：新的 DI 作用域，按 Furion 工作单元过滤器的顺序驱动 SqlSugarUnitOfWork
    private static async Task RunUnitOfWorkAsync(IHost host, string order, bool commit)
    {
        // A fresh scope for each call, so each simulated request gets its own scoped services.
        using var scope = host.Services.CreateScope();
        var unitOfWork = new SqlSugarUnitOfWork(scope.ServiceProvider);
        var attribute = new UnitOfWorkAttribute();

        // The FilterContext arguments are null; only the attribute is supplied.
        unitOfWork.BeginTransaction(null!, attribute);
        // Published while the transaction is open, so whether the message is kept and sent depends
        // on the commit or rollback below.
        await scope.ServiceProvider.GetRequiredService<ICapPublisher>().PublishAsync("sample.order", order);
        if (commit) unitOfWork.CommitTransaction(null!, attribute);
        else unitOfWork.RollbackTransaction(null!, attribute);
        // OnCompleted comes last, after either branch.
        unitOfWork.OnCompleted(null!, null!);
    }

    [Fact]
    public async Task Publish_ReachesSubscriber_BothRowsEndSucceeded()
    {
        using var host = await StartHostAsync();
        // Published with no unit of work, straight from the root provider.
        await host.Services.GetRequiredService<ICapPublisher>().PublishAsync("sample.order", "first order");

        // Done when two rows in all, across the published and received tables, have status
        // Succeeded.
        async Task<bool> SucceededAsync() =>
            (await RowsAsync<CapPublished>(host)).Concat<BaseMessage>(await RowsAsync<CapReceived>(host))
            .Count(x => x.StatusName == "Succeeded") == 2;
        await WaitUntilAsync(SucceededAsync);

        // Exactly one delivery, carrying the published string.
        Assert.Equal(["first order"], host.Services.GetRequiredService<OrderSubscriber>().Received);
        Assert.True(await SucceededAsync());
        await host.StopAsync();
    }

    [Fact]
    public async Task UnitOfWork_CommitStoresAndSends_RollbackLeavesNothing()
    {
        using var host = await StartHostAsync();
        var subscriber = host.Services.GetRequiredService<OrderSubscriber>();
        // The rolled-back request runs before the committed one.
        await RunUnitOfWorkAsync(host, "rolled back", commit: false);
        await RunUnitOfWorkAsync(host, "committed", commit: true);

        // Waits only until something has arrived, not for a fixed count.
        await WaitUntilAsync(() => Task.FromResult(!subscriber.Received.IsEmpty));

        // 消息按发送顺序到达：回滚的若被发送，会先于提交的到达
        Assert.Equal(["committed"], subscriber.Received);
        // Exactly one published row, and it holds the committed order, so the rolled-back publish
        // left no stored row either.
        Assert.Contains("committed", Assert.Single(await RowsAsync<CapPublished>(host)).Content);
        await host.StopAsync();
    }
}

/// <summary>
/// Keeps received orders in a ConcurrentQueue because handling runs apart from the test code that
/// reads them.
/// </summary>
public class OrderSubscriber : ICapSubscribe
{
    public ConcurrentQueue<string> Received { get; } = new();

    /// <summary>
    /// The topic name matches the one both tests publish.
    /// </summary>
    [CapSubscribe("sample.order")]
    public void Handle(string order) => Received.Enqueue(order);
}
