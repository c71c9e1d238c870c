// Stand-in for SqlSugar (SqlSugarCore is not served): updates that set columns on the matching rows.
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

public class UpdateableProvider<T>
{
    private readonly SugarDatabase _db;
    private readonly List<Action<T>> _setters = [];
    private Func<T, bool> _where = _ => true;

    internal UpdateableProvider(SugarDatabase db) => _db = db;

    /// <summary>
    /// x => x.Col == value：把该列设为右侧的值
    /// </summary>
    public UpdateableProvider<T> SetColumns(Expression<Func<T, bool>> columns)
    {
        var assign = (BinaryExpression)columns.Body;
        var left = assign.Left;
        while (left is UnaryExpression unary) left = unary.Operand;

        var property = (PropertyInfo)((MemberExpression)left).Member;
        var value = Expression.Lambda<Func<T, object?>>(
            Expression.Convert(assign.Right, typeof(object)), columns.Parameters).Compile();
        _setters.Add(row => property.SetValue(row, value(row)));
        return this;
    }

    /// <summary>
    /// x => new T { A = ..., B = x.B }：按行计算并只赋值绑定的成员
    /// </summary>
    public UpdateableProvider<T> SetColumns(Expression<Func<T, T>> columns)
    {
        var create = columns.Compile();
        var properties = ((MemberInitExpression)columns.Body).Bindings.Select(x => (PropertyInfo)x.Member).ToList();
        _setters.Add(row =>
        {
            var values = create(row);
            properties.ForEach(x => x.SetValue(row, x.GetValue(values)));
        });
        return this;
    }

    public UpdateableProvider<T> Where(Expression<Func<T, bool>> expression)
    {
        _where = expression.Compile();
        return this;
    }

    /// <summary>
    /// Rows are changed in memory by the setters, in the order SetColumns was called. SqlSugar
    /// sends a single UPDATE statement instead.
    /// </summary>
    public Task<int> ExecuteCommandAsync()
    {
        return Task.FromResult(_db.Update(_where, row => _setters.ForEach(set => set(row))));
    }
}
