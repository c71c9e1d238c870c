using SqlSugar;

namespace RenneVik.DataAccess.SqlSugar;

/// <summary>
/// SqlSugar 上下文：AddSqlSugar 设置的连接配置与多库客户端
/// </summary>
public static class SqlSugarContext
{
    /// <summary>
    /// 数据库连接配置
    /// </summary>
    public static DbConnectionOptions DbConnectionOptions { get; set; } = new();

    /// <summary>
    /// 多库客户端
    /// </summary>
    public static SqlSugarScope Tenant { get; set; } = null!;
}
