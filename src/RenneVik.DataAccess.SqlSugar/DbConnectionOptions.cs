using RenneVik.DataAccess.SqlSugar.Configuration;

namespace RenneVik.DataAccess.SqlSugar;

/// <summary>
/// 数据库连接选项
/// </summary>
public class DbConnectionOptions
{
    /// <summary>
    /// 连接配置集合
    /// </summary>
    public List<DbConnectionConfig> ConnectionConfigs { get; set; } = [];
}
