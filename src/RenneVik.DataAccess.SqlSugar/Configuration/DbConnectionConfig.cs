using SqlSugar;

namespace RenneVik.DataAccess.SqlSugar.Configuration;

/// <summary>
/// 数据库连接配置
/// </summary>
public class DbConnectionConfig : ConnectionConfig
{
}
