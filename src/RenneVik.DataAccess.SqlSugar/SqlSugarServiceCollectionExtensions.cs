/*
 * Registers SqlSugar. It stores the options and a single SqlSugarScope, built from every
 * connection config, in static SqlSugarContext fields. That same scope is exposed as the singleton
 * ISqlSugarClient, and the generic repository is registered per scope.
 */
using RenneVik.DataAccess.SqlSugar;
using SqlSugar;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// SqlSugar 服务注册拓展
/// </summary>
public static class SqlSugarServiceCollectionExtensions
{
    /// <summary>
    /// 注册 SqlSugar：多库客户端（单例 ISqlSugarClient）与仓储
    /// </summary>
    /// <param name="services">服务集合</param>
    /// <param name="options">数据库连接选项</param>
    /// <returns></returns>
    public static IServiceCollection AddSqlSugar(this IServiceCollection services, DbConnectionOptions options)
    {
        SqlSugarContext.DbConnectionOptions = options;
        SqlSugarContext.Tenant = new SqlSugarScope([.. options.ConnectionConfigs]);

        services.AddSingleton<ISqlSugarClient>(SqlSugarContext.Tenant);
        // This is an open generic registration, so resolving ISqlSugarRepository<Order> gives a
        // new SqlSugarRepository<Order> in each scope over the one singleton client.
        services.AddScoped(typeof(ISqlSugarRepository<>), typeof(SqlSugarRepository<>));
        return services;
    }
}
