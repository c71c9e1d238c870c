// Stand-in for SqlSugar (SqlSugarCore is not served): the repository base SimpleClient<T> with the members this project calls.
using System.Linq.Expressions;

namespace SqlSugar;

public interface ISimpleClient<T> where T : class, new()
{
    QueryableProvider<T> AsQueryable();

    UpdateableProvider<T> AsUpdateable();

    Task<T?> GetFirstAsync(Expression<Func<T, bool>> whereExpression);

    Task<bool> InsertAsync(T insertObj);

    Task<bool> IsAnyAsync(Expression<Func<T, bool>> whereExpression);

    Task<int> CountAsync(Expression<Func<T, bool>> whereExpression);

    Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> whereExpression,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(Expression<Func<T, bool>> whereExpression);
}

public class SimpleClient<T> : ISimpleClient<T> where T : class, new()
{
    public SimpleClient(ISqlSugarClient context) => Context = context;

    public ISqlSugarClient Context { get; set; }

    public QueryableProvider<T> AsQueryable() => Context.Queryable<T>();

    public UpdateableProvider<T> AsUpdateable() => Context.Updateable<T>();

    public Task<T?> GetFirstAsync(Expression<Func<T, bool>> whereExpression) =>
        AsQueryable().FirstAsync(whereExpression);

    public async Task<bool> InsertAsync(T insertObj) =>
        await Context.Insertable(insertObj).ExecuteCommandAsync() > 0;

    public async Task<bool> IsAnyAsync(Expression<Func<T, bool>> whereExpression) =>
        await CountAsync(whereExpression) > 0;

    /// <summary>
    /// Counts by listing every matching row in memory, while SqlSugar issues a COUNT query. The
    /// number returned is the same.
    /// </summary>
    public async Task<int> CountAsync(Expression<Func<T, bool>> whereExpression) =>
        (await AsQueryable().Where(whereExpression).ToListAsync()).Count;

    public async Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> whereExpression,
        CancellationToken cancellationToken = default) =>
        await AsUpdateable().SetColumns(columns).Where(whereExpression).ExecuteCommandAsync() > 0;

    public async Task<bool> DeleteAsync(Expression<Func<T, bool>> whereExpression) =>
        await Context.Deleteable<T>().Where(whereExpression).ExecuteCommandAsync() > 0;
}
