/*
 * Validates SqlSugar options when they are built. Nothing is checked unless DbContextType is set.
 * If it is, the context type must not depend on ICapPublisher, and the context must resolve with a
 * non-blank connection string.
 */
using System;
using DotNetCore.CAP.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DotNetCore.CAP
{
    internal class ConfigureSqlSugarOptions : IConfigureOptions<SqlSugarOptions>
    {
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public ConfigureSqlSugarOptions(IServiceScopeFactory serviceScopeFactory)
        {
            _serviceScopeFactory = serviceScopeFactory;
        }

        public void Configure(SqlSugarOptions options)
        {
            if (options.DbContextType != null)
            {
                // A context that itself uses ICapPublisher would make the publisher and the
                // storage depend on each other, so configuration stops here with a hint to call
                // UseSqlSugar() directly.
                if (Helper.IsUsingType<ICapPublisher>(options.DbContextType))
                {
                    throw new InvalidOperationException(
                        "We detected that you are using ICapPublisher in DbContext, please change the configuration to use the storage extension directly to avoid circular references! eg:  x.UseSqlSugar()");
                }

                // A fresh scope lets a scoped DbContext be resolved outside a request; both the
                // scope and the context are disposed when Configure returns.
                using var scope = _serviceScopeFactory.CreateScope();
                using var dbContext =
                    (DbContext)scope.ServiceProvider.GetRequiredService(options.DbContextType);

                var connStr = dbContext.Database.GetConnectionString();
                // A null, empty or whitespace-only connection string fails fast at options time,
                // not at first storage access.
                if (String.IsNullOrWhiteSpace(connStr))
                {
                    throw new ArgumentNullException(nameof(connStr));
                }
            }
        }
    }
}
