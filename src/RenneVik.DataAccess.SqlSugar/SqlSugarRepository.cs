using SqlSugar;

namespace RenneVik.DataAccess.SqlSugar;

/// <summary>
/// SqlSugar 仓储
/// </summary>
/// <typeparam name="T">实体类型</typeparam>
public class SqlSugarRepository<T> : SimpleClient<T>, ISqlSugarRepository<T> where T : class, new()
{
    public SqlSugarRepository(ISqlSugarClient context) : base(context)
    {
    }
}
