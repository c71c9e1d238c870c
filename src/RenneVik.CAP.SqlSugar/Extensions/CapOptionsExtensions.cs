using System;
using DotNetCore.CAP;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// SqlSugar 事件总线拓展
/// </summary>
public static class CapOptionsExtensions
{
    /// <summary>
    /// 事件总线中使用 SqlSugar 存储
    /// </summary>
    /// <param name="options">选项</param>
    /// <returns></returns>
    public static CapOptions UseSqlSugar(this CapOptions options)
    {
        return options.UseSqlSugar(opt => { });
    }

    /// <summary>
    /// 事件总线中使用 SqlSugar 存储
    /// </summary>
    /// <param name="options">选项</param>
    /// <param name="configure">SqlSugarOptions 配置</param>
    /// <returns></returns>
    public static CapOptions UseSqlSugar(this CapOptions options, Action<SqlSugarOptions> configure)
    {
        if (configure == null)
        {
            throw new ArgumentNullException(nameof(configure));
        }

        configure += x =>
        {
            x.Version = options.Version;
        };

        options.RegisterExtension(new SqlSugarCapOptionsExtension(configure));
        return options;
    }
}
