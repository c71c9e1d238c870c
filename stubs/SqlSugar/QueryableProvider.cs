// Stand-in for SqlSugar (SqlSugarCore is not served): queries run as compiled expressions over copies of the rows.
using System.Linq.Expressions;

namespace SqlSugar;

public class QueryableProvider<T>
{
    private Func<IEnumerable<T>> _rows;
    private Func<T, object>? _groupBy;

    internal QueryableProvider(Func<IEnumerable<T>> rows) => _rows = rows;

    /// <summary>
    /// The predicate is compiled and run over rows in memory. SqlSugar translates it to SQL
    /// instead, so a method call it cannot translate fails there but runs here.
    /// </summary>
    public QueryableProvider<T> Where(Expression<Func<T, bool>> expression)
    {
        var rows = _rows;
        var predicate = expression.Compile();
        _rows = () => rows().Where(predicate);
        return this;
    }

    public QueryableProvider<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression)
    {
        return isWhere ? Where(expression) : this;
    }

    public QueryableProvider<T> OrderByDescending(Expression<Func<T, object>> expression)
    {
        var rows = _rows;
        var key = expression.Compile();
        _rows = () => rows().OrderByDescending(key);
        return this;
    }

    /// <summary>
    /// Only records a key for the Select(expression) overload. ToListAsync, FirstAsync, paging and
    /// Select&lt;TResult&gt;() ignore it, whereas SqlSugar adds GROUP BY to the SQL for any of
    /// them.
    /// </summary>
    public QueryableProvider<T> GroupBy(Expression<Func<T, object>> expression)
    {
        _groupBy = expression.Compile();
        return this;
    }

    /// <summary>
    /// 按同名属性映射到 TResult（类型不同则转换，如 long 转 string）
    /// </summary>
    public QueryableProvider<TResult> Select<TResult>() where TResult : new()
    {
        var rows = _rows;
        var map = typeof(TResult).GetProperties().Where(x => x.CanWrite)
            .Select(target => (target, source: typeof(T).GetProperty(target.Name)))
            .Where(x => x.source != null).ToList();
        return new(() => rows().Select(row =>
        {
            var result = new TResult();
            foreach (var (target, source) in map)
            {
                var value = source!.GetValue(row);
                target.SetValue(result, value == null || target.PropertyType.IsInstanceOfType(value)
                    ? value
                    : Convert.ChangeType(value, Nullable.GetUnderlyingType(target.PropertyType) ?? target.PropertyType));
            }

            return result;
        }));
    }

    /// <summary>
    /// 投影；GroupBy 之后每组一行，SqlFunc.AggregateCount 为该组行数
    /// </summary>
    public QueryableProvider<TResult> Select<TResult>(Expression<Func<T, TResult>> expression)
    {
        var rows = _rows;
        var groupBy = _groupBy;
        var count = Expression.Parameter(typeof(int), "count");
        var select = Expression.Lambda<Func<T, int, TResult>>(
            new AggregateCountRewriter(count).Visit(expression.Body), expression.Parameters[0], count).Compile();
        return new(() => groupBy == null
            ? rows().Select(row => select(row, 1))
            : rows().GroupBy(groupBy).Select(group => select(group.First(), group.Count())));
    }

    public Task<T?> FirstAsync()
    {
        return Task.FromResult(_rows().FirstOrDefault());
    }

    public Task<T?> FirstAsync(Expression<Func<T, bool>> expression)
    {
        return Where(expression).FirstAsync();
    }

    public Task<List<T>> ToListAsync(CancellationToken token = default)
    {
        return Task.FromResult(_rows().ToList());
    }

    /// <summary>
    /// 分页，pageIndex 从 1 开始
    /// </summary>
    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber)
    {
        var rows = _rows().ToList();
        totalNumber.Value = rows.Count;
        return Task.FromResult(rows.Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize).ToList());
    }

    private sealed class AggregateCountRewriter(ParameterExpression count) : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            return node.Method.DeclaringType == typeof(SqlFunc) && node.Method.Name == nameof(SqlFunc.AggregateCount)
                ? count
                : base.VisitMethodCall(node);
        }
    }
}
