/*
 * Answers CAP monitoring queries (status counts, paged message lists, single-message lookup and
 * hourly timelines) against the published and received message tables through SqlSugar
 * repositories. Every query opens its own DI scope from the injected factory, resolves the
 * repository for CapPublished or CapReceived depending on the MessageType, and disposes the scope
 * when it finishes. The counters funnel into GetNumberOfMessage and the single-message lookups
 * into GetMessageAsync. The hourly methods build 24 hour keys in GetHourlyTimelineStats and hand
 * them to GetTimelineStats, which groups rows in SQL and fills empty hours with zero.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using RenneVik.DataAccess.SqlSugar;
using MessageStatus = DotNetCore.CAP.Internal.StatusName;

namespace RenneVik.CAP.SqlSugar;

public class SqlSugarMonitoringApi : IMonitoringApi
{
    /// <summary>
    /// Repositories are resolved from a fresh scope in each call rather than injected, so no
    /// repository instance outlives the query that used it.
    /// </summary>
    private readonly IServiceScopeFactory _factory;
    /// <summary>
    /// Used only by GetMessageAsync to rebuild the Origin message from the stored Content text.
    /// </summary>
    private readonly ISerializer _serializer;

    public SqlSugarMonitoringApi(IServiceScopeFactory factory, ISerializer serializer)
    {
        _factory = factory;
        _serializer = serializer;
    }

    /// <summary>
    /// The five counts are separate queries awaited one after another on the same scope, each
    /// filtering StatusName by the enum member's name, e.g. "Succeeded".
    /// </summary>
    public async Task<StatisticsDto> GetStatisticsAsync()
    {
        var statistics = new StatisticsDto();
        using var scope = _factory.CreateScope();
        var repositoryPublished = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
        var repositoryReceived = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();

        statistics.PublishedSucceeded = await repositoryPublished.CountAsync(x => x.StatusName == nameof(MessageStatus.Succeeded))
            .ConfigureAwait(false);

        statistics.ReceivedSucceeded = await repositoryReceived.CountAsync(x => x.StatusName == nameof(MessageStatus.Succeeded))
            .ConfigureAwait(false);

        statistics.PublishedFailed = await repositoryPublished.CountAsync(x => x.StatusName == nameof(MessageStatus.Failed))
            .ConfigureAwait(false);

        statistics.ReceivedFailed = await repositoryReceived.CountAsync(x => x.StatusName == nameof(MessageStatus.Failed))
            .ConfigureAwait(false);

        statistics.PublishedDelayed = await repositoryPublished.CountAsync(x => x.StatusName == nameof(MessageStatus.Delayed))
            .ConfigureAwait(false);

        return statistics;
    }

    public async Task<PagedQueryResult<MessageDto>> GetMessagesAsync(MessageQueryDto queryDto)
    {
        // Normalises a case-insensitive filter to the stored spelling, e.g. "FAILED" becomes
        // "Failed"; this overwrites the caller's dto. Values not listed are left untouched and
        // then filter by exact match.
        if (!string.IsNullOrWhiteSpace(queryDto.StatusName))
            switch (queryDto.StatusName.ToLower())
            {
                case "failed":
                    queryDto.StatusName = MessageStatus.Failed.ToString();
                    break;
                case "scheduled":
                    queryDto.StatusName = MessageStatus.Scheduled.ToString();
                    break;
                case "succeeded":
                    queryDto.StatusName = MessageStatus.Succeeded.ToString();
                    break;
                case "delayed":
                    queryDto.StatusName = MessageStatus.Delayed.ToString();
                    break;
                case "queued":
                    queryDto.StatusName = MessageStatus.Queued.ToString();
                    break;
            }

        using var scope = _factory.CreateScope();
        // RefAsync lets ToPageListAsync write the total matching row count back after the await;
        // it starts at 0.
        RefAsync<int> count = 0;
        IList<MessageDto> messages;
        // Publish reads the published table, and any other MessageType reads the received table.
        if (queryDto.MessageType == MessageType.Publish)
        {
            // Each WhereIF adds its filter only when that dto field is not blank, so an empty dto
            // returns all rows. Newest rows come first by Added, and Select<MessageDto> maps the
            // columns onto the DTO before paging by CurrentPage and PageSize.
            messages = await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>()
                .AsQueryable()
                .WhereIF(!string.IsNullOrWhiteSpace(queryDto.StatusName), x => x.StatusName == queryDto.StatusName)
                .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Name), x => x.Name == queryDto.Name)
                .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Content), x => x.Content.Contains(queryDto.Content!, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.Added)
                .Select<MessageDto>()
                .ToPageListAsync(queryDto.CurrentPage, queryDto.PageSize, count)
                .ConfigureAwait(false);
        }
        else
        {
            messages = await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>()
                .AsQueryable()
                .WhereIF(!string.IsNullOrWhiteSpace(queryDto.StatusName), x => x.StatusName == queryDto.StatusName)
                .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Name), x => x.Name == queryDto.Name)
                .WhereIF(!string.IsNullOrWhiteSpace(queryDto.Content), x => x.Content.Contains(queryDto.Content!, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.Added)
                .Select<MessageDto>()
                .ToPageListAsync(queryDto.CurrentPage, queryDto.PageSize, count)
                .ConfigureAwait(false);
        }

        // Totals is the count of all matching rows across every page, not the number of Items on
        // this page.
        return new PagedQueryResult<MessageDto>
        {
            Items = messages,
            PageSize = queryDto.PageSize,
            Totals = count,
            PageIndex = queryDto.CurrentPage,
        };
    }

    /// <summary>
    /// Publish maps to the published table and Subscribe to the received table in
    /// GetNumberOfMessage.
    /// </summary>
    public async ValueTask<int> PublishedFailedCount()
    {
        return await GetNumberOfMessage(MessageType.Publish, nameof(MessageStatus.Failed))
            .ConfigureAwait(false);
    }

    public async ValueTask<int> PublishedSucceededCount()
    {
        return await GetNumberOfMessage(MessageType.Publish, nameof(MessageStatus.Succeeded));
    }

    public async ValueTask<int> ReceivedFailedCount()
    {
        return await GetNumberOfMessage(MessageType.Subscribe, nameof(MessageStatus.Failed))
            .ConfigureAwait(false);
    }

    public async ValueTask<int> ReceivedSucceededCount()
    {
        return await GetNumberOfMessage(MessageType.Subscribe, nameof(MessageStatus.Succeeded))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Yields null when no published row has this id.
    /// </summary>
    public async Task<MediumMessage> GetPublishedMessageAsync(long id)
    {
        return await GetMessageAsync(MessageType.Publish, id)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Yields null when no received row has this id.
    /// </summary>
    public async Task<MediumMessage> GetReceivedMessageAsync(long id)
    {
        return await GetMessageAsync(MessageType.Subscribe, id)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Covers the 24 hours ending now, with zero for hours that had no messages.
    /// </summary>
    public async Task<IDictionary<DateTime, int>> HourlySucceededJobs(MessageType type)
    {
        return await GetHourlyTimelineStats(type, nameof(MessageStatus.Succeeded))
            .ConfigureAwait(false);
    }

    public async Task<IDictionary<DateTime, int>> HourlyFailedJobs(MessageType type)
    {
        return await GetHourlyTimelineStats(type, nameof(MessageStatus.Failed))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Any type other than Publish is counted from the received table.
    /// </summary>
    private async ValueTask<int> GetNumberOfMessage(MessageType messageType, string statusName)
    {
        using var scope = _factory.CreateScope();
        return messageType == MessageType.Publish
            ? await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>().CountAsync(x => x.StatusName == statusName)
                .ConfigureAwait(false)
            : await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>().CountAsync(x => x.StatusName == statusName)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Projects only the columns MediumMessage needs. A missing id leads to null rather than an
    /// exception, provided HasVal reports the empty result.
    /// </summary>
    private async Task<MediumMessage> GetMessageAsync(MessageType messageType, long id)
    {
        using var scope = _factory.CreateScope();
        if (messageType == MessageType.Publish)
        {
            // FirstAsync takes the single row matching the primary key.
            var storedMessage = await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>().AsQueryable()
                .Where(x => x.Id == id)
                .Select(x => new
                {
                    DbId = x.Id,
                    x.Content,
                    x.Added,
                    x.ExpiresAt,
                    x.Retries
                })
                .FirstAsync()
                .ConfigureAwait(false);

            // DbId is turned into a string. Origin is deserialized from the raw Content, while
            // Content keeps the stored text unchanged.
            return storedMessage.HasVal()
                ? new MediumMessage
                {
                    DbId = storedMessage.DbId.ToString(),
                    Origin = _serializer.Deserialize(storedMessage.Content!),
                    Content = storedMessage.Content!,
                    Added = storedMessage.Added,
                    ExpiresAt = storedMessage.ExpiresAt,
                    Retries = storedMessage.Retries
                }
                : null;
        }
        else
        {
            var storedMessage = await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>().AsQueryable()
                .Where(x => x.Id == id)
                .Select(x => new
                {
                    DbId = x.Id,
                    x.Content,
                    x.Added,
                    x.ExpiresAt,
                    x.Retries
                })
                .FirstAsync()
                .ConfigureAwait(false);

            return storedMessage.HasVal()
                ? new MediumMessage
                {
                    DbId = storedMessage.DbId.ToString(),
                    Origin = _serializer.Deserialize(storedMessage.Content!),
                    Content = storedMessage.Content!,
                    Added = storedMessage.Added,
                    ExpiresAt = storedMessage.ExpiresAt,
                    Retries = storedMessage.Retries
                }
                : null;
        }
    }

    /// <summary>
    /// Steps back from the current local time one hour at a time, e.g. at 14:30 the 24 entries run
    /// from 14:30 today down to 15:30 yesterday. Each is keyed by its "yyyy-MM-dd-HH" text, and the
    /// DateTime value keeps the current minutes.
    /// </summary>
    private async Task<Dictionary<DateTime, int>> GetHourlyTimelineStats(MessageType messageType, string statusName)
    {
        var endDate = DateTime.Now;
        var dates = new List<DateTime>();
        for (var i = 0; i < 24; i++)
        {
            dates.Add(endDate);
            endDate = endDate.AddHours(-1);
        }

        // These key strings must match, character for character, what the SQL format in
        // GetTimelineStats produces, or every hour shows zero.
        var keyMaps = dates.ToDictionary(x => x.ToString("yyyy-MM-dd-HH"), x => x);

        return await GetTimelineStats(messageType, statusName, keyMaps)
            .ConfigureAwait(false);
    }

    private async Task<Dictionary<DateTime, int>> GetTimelineStats(
        MessageType messageType,
        string statusName,
        IDictionary<string, DateTime> keyMaps)
    {
        // Passed to SqlFunc.DateFormat so the database renders Added as year-month-day-hour, the
        // same shape as the .NET keys.
        var sqlHourlyFormat = "%Y-%m-%d-%H";

        using var scope = _factory.CreateScope();
        // Groups all rows of the given status, not just recent ones, by status and hour. Each
        // group yields a key such as "Failed#<hour text>" and its row count.
        var resultGroup = messageType == MessageType.Publish
            ? await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>().AsQueryable()
                .Where(x => x.StatusName == statusName)
                .GroupBy(x => new { StatusName = x.StatusName, Time = SqlFunc.DateFormat(x.Added, sqlHourlyFormat) })
                .Select(x=> new 
                {
                    Key = SqlFunc.MergeString(SqlFunc.MergeString(x.StatusName, "#"), SqlFunc.DateFormat(x.Added, sqlHourlyFormat)),
                    Count = SqlFunc.AggregateCount(x.Id) 
                })
                .ToListAsync()
                .ConfigureAwait(false)
            : await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>().AsQueryable()
                .Where(x => x.StatusName == statusName)
                .GroupBy(x => new { StatusName = x.StatusName, Time = SqlFunc.DateFormat(x.Added, sqlHourlyFormat) })
                .Select(x=> new 
                {
                    Key = SqlFunc.MergeString(SqlFunc.MergeString(x.StatusName, "#"), SqlFunc.DateFormat(x.Added, sqlHourlyFormat)),
                    Count = SqlFunc.AggregateCount(x.Id) 
                })
                .ToListAsync()
                .ConfigureAwait(false);

        // Maps each "status#hour" key to its count so the expected hours can be checked by lookup.
        var resultData = resultGroup.ToDictionary(x => x.Key, y => y.Count);

        var stringDates = keyMaps.Keys.ToList();

        // Adds a zero entry for each of the 24 hours that had no rows, so every hour appears in
        // the result.
        foreach (var stringDate in stringDates)
        {
            // Rebuilt in the same "status#hour" shape as the SQL key so existing counts are found
            // rather than duplicated.
            var key = $"{statusName}#{stringDate}";

            if (resultData.ContainsKey(key)) continue;

            resultData.Add(key, 0);
        }

        // Sorts by key, then keeps only entries whose hour part after '#' is one of the 24
        // requested keys, which drops older hours returned by SQL. Finally it re-keys them by the
        // matching DateTime from keyMaps. The split relies on the status name itself containing no
        // '#'.
        return resultData.OrderBy(x => x.Key)
            .Where(x => keyMaps.ContainsKey(x.Key.Split('#')[1]))
            .ToDictionary(x => keyMaps[x.Key.Split('#')[1]], y => y.Value);
    }
}
