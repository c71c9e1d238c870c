/*
 * Stores CAP's published and received messages, plus its lock rows, through SqlSugar repositories.
 * It also answers the retry, delay and expiry queries over those rows. Each method opens its own
 * DI scope and resolves a repository there, so no database state is held between calls; only the
 * options, the serializer and the id generator are shared. The store methods skip duplicates by
 * matching name, correlation id and an MD5 of the message value, and hand an existing row back
 * either as retryable or with DbId "0". Writes that receive a SqlTransaction go through its
 * Client, and ScheduleMessagesOfDelayedAsync opens its own transaction, passes it to the caller's
 * callback and then commits.
 */
using System.Data;
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;
using RenneVik.CAP.SqlSugar;
using RenneVik.DataAccess.SqlSugar;

namespace DotNetCore.CAP;

public class SqlSugarDataStorage : IDataStorage
{
    /// <summary>
    /// When a store call finds a duplicate row, the row is handed back for retry only under these
    /// statuses, compared without regard to case.
    /// </summary>
    private static readonly string[] _needRetryStatuses = ["Failed", "Scheduled"];
    private readonly IOptions<CapOptions> _capOptions;
    /// <summary>
    /// Every method creates a fresh scope from this factory, so repositories and connections live
    /// only for that call.
    /// </summary>
    private readonly IServiceScopeFactory _factory;
    private readonly ISerializer _serializer;
    /// <summary>
    /// Supplies the primary keys of received rows; published rows take their key from the message
    /// id instead.
    /// </summary>
    private readonly ISnowflakeId _snowflakeId;
    /// <summary>
    /// Supplies the Version value stamped on every inserted published and received row.
    /// </summary>
    private readonly IOptions<SqlSugarOptions> _options;

    public SqlSugarDataStorage(IServiceScopeFactory factory, IOptions<CapOptions> capOptions, ISerializer serializer,
        ISnowflakeId snowflakeId,
        IOptions<SqlSugarOptions> options)
    {
        _factory = factory;
        _capOptions = capOptions;
        _serializer = serializer;
        _snowflakeId = snowflakeId;
        _options = options;
    }

