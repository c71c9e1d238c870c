/*
 * Prepares CAP storage in every SqlSugar connection listed in SqlSugarContext. It creates the
 * published and received message tables, plus the lock table when CapOptions.UseStorageLock is on.
 * In that case it also seeds the two retry lock rows. The table-name getters return fixed names
 * that match the SugarTable attributes on the model classes.
 */
using System.Data.SqlTypes;
using DotNetCore.CAP;
using DotNetCore.CAP.Persistence;
using Microsoft.Extensions.Options;
using SqlSugar;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.DataAccess.SqlSugar.Configuration;

namespace RenneVik.CAP.SqlSugar;
/// <summary>
/// SqlSugar 存储初始化 接口
/// </summary>
public class SqlSugarStorageInitializer : IStorageInitializer
{
    /// <summary>
    /// Read at initialization time, so UseStorageLock reflects the final configured CapOptions.
    /// </summary>
    private readonly IOptions<CapOptions> _capOptions;

    /// <summary>
    /// DI 构造函数注入
    /// </summary>
    public SqlSugarStorageInitializer(IOptions<CapOptions> capOptions)
    {
        _capOptions = capOptions;
    }

    public string GetLockTableName()
    {
        return "cap_lock";
    }

    public string GetPublishedTableName()
    {
        return "cap_published";
    }

    public string GetReceivedTableName()
    {
        return "cap_received";
    }

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Tables are created once per configured connection; with three ConnectionConfigs,
        // InitDatabase runs three times against the shared tenant scope.
        SqlSugarContext.DbConnectionOptions.ConnectionConfigs.ForEach(x => InitDatabase(SqlSugarContext.Tenant, x));
        return Task.CompletedTask;
    }

    /// <summary>
    /// 初始化数据表
    /// </summary>
    /// <param name="db"></param>
    /// <param name="config"></param>
    private void InitDatabase(SqlSugarScope db, DbConnectionConfig config)
    {
        // Every table operation below goes through the scope for this ConfigId, so each database
        // gets its own copy of the tables.
        SqlSugarScopeProvider dbProvider = db.GetConnectionScope(config.ConfigId);

        // 创建数据表
        IList<Type> dbTables = [
            typeof(CapPublished),
            typeof(CapReceived)
        ];

        if (_capOptions.Value.UseStorageLock)
        {
            dbTables.Add(typeof(CapLock));
        }

        // CodeFirst builds the tables, columns and SugarIndex indexes from the attributes on each
        // listed type.
        dbProvider.CodeFirst.InitTables(dbTables.ToArray());

        // Lock rows are seeded only when the lock table was created just above.
        if (_capOptions.Value.UseStorageLock)
        {
            List<CapLock> locks =
            [
                new()
                {
                    // SqlDateTime.MinValue is the earliest value the SQL Server datetime type
                    // accepts, so the seeded lock time is older than any real lock time.
                    Key = "publish_retry_v1", Instance = "", LastLockTime = SqlDateTime.MinValue.Value
                },
                new()
                {
                    Key = "received_retry_v1", Instance = "", LastLockTime = SqlDateTime.MinValue.Value
                }
            ];

            // Storageable sorts the rows into new and existing ones, and AsInsertable executes
            // only the new ones, so running the initializer again does not insert duplicates.
            dbProvider.StorageableByObject(locks).ToStorage().AsInsertable.ExecuteCommand();
        }
    }
}
