using SqlSugar;

namespace RenneVik.DataAccess.SqlSugar;

/// <summary>
/// SqlSugar 仓储接口
/// </summary>
/// <typeparam name="T">实体类型</typeparam>
public interface ISqlSugarRepository<T> : ISimpleClient<T> where T : class, new()
{
}