    /// <summary>
    /// Only updates an existing row for the key, and only if its LastLockTime is older than now
    /// minus ttl. The result is whatever UpdateAsync reports. Example: with ttl of 30 seconds and
    /// LastLockTime 10:00:00, a call at 10:00:20 matches nothing, while a call at 10:00:31 writes
    /// this instance and the current time.
    /// </summary>
    public async Task<bool> AcquireLockAsync(string key, TimeSpan ttl, string instance, CancellationToken cancellationToken = default) {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>();

        return await repository.UpdateAsync(x => new CapLock
                {
                    Key = x.Key,
                    Instance = instance,
                    LastLockTime = DateTime.Now,
                },
                x => x.Key == key && x.LastLockTime < DateTime.Now.Subtract(ttl), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Clears Instance only when the caller is the current holder. Because LastLockTime is set to
    /// now, AcquireLockAsync by any instance then matches only after a further ttl has passed.
    /// </summary>
    public async Task ReleaseLockAsync(string key, string instance, CancellationToken cancellationToken = default){
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>();

        await repository.UpdateAsync(x => new CapLock
                {
                    Key = x.Key,
                    Instance = "",
                    LastLockTime = DateTime.Now,
                },
                x => x.Key == key && x.Instance == instance, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Moves LastLockTime forward by ttl from its stored value, not from now, and only for the
    /// holder. Example: stored 10:00:00 with ttl 30 seconds becomes 10:00:30, so AcquireLockAsync
    /// cannot match until 10:01:00.
    /// </summary>
    public async Task RenewLockAsync(string key, TimeSpan ttl, string instance, CancellationToken cancellationToken = default){
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>();

        await repository.UpdateAsync(x => new CapLock
                {
                    Key = x.Key,
                    Instance = x.Instance,
                    LastLockTime = x.LastLockTime.Add(ttl),
                },
                x => x.Key == key && x.Instance == instance, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Marks each listed id "Delayed" with a separate update. The ids arrive as strings and are
    /// parsed as long inside the predicate, and one scope is shared by the loop.
    /// </summary>
    public async Task ChangePublishStateToDelayedAsync(string[] ids) {
        using var scope = _factory.CreateScope();

        foreach (var id in ids) {
            var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

            await repository.UpdateAsync(x => new CapPublished
                    {
                        StatusName = "Delayed"
                    },
                    m => m.Id == long.Parse(id))
                .ConfigureAwait(false);
        }
    }


    /// <summary>
    /// Overwrites content, retries, expiry and status of the published row. The status is stored as
    /// the enum name through the "G" format, so StatusName.Succeeded becomes "Succeeded".
    /// </summary>
    public async Task ChangePublishStateAsync(MediumMessage message, StatusName state, object? transaction = null)
    {
        var id = message.DbId.ToLong();
        var statusName = state.ToString("G");
        // Serializes Origin rather than reusing message.Content, so header changes made on the
        // message object reach the stored row.
        var content = _serializer.Serialize(message.Origin);

        // Messages returned with DbId "0" by StoreMessageAsync fall outside this guard, so no row
        // is touched for them.
        if (id > 0)
        {
            // Without a transaction the update commits on its own. With a SqlTransaction it runs
            // on that transaction's client, so it commits or rolls back with the caller's work.
            // Any other non-null transaction object takes neither branch.
            if (transaction == null)
            {
                using var scope = _factory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>().AsUpdateable()
                    .SetColumns(x => x.Content == content)
                    .SetColumns(x => x.Retries == message.Retries)
                    .SetColumns(x => x.ExpiresAt == message.ExpiresAt)
                    .SetColumns(x => x.StatusName == statusName)
                    .Where(x => x.Id == id)
                    .ExecuteCommandAsync().ConfigureAwait(false);
            }
            else
            {
                if (transaction is SqlTransaction sqlTransaction)
                {
                    await sqlTransaction.Client.Updateable<CapPublished>()
                        .SetColumns(x => x.Content == content)
                        .SetColumns(x => x.Retries == message.Retries)
                        .SetColumns(x => x.ExpiresAt == message.ExpiresAt)
                        .SetColumns(x => x.StatusName == statusName)
                        .Where(x => x.Id == id)
                        .ExecuteCommandAsync().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// Same column rewrite as the published variant, but it always runs in its own scope with no
    /// transaction option.
    /// </summary>
    public async Task ChangeReceiveStateAsync(MediumMessage message, StatusName state)
    {
        var id = message.DbId.ToLong();
        var statusName = state.ToString("G");
        var content = _serializer.Serialize(message.Origin);

        if (id > 0)
        {
            using var scope = _factory.CreateScope();

            await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>().AsUpdateable()
                .SetColumns(x => x.Content == content)
                .SetColumns(x => x.Retries == message.Retries)
                .SetColumns(x => x.ExpiresAt == message.ExpiresAt)
                .SetColumns(x => x.StatusName == statusName)
                .Where(x => x.Id == id)
                .ExecuteCommandAsync().ConfigureAwait(false);
        }
    }

    public async Task<MediumMessage> StoreMessageAsync(string name, Message content, object? transaction = null)
    {
        var correlationId = string.Empty;
        content.Headers.TryGetValue(Headers.CorrelationId, out correlationId);

        // A missing or blank correlation id falls back to the message id and is written into the
        // headers before serialization, so the stored content carries it.
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            correlationId = content.GetId();
            content.Headers[Headers.CorrelationId] = correlationId;
        }

        // DbId is the message's own id, so the published row's primary key is that id converted to
        // long.
        var message = new MediumMessage
        {
            DbId = content.GetId(),
            Origin = content,
            Content = _serializer.Serialize(content),
            Added = DateTime.Now,
            ExpiresAt = null,
            Retries = 0
        };
        // Duplicate detection hashes the message value. When the value is empty it hashes the
        // Added timestamp instead, which makes stores made at different times hash differently.
        var md5 = (content.Value.HasVal() ? content.Value : message.Added).ToMD5();

        // New rows start as "Scheduled" with zero retries and no expiry.
        var capPublished = new CapPublished
        {
            Id = message.DbId.ToLong(),
            Name = name,
            Version = _options.Value.Version,
            Content = message.Content,
            Retries = message.Retries,
            Added = message.Added,
            ExpiresAt = message.ExpiresAt,
            CorrelationId = correlationId,
            ContentMd5 = md5,
            StatusName = "Scheduled"
        };
        // Stays null when the row was newly inserted, which makes the method return the freshly
        // built message.
        CapPublished? item = null;

        if (transaction == null)
        {
            using var scope = _factory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
            item = await repository
                .GetFirstAsync(p => p.Name == name && p.CorrelationId == correlationId && p.ContentMd5 == md5)
                .ConfigureAwait(false);
            if (item == null)
            {
                await repository.InsertAsync(capPublished).ConfigureAwait(false);
            }
        }
        else
        {
            // The lookup and the insert both run on the caller's transaction client, so the new
            // row becomes visible only when that transaction commits.
            if (transaction is SqlTransaction sqlTransaction)
            {
                item = await sqlTransaction.Client.Queryable<CapPublished>()
                    .FirstAsync(p =>
                        p.Name == name && p.CorrelationId == correlationId && p.ContentMd5 == md5)
                    .ConfigureAwait(false);
                if (item == null)
                {
                    await sqlTransaction.Client.Insertable(capPublished)
                        .ExecuteCommandAsync().ConfigureAwait(false);
                }
            }
        }

        if (item != null)
        {
            // A duplicate is returned for processing only if it is Failed or Scheduled and still
            // under FailedRetryCount. Otherwise it comes back with DbId "0" and empty Content, so
            // later state changes are skipped. Example: with FailedRetryCount 50, a Failed row
            // with Retries 3 keeps its id, and one with Retries 50 gets "0".
            if (_needRetryStatuses.Contains(item.StatusName, StringComparer.OrdinalIgnoreCase) &&
                item.Retries < _capOptions.Value.FailedRetryCount)
                message = new MediumMessage
                {
                    DbId = item.Id.ToString(),
                    Origin = _serializer.Deserialize(item.Content)!,
                    Content = item.Content,
                    Added = item.Added,
                    ExpiresAt = item.ExpiresAt,
                    Retries = item.Retries
                };
            else
                message = new MediumMessage
                {
                    DbId = "0",
                    Origin = _serializer.Deserialize(item.Content)!,
                    Content = string.Empty,
                    Added = item.Added,
                    ExpiresAt = item.ExpiresAt,
                    Retries = item.Retries
                };
        }

        return message;
    }

    /// <summary>
    /// Records a received message that could not be handled as "Failed". Retries is set to
    /// FailedRetryCount, so the retry queries, which need Retries below that count, never select
    /// it. ExpiresAt is now plus FailedMessageExpiredAfter seconds. The Content column stores the
    /// string exactly as passed in, and nothing is inserted when a matching row already exists.
    /// </summary>
    public async Task StoreReceivedExceptionMessageAsync(string name, string group, string content)
    {
        var message = _serializer.Deserialize(content);
        var correlationId = string.Empty;
        message!.Headers.TryGetValue(Headers.CorrelationId, out correlationId);
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            correlationId = message.GetId();
            message.Headers[Headers.CorrelationId] = correlationId;
        }

        var dt = DateTime.Now;
        // Uses the same hash rule as the store methods, with the current time standing in for an
        // empty value.
        var md5 = (message.Value.HasVal() ? message.Value : dt).ToMD5();

        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
        var has = await repository
            .IsAnyAsync(p => p.Name == name && p.CorrelationId == correlationId && p.ContentMd5 == md5)
            .ConfigureAwait(false);
        if (!has)
        {
            await repository.InsertAsync(new CapReceived
            {
                Id = _snowflakeId.NextId(),
                Name = name,
                Version = _options.Value.Version,
                Group = group,
                Content = content,
                Retries = _capOptions.Value.FailedRetryCount,
                Added = dt,
                ExpiresAt = dt.AddSeconds(_capOptions.Value.FailedMessageExpiredAfter),
                CorrelationId = correlationId,
                ContentMd5 = md5,
                StatusName = "Failed"
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Receives get a new snowflake id rather than the message id. If the name, correlation id and
    /// hash match an existing row, that row decides the result instead of a new insert.
    /// </summary>
    public async Task<MediumMessage> StoreReceivedMessageAsync(string name, string group, Message message)
    {
        var correlationId = string.Empty;
        message.Headers.TryGetValue(Headers.CorrelationId, out correlationId);

        if (string.IsNullOrWhiteSpace(correlationId))
        {
            correlationId = message.GetId();
            message.Headers[Headers.CorrelationId] = correlationId;
        }

        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();

        var mdMessage = new MediumMessage
        {
            DbId = _snowflakeId.NextId().ToString(),
            Origin = message,
            Added = DateTime.Now,
            ExpiresAt = null,
            Retries = 0
        };
        // Hashes the value, or the Added time when the value is empty, so the dedup key matches
        // the publish side's rule.
        var md5 = (message.Value.HasVal() ? message.Value : mdMessage.Added).ToMD5();

        var item = await repository.AsQueryable()
            .FirstAsync(p => p.Name == name && p.CorrelationId == correlationId && p.ContentMd5 == md5)
            .ConfigureAwait(false);
        // On first sight the row is inserted as "Scheduled". The returned message keeps the
        // snowflake DbId and Origin, but its Content is left unset.
        if (item == null)
        {
            await repository.InsertAsync(new CapReceived
            {
                Id = mdMessage.DbId.ToLong(),
                Name = name,
                Version = _options.Value.Version,
                Group = group,
                Content = _serializer.Serialize(mdMessage.Origin),
                Retries = mdMessage.Retries,
                Added = mdMessage.Added,
                ExpiresAt = mdMessage.ExpiresAt,
                CorrelationId = correlationId,
                ContentMd5 = md5,
                StatusName = "Scheduled"
            }).ConfigureAwait(false);
        }
        else
        {
            // Same duplicate rule as StoreMessageAsync: Failed or Scheduled rows under the retry
            // limit are returned with their id, and all others get DbId "0" and empty Content.
            if (_needRetryStatuses.Contains(item.StatusName, StringComparer.OrdinalIgnoreCase) &&
                item.Retries < _capOptions.Value.FailedRetryCount)
                mdMessage = new MediumMessage
                {
                    DbId = item.Id.ToString(),
                    Origin = _serializer.Deserialize(item.Content)!,
                    Content = item.Content,
                    Added = item.Added,
                    ExpiresAt = item.ExpiresAt,
                    Retries = item.Retries
                };
            else
                mdMessage = new MediumMessage
                {
                    DbId = "0",
                    Origin = _serializer.Deserialize(item.Content)!,
                    Content = string.Empty,
                    Added = item.Added,
                    ExpiresAt = item.ExpiresAt,
                    Retries = item.Retries
                };
        }

        return mdMessage;
    }

    /// <summary>
    /// The table argument picks the target: exactly "cap_received" deletes received rows, and any
    /// other value deletes published rows. Only Succeeded or Failed rows expiring before timeout
    /// are removed. The result is 1 or 0 mapped from the repository's bool, not a count of deleted
    /// rows.
    /// </summary>
    public async Task<int> DeleteExpiresAsync(string table, DateTime timeout, int batchCount = 1000,
        CancellationToken cancellationToken = default)
    {
        using var scope = _factory.CreateScope();
        var statusNames = new[] { nameof(StatusName.Succeeded), nameof(StatusName.Failed) };

        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

        var ret = table == "cap_received"
            ? await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>().DeleteAsync(p =>
                p.ExpiresAt < timeout && statusNames.Contains(p.StatusName)).ConfigureAwait(false)
            : await repository.DeleteAsync(p =>
            p.ExpiresAt < timeout && statusNames.Contains(p.StatusName)).ConfigureAwait(false);
        return ret ? 1 : 0;
    }

    /// <summary>
    /// Returns 1 or 0 from the repository's bool result rather than a row count.
    /// </summary>
    public async Task<int> DeletePublishedMessageAsync(long id)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

        var ret = await repository.DeleteAsync(p => p.Id == id).ConfigureAwait(false);
        return ret ? 1 : 0;
    }

    /// <summary>
    /// Same as the published delete, against the received table.
    /// </summary>
    public async Task<int> DeleteReceivedMessageAsync(long id)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();

        var ret = await repository.DeleteAsync(p => p.Id == id).ConfigureAwait(false);
        return ret ? 1 : 0;
    }

    /// <summary>
    /// Selects rows still under FailedRetryCount, in Failed or Scheduled status, and added before
    /// now minus lookbackSeconds. Example: with a four-minute lookback, a row added two minutes ago
    /// is left for a later pass. Only Id, Content, Retries and Added are read, so ExpiresAt is
    /// unset on the results. The final Select is deferred, so content is deserialized each time the
    /// result is enumerated.
    /// </summary>
    public async Task<IEnumerable<MediumMessage>> GetPublishedMessagesOfNeedRetry(TimeSpan lookbackSeconds)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

        return (await repository.AsQueryable()
                .Where(x => (x.Retries < _capOptions.Value.FailedRetryCount &&
                             x.Added < DateTime.Now.Subtract(lookbackSeconds) &&
                             (x.StatusName == "Failed" || x.StatusName == "Scheduled")))
                .Select(x => new
                {
                    x.Id,
                    x.Content,
                    x.Retries,
                    x.Added
                }).ToListAsync()
            .ConfigureAwait(false)).Select(x => new MediumMessage
        {
            DbId = x.Id.ToString(),
            Origin = _serializer.Deserialize(x.Content)!,
            Retries = x.Retries,
            Added = x.Added
        });
    }

    /// <summary>
    /// Mirrors the published retry query against the received table, with the same filters, the
    /// same projection and the same deferred deserialization.
    /// </summary>
    public async Task<IEnumerable<MediumMessage>> GetReceivedMessagesOfNeedRetry(TimeSpan lookbackSeconds)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();

        return (await repository.AsQueryable()
                .Where(x => (x.Retries < _capOptions.Value.FailedRetryCount &&
                             x.Added < DateTime.Now.Subtract(lookbackSeconds) &&
                             (x.StatusName == "Failed" || x.StatusName == "Scheduled")))
                .Select(x => new
                {
                    x.Id,
                    x.Content,
                    x.Retries,
                    x.Added
                }).ToListAsync()
            .ConfigureAwait(false)).Select(x => new MediumMessage
        {
            DbId = x.Id.ToString(),
            Origin = _serializer.Deserialize(x.Content)!,
            Retries = x.Retries,
            Added = x.Added
        });
    }

    /// <summary>
    /// Gathers published rows due for dispatch and hands them, with an open transaction, to the
    /// callback, then commits. If the callback throws, the commit is skipped and the using block
    /// disposes the transaction.
    /// </summary>
    public async Task ScheduleMessagesOfDelayedAsync(Func<object?, IEnumerable<MediumMessage>, Task> scheduleTask,
        CancellationToken cancellationToken = default)
    {
        using var scope = _factory.CreateScope();

        // The transaction is built from the same scope's provider and must be begun before it is
        // handed to the callback.
        using var transaction = new SqlTransaction(scope.ServiceProvider);

        await transaction.BeginTransactionAsync(cancellationToken);

        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

        // Delayed rows are picked up when their ExpiresAt falls before two minutes from now, so
        // they are fetched slightly ahead of their due time.
        var delayedMessages = await repository.AsQueryable().Where(x =>
                (x.StatusName == "Delayed" && x.ExpiresAt < DateTime.Now.AddMinutes(2)))
            .Select(x => new
            {
                x.Id,
                x.Content,
                x.Retries,
                x.Added,
                x.ExpiresAt
            }).ToListAsync(cancellationToken).ConfigureAwait(false);

        // Queued rows are picked up only once their ExpiresAt is more than a minute in the past.
        var queuedMessages = await repository.AsQueryable().Where(x =>
                (x.StatusName == "Queued" && x.ExpiresAt < DateTime.Now.AddMinutes(-1)))
            .Select(x => new
            {
                x.Id,
                x.Content,
                x.Retries,
                x.Added,
                x.ExpiresAt
            }).ToListAsync(cancellationToken).ConfigureAwait(false);

        // When both lists have rows, they are merged and made distinct by Id; otherwise whichever
        // list is non-empty is used as it stands.
        var result =
            delayedMessages.HasVal() && queuedMessages.HasVal()
                ? delayedMessages.Union(queuedMessages).DistinctBy(x => x.Id).ToList()
                : (delayedMessages.HasVal() ? delayedMessages : queuedMessages);

        var messages = new List<MediumMessage>();
        if (result.HasVal())
        {
            foreach (var item in result)
            {
                messages.Add(new MediumMessage
                {
                    DbId = item.Id.ToString(),
                    Origin = _serializer.Deserialize(item.Content)!,
                    Retries = item.Retries,
                    Added = item.Added,
                    ExpiresAt = item.ExpiresAt
                });
            }
        }

        // The SqlTransaction is passed as an object, so the callback can hand it to
        // ChangePublishStateAsync and have its updates run in the same transaction.
        await scheduleTask(transaction, messages);

        // Commits only after the callback has finished, so its state changes become visible
        // together.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Builds a new monitoring API on each call, sharing this storage's scope factory and
    /// serializer.
    /// </summary>
    public IMonitoringApi GetMonitoringApi()
    {
        return new SqlSugarMonitoringApi(_factory, _serializer);
    }
}
