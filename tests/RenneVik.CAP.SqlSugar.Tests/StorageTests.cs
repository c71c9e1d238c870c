/*
 * Tests the SqlSugar-backed CAP storage directly, with no host and no broker. StartAsync registers
 * SqlSugar with one connection named main and CAP with UseSqlSugar, then runs the storage
 * initializer by hand. Messages built by NewMessage are stored through IDataStorage and checked by
 * reading the CapPublished, CapReceived and CapLock rows back through ISqlSugarClient. StoreAsync
 * and ReceiveAsync give a row a status and an expiry relative to now, and AgeAsync moves a row's
 * Added time back; the scheduling, retry and expiry tests build on these helpers.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.DataAccess.SqlSugar.Configuration;
using SqlSugar;

// SqlSugarContext 是静态的：每个测试注册自己的库，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneVik.CAP.SqlSugar.Tests;

public class StorageTests
{
    /// <summary>
    /// Every message here uses this name unless a test passes another, as the monitoring test does
    /// with order.paid.
    /// </summary>
    private const string Name = "order.created";

    /// <summary>
    /// 与应用相同的接入：AddSqlSugar、AddCap(UseSqlSugar)，再运行存储初始化
    /// </summary>
    private static async Task<ServiceProvider> StartAsync(bool useStorageLock = false)
    {
        // A plain ServiceCollection rather than a host, so no CAP processors or consumers start;
        // only the calls the tests make reach storage.
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSqlSugar(new DbConnectionOptions { ConnectionConfigs = [new DbConnectionConfig { ConfigId = "main" }] });
        services.AddCap(x =>
        {
            x.UseSqlSugar();
            x.UseStorageLock = useStorageLock;
        });
        var provider = services.BuildServiceProvider();
        // Runs the storage initializer by hand, so the tables exist before the first test call.
        await provider.GetRequiredService<IStorageInitializer>().InitializeAsync(CancellationToken.None);
        return provider;
    }

    /// <summary>
    /// Each call draws a new snowflake MessageId, so two messages with equal values are still
    /// distinct; a correlation id is set only when one is passed.
    /// </summary>
    private static Message NewMessage(IServiceProvider provider, object? value, string? correlationId = null)
    {
        var headers = new Dictionary<string, string?>
        {
            [Headers.MessageId] = provider.GetRequiredService<ISnowflakeId>().NextId().ToString(),
            [Headers.MessageName] = Name
        };
        if (correlationId != null) headers[Headers.CorrelationId] = correlationId;
        return new Message(headers, value);
    }

    private static Task<List<T>> RowsAsync<T>(IServiceProvider provider) =>
        provider.GetRequiredService<ISqlSugarClient>().Queryable<T>().ToListAsync();

    /// <summary>
    /// Single fails the test unless exactly one row has that id.
    /// </summary>
    private static async Task<T> RowAsync<T>(IServiceProvider provider, string dbId) where T : BaseMessage =>
        (await RowsAsync<T>(provider)).Single(x => x.Id == dbId.ToLong());

    /// <summary>
    /// ExpiresAt is set on the returned MediumMessage before the state change, and the expiry tests
    /// rely on that change writing it to the row. For example, expiresIn of -5 minutes gives a row
    /// that expired five minutes ago. The expiry text is also the payload, so the rows differ in
    /// content.
    /// </summary>
    private static async Task<MediumMessage> StoreAsync(IDataStorage storage, IServiceProvider provider, StatusName state,
        TimeSpan expiresIn)
    {
        var message = await storage.StoreMessageAsync(Name, NewMessage(provider, expiresIn.ToString()));
        message.ExpiresAt = DateTime.Now + expiresIn;
        await storage.ChangePublishStateAsync(message, state);
        return message;
    }

    private static async Task<MediumMessage> ReceiveAsync(IDataStorage storage, IServiceProvider provider, StatusName state,
        TimeSpan expiresIn)
    {
        var message = await storage.StoreReceivedMessageAsync(Name, "group1", NewMessage(provider, expiresIn.ToString()));
        message.ExpiresAt = DateTime.Now + expiresIn;
        await storage.ChangeReceiveStateAsync(message, state);
        return message;
    }

    /// <summary>
    /// In SqlSugar's SetColumns an == expression assigns the column, so this sets Added to five
    /// minutes before now on that one row.
    /// </summary>
    private static Task AgeAsync<T>(IServiceProvider provider, MediumMessage message) where T : BaseMessage =>
        provider.GetRequiredService<ISqlSugarClient>().Updateable<T>()
            .SetColumns(x => x.Added == DateTime.Now.AddMinutes(-5))
            .Where(x => x.Id == message.DbId.ToLong())
            .ExecuteCommandAsync();

    [Fact]
    public void UseSqlSugar_NullConfigure_Throws()
    {
        // A null configure delegate must throw ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => new CapOptions().UseSqlSugar(null!));
    }

    [Fact]
    public async Task Initialize_CreatesTables_SeedsLockRowsOnlyWithStorageLock()
    {
        var provider = await StartAsync();
        Assert.Empty(await RowsAsync<CapPublished>(provider));
        Assert.Empty(await RowsAsync<CapReceived>(provider));
        // Without the storage lock no CapLock table is created, so querying it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RowsAsync<CapLock>(provider));

        provider = await StartAsync(useStorageLock: true);
        // The initializer runs a second time, yet the check below still expects exactly two lock
        // keys, so seeding must not add duplicates.
        await provider.GetRequiredService<IStorageInitializer>().InitializeAsync(CancellationToken.None);
        var locks = await RowsAsync<CapLock>(provider);
        Assert.Equal(["publish_retry_v1", "received_retry_v1"], locks.Select(x => x.Key).Order());
    }

    [Fact]
    public async Task StoreMessage_DedupesByNameCorrelationIdAndContent()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        var message = NewMessage(provider, new { OrderId = 1 });

        var stored = await storage.StoreMessageAsync(Name, message);
        // Storing the very same message again returns the existing row's DbId instead of inserting
        // a new row.
        Assert.Equal(stored.DbId, (await storage.StoreMessageAsync(Name, message)).DbId);
        // The message was built without a correlation id, so this indexer succeeds only if storing
        // added one; that id is then reused with different content.
        var correlationId = message.Headers[Headers.CorrelationId];
        var other = await storage.StoreMessageAsync(Name, NewMessage(provider, new { OrderId = 2 }, correlationId));
        // Same name and correlation id but different content gives a new row, for two rows in all.
        Assert.NotEqual(stored.DbId, other.DbId);
        Assert.Equal(2, (await RowsAsync<CapPublished>(provider)).Count);

        await storage.ChangePublishStateAsync(stored, StatusName.Succeeded);
        // Once the stored row is Succeeded, storing the same message again returns DbId "0" rather
        // than the row's id.
        Assert.Equal("0", (await storage.StoreMessageAsync(Name, message)).DbId);
    }

    [Fact]
    public async Task ChangePublishState_InRolledBackTransaction_LeavesRowUnchanged()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        var stored = await storage.StoreMessageAsync(Name, NewMessage(provider, "A"));
        await storage.ChangePublishStateAsync(stored, StatusName.Succeeded);

        // The storage call below joins this transaction through its transaction argument.
        using var transaction = new SqlTransaction(provider);
        transaction.BeginTransaction();
        stored.Retries = 3;
        await storage.ChangePublishStateAsync(stored, StatusName.Failed, transaction);
        // Inside the open transaction, the change is already visible to a plain query.
        Assert.Equal("Failed", (await RowAsync<CapPublished>(provider, stored.DbId)).StatusName);
        transaction.Rollback();

        var row = await RowAsync<CapPublished>(provider, stored.DbId);
        // Rollback restores both the status and Retries, even though Retries was set to 3 on the
        // MediumMessage.
        Assert.Equal(("Succeeded", 0), (row.StatusName, row.Retries));
    }

    [Fact]
    public async Task StoreReceivedMessage_ThenChangeReceiveState()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        var message = NewMessage(provider, "A");

        var stored = await storage.StoreReceivedMessageAsync(Name, "group1", message);
        await storage.ChangeReceiveStateAsync(stored, StatusName.Succeeded);

        var row = await RowAsync<CapReceived>(provider, stored.DbId);
        Assert.Equal(("group1", "Succeeded"), (row.Group, row.StatusName));
        // As with published rows, a received message that is already Succeeded comes back with
        // DbId "0" instead of being stored again.
        Assert.Equal("0", (await storage.StoreReceivedMessageAsync(Name, "group1", message)).DbId);
    }

    [Fact]
    public async Task StoreReceivedExceptionMessage_StoresOneFailedRow()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        // Exception messages are stored from serialized text rather than from a Message object.
        var content = provider.GetRequiredService<ISerializer>().Serialize(NewMessage(provider, "A"));

        await storage.StoreReceivedExceptionMessageAsync(Name, "group1", content);
        await storage.StoreReceivedExceptionMessageAsync(Name, "group1", content);

        // Storing the same exception content twice still leaves a single row.
        var row = Assert.Single(await RowsAsync<CapReceived>(provider));
        // That row is Failed, with Retries already at the default FailedRetryCount of a fresh
        // CapOptions.
        Assert.Equal(("Failed", new CapOptions().FailedRetryCount), (row.StatusName, row.Retries));
    }

    [Fact]
    public async Task StorageLock_AcquireRenewRelease()
    {
        var provider = await StartAsync(useStorageLock: true);
        var storage = provider.GetRequiredService<IDataStorage>();
        var ttl = TimeSpan.FromMinutes(1);
        async Task<CapLock> LockAsync() => (await RowsAsync<CapLock>(provider)).Single(x => x.Key == "publish_retry_v1");

        // node1 takes the lock, and node2 is refused while node1 holds it within the one-minute
        // ttl.
        Assert.True(await storage.AcquireLockAsync("publish_retry_v1", ttl, "node1"));
        Assert.False(await storage.AcquireLockAsync("publish_retry_v1", ttl, "node2"));

        var locked = await LockAsync();
        // A renewal from the node that does not hold the lock leaves LastLockTime unchanged.
        await storage.RenewLockAsync("publish_retry_v1", ttl, "node2");
        Assert.Equal(locked.LastLockTime, (await LockAsync()).LastLockTime);
        await storage.RenewLockAsync("publish_retry_v1", ttl, "node1");
        // A renewal from the holder moves LastLockTime forward by exactly ttl, so T becomes T plus
        // one minute.
        Assert.Equal(locked.LastLockTime + ttl, (await LockAsync()).LastLockTime);

        await storage.ReleaseLockAsync("publish_retry_v1", "node1");
        // Releasing empties the Instance column rather than deleting the row, which LockAsync
        // still finds.
        Assert.Equal("", (await LockAsync()).Instance);
    }

    [Fact]
    public async Task ScheduleMessagesOfDelayed_HandsDueRowsAndTransactionToCallback()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        // Three Queued rows: due expires in one minute, later in ten minutes, and stale expired
        // five minutes ago.
        var due = await StoreAsync(storage, provider, StatusName.Queued, TimeSpan.FromMinutes(1));
        var later = await StoreAsync(storage, provider, StatusName.Queued, TimeSpan.FromMinutes(10));
        var stale = await StoreAsync(storage, provider, StatusName.Queued, TimeSpan.FromMinutes(-5));
        // Only due and later become Delayed; stale stays Queued.
        await storage.ChangePublishStateToDelayedAsync([due.DbId, later.DbId]);
        Assert.Equal("Delayed", (await RowAsync<CapPublished>(provider, later.DbId)).StatusName);

        object? handedTransaction = null;
        List<string> handed = [];
        // The callback records what it gets and moves each message back to Queued inside the
        // transaction it was handed.
        await storage.ScheduleMessagesOfDelayedAsync(async (transaction, messages) =>
        {
            handedTransaction = transaction;
            handed = messages.Select(x => x.DbId).ToList();
            foreach (var message in messages)
                await storage.ChangePublishStateAsync(message, StatusName.Queued, transaction);
        });

        Assert.IsType<SqlTransaction>(handedTransaction);
        // Expected: the Delayed row due in one minute and the Queued row already past its expiry,
        // but not the Delayed row ten minutes away.
        Assert.Equal(new[] { due.DbId, stale.DbId }.Order(), handed.Order());
        // The callback's update is in place once scheduling returns.
        Assert.Equal("Queued", (await RowAsync<CapPublished>(provider, due.DbId)).StatusName);
    }

    [Fact]
    public async Task MonitoringApi_StatisticsFilteredPagesMessageAndTimeline()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        // Three published rows: apple pie marked Succeeded, banana left as stored, and apple under
        // the other name order.paid.
        var succeeded = await storage.StoreMessageAsync(Name, NewMessage(provider, "apple pie"));
        await storage.ChangePublishStateAsync(succeeded, StatusName.Succeeded);
        await storage.StoreMessageAsync(Name, NewMessage(provider, "banana"));
        await storage.StoreMessageAsync("order.paid", NewMessage(provider, "apple"));
        var api = storage.GetMonitoringApi();

        var statistics = await api.GetStatisticsAsync();
        // Only the apple pie row counts, and nothing was received.
        Assert.Equal((1, 0, 0), (statistics.PublishedSucceeded, statistics.PublishedFailed, statistics.ReceivedSucceeded));

        // The status filter is in upper case and still matches the Succeeded row.
        var bySucceeded = await api.GetMessagesAsync(new MessageQueryDto
            { MessageType = MessageType.Publish, StatusName = "SUCCEEDED", CurrentPage = 1, PageSize = 10 });
        Assert.Equal(succeeded.DbId, Assert.Single(bySucceeded.Items).Id);
        // Upper-case APPLE matches apple pie, and the apple row is excluded by its name
        // order.paid, so the total is 1.
        var byNameAndContent = await api.GetMessagesAsync(new MessageQueryDto
            { MessageType = MessageType.Publish, Name = Name, Content = "APPLE", CurrentPage = 1, PageSize = 10 });
        Assert.Equal(1, byNameAndContent.Totals);
        var page = await api.GetMessagesAsync(new MessageQueryDto
            { MessageType = MessageType.Publish, CurrentPage = 1, PageSize = 2 });
        // Totals counts all three matches, while Items holds only the two rows of page one.
        Assert.Equal((3, 2), (page.Totals, page.Items.Count));

        // An id that no row has gives null.
        Assert.Null(await api.GetPublishedMessageAsync(42));
        Assert.Equal(succeeded.DbId, (await api.GetPublishedMessageAsync(succeeded.DbId.ToLong()))!.DbId);

        var hourly = await api.HourlySucceededJobs(MessageType.Publish);
        Assert.Equal(24, hourly.Count);
        // The hour of the Succeeded row's Added time holds a count of 1 among the 24 hourly
        // entries.
        Assert.Equal(1, hourly.Single(x => x.Key.ToString("yyyyMMddHH") == succeeded.Added.ToString("yyyyMMddHH")).Value);
    }

    [Fact]
    public async Task DeleteMessageById_DeletesThatRowOnce()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        var published = await storage.StoreMessageAsync(Name, NewMessage(provider, "A"));
        var received = await storage.StoreReceivedMessageAsync(Name, "group1", NewMessage(provider, "A"));

        // The first delete reports one row removed, and the second reports zero for the same id.
        Assert.Equal(1, await storage.DeletePublishedMessageAsync(published.DbId.ToLong()));
        Assert.Equal(0, await storage.DeletePublishedMessageAsync(published.DbId.ToLong()));
        Assert.Equal(1, await storage.DeleteReceivedMessageAsync(received.DbId.ToLong()));
        Assert.Empty(await RowsAsync<CapPublished>(provider));
        Assert.Empty(await RowsAsync<CapReceived>(provider));
    }

    [Fact]
    public async Task MessagesOfNeedRetry_AreFailedRowsAddedBeforeTheWindow()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        // Four Failed rows, two published and two received; only the first of each is aged below.
        var oldPublished = await StoreAsync(storage, provider, StatusName.Failed, TimeSpan.Zero);
        await StoreAsync(storage, provider, StatusName.Failed, TimeSpan.Zero);
        var oldReceived = await ReceiveAsync(storage, provider, StatusName.Failed, TimeSpan.Zero);
        await ReceiveAsync(storage, provider, StatusName.Failed, TimeSpan.Zero);
        await AgeAsync<CapPublished>(provider, oldPublished);
        await AgeAsync<CapReceived>(provider, oldReceived);

        // Only rows added more than 30 seconds ago qualify, so the fresh Failed rows are left out
        // and only the two aged ones come back.
        var window = TimeSpan.FromSeconds(30);
        Assert.Equal([oldPublished.DbId], (await storage.GetPublishedMessagesOfNeedRetry(window)).Select(x => x.DbId));
        Assert.Equal([oldReceived.DbId], (await storage.GetReceivedMessagesOfNeedRetry(window)).Select(x => x.DbId));
    }

    [Fact]
    public async Task DeleteExpires_DeletesExpiredRowsOfTheNamedTableOnly()
    {
        var provider = await StartAsync();
        var storage = provider.GetRequiredService<IDataStorage>();
        // One published row and one received row expired an hour ago; one received row expires an
        // hour from now.
        await StoreAsync(storage, provider, StatusName.Succeeded, TimeSpan.FromHours(-1));
        await ReceiveAsync(storage, provider, StatusName.Succeeded, TimeSpan.FromHours(-1));
        var fresh = await ReceiveAsync(storage, provider, StatusName.Succeeded, TimeSpan.FromHours(1));

        // The table name comes from the initializer, so the call targets the received table only.
        var table = provider.GetRequiredService<IStorageInitializer>().GetReceivedTableName();
        await storage.DeleteExpiresAsync(table, DateTime.Now);

        // Only the unexpired received row is left, and the expired published row survives because
        // its table was not named.
        Assert.Equal([fresh.DbId], (await RowsAsync<CapReceived>(provider)).Select(x => x.Id.ToString()));
        Assert.Single(await RowsAsync<CapPublished>(provider));
    }
}
