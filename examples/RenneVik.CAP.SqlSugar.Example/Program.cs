/*
 * Runs a console host in which each command-line argument is published as a "sample.order" CAP
 * message inside a hand-driven SqlSugar unit of work. CAP keeps its messages through SqlSugar and
 * moves them over an in-memory queue, and OrderSubscriber receives and counts them. After
 * publishing, the main flow polls CAP's monitoring statistics until the subscriber count and both
 * succeeded counts reach the number of arguments, or the wait runs out. It then prints each stored
 * publish and subscribe message and stops the host.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using Furion.DatabaseAccessor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenneVik.CAP.SqlSugar;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.DataAccess.SqlSugar.Configuration;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// AddSqlSugar builds the singleton ISqlSugarClient from this one config.
builder.Services.AddSqlSugar(new DbConnectionOptions { ConnectionConfigs = [new DbConnectionConfig { ConfigId = "main" }] });
builder.Services.AddCap(x =>
{
    x.UseSqlSugar();
    x.UseInMemoryMessageQueue();
    x.UseStorageLock = true;
});
// It is registered as a singleton, so the instance CAP invokes is the same object whose Count the
// main flow reads.
builder.Services.AddSingleton<OrderSubscriber>();

using var host = builder.Build();

// CAP 在宿主的后台服务里启动：先把它启动完（建表、启动处理器），发布才不会早于建表
await host.Services.GetRequiredService<IBootstrapper>().BootstrapAsync();
await host.StartAsync();

foreach (var order in args)
{
    await PublishAsync(host.Services, order);
}

// 等订阅者收到全部消息，且两端的行都已成功（最多 10 秒）
var subscriber = host.Services.GetRequiredService<OrderSubscriber>();
var api = host.Services.GetRequiredService<IDataStorage>().GetMonitoringApi();
var statistics = await api.GetStatisticsAsync();
// With no arguments every bound is 0 and the counts already meet it, so the loop is skipped.
for (var i = 0; i < 100 && (subscriber.Count < args.Length || statistics.PublishedSucceeded < args.Length ||
                            statistics.ReceivedSucceeded < args.Length); i++)
{
    await Task.Delay(100);
    statistics = await api.GetStatisticsAsync();
}

Console.WriteLine($"published succeeded: {statistics.PublishedSucceeded}, received succeeded: {statistics.ReceivedSucceeded}");
foreach (var type in new[] { MessageType.Publish, MessageType.Subscribe })
{
    var messages = await api.GetMessagesAsync(new MessageQueryDto { MessageType = type, CurrentPage = 1, PageSize = 100 });
    foreach (var message in messages.Items)
    {
        Console.WriteLine($"{type}: {message.Name} {message.StatusName} {message.Content}");
    }
}

await host.StopAsync();

// 一次请求：新的 DI 作用域，按 Furion 工作单元过滤器的顺序驱动 SqlSugarUnitOfWork
static async Task PublishAsync(IServiceProvider services, string order)
{
    using var scope = services.CreateScope();
    var unitOfWork = new SqlSugarUnitOfWork(scope.ServiceProvider);
    var attribute = new UnitOfWorkAttribute();

    // The publish sits between BeginTransaction and CommitTransaction, so it happens while the
    // unit of work's transaction is open. OnCompleted runs only after the commit.
    unitOfWork.BeginTransaction(null!, attribute);
    await scope.ServiceProvider.GetRequiredService<ICapPublisher>().PublishAsync("sample.order", order);
    unitOfWork.CommitTransaction(null!, attribute);
    unitOfWork.OnCompleted(null!, null!);
}

/// <summary>
/// 订阅 sample.order 并打印收到的内容
/// </summary>
public class OrderSubscriber : ICapSubscribe
{
    private int _count;

    public int Count => _count;

    [CapSubscribe("sample.order")]
    public void Handle(string order)
    {
        // Interlocked is used because Handle runs on CAP's consumer side while the main flow reads
        // Count in its polling loop.
        Interlocked.Increment(ref _count);
        Console.WriteLine($"consumed: {order}");
    }
}
