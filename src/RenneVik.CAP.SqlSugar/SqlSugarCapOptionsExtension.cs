/*
 * Registers SqlSugar as CAP's storage. When CAP calls AddServices, it adds a "SqlSugar" storage
 * marker, singleton IDataStorage and IStorageInitializer implementations, and two SqlSugarOptions
 * configurators: the caller's delegate and ConfigureSqlSugarOptions.
 */
using System;
using DotNetCore.CAP.Persistence;
using RenneVik.CAP.SqlSugar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP;

internal class SqlSugarCapOptionsExtension : ICapOptionsExtension
{
    private readonly Action<SqlSugarOptions> _configure;

    public SqlSugarCapOptionsExtension(Action<SqlSugarOptions> configure)
    {
        _configure = configure;
    }

    public void AddServices(IServiceCollection services)
    {
        services.AddSingleton(new CapStorageMarkerService("SqlSugar"));

        services.AddSingleton<IDataStorage, SqlSugarDataStorage>();
        services.AddSingleton<IStorageInitializer, SqlSugarStorageInitializer>();

        // Configurators run in registration order when SqlSugarOptions is first resolved, so this
        // delegate runs before ConfigureSqlSugarOptions.
        services.Configure(_configure);
        services.AddSingleton<IConfigureOptions<SqlSugarOptions>, ConfigureSqlSugarOptions>();
    }
}
