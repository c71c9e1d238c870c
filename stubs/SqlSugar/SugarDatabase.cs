// Stand-in for SqlSugar (SqlSugarCore is not served): the in-memory database of one ConnectionConfig.
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// 内存数据库：按实体类型存放行，读写都是副本，一把锁；事务按异步流记录撤销日志
/// </summary>
internal sealed class SugarDatabase
{
    private static readonly MethodInfo CloneMethod =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly Dictionary<Type, List<object>> _tables = new();
    private readonly AsyncLocal<Transaction?> _transaction = new();

    internal void CreateTables(IEnumerable<Type> entityTypes)
    {
        lock (_tables)
        {
            foreach (var type in entityTypes)
            {
                _tables.TryAdd(type, []);
            }
        }
    }

    internal List<T> Read<T>()
    {
        lock (_tables)
        {
            return Table(typeof(T)).Select(row => Clone((T)row)).ToList();
        }
    }

    internal int Insert<T>(IEnumerable<T> rows)
    {
        lock (_tables)
        {
            var table = Table(typeof(T));
            var count = 0;
            foreach (var row in rows)
            {
                object copy = Clone(row);
                table.Add(copy);
                Log(() => table.Remove(copy));
                count++;
            }

            return count;
        }
    }

    internal int Update<T>(Func<T, bool> where, Action<T> set)
    {
        lock (_tables)
        {
            var table = Table(typeof(T));
            var count = 0;
            for (var i = 0; i < table.Count; i++)
            {
                var row = table[i];
                if (!where((T)row)) continue;

                var updated = Clone((T)row);
                set(updated);
                table[i] = updated!;
                Log(() => table[table.IndexOf(updated!)] = row);
                count++;
            }

            return count;
        }
    }

    internal int Delete<T>(Func<T, bool> where)
    {
        lock (_tables)
        {
            var table = Table(typeof(T));
            var rows = table.Where(row => where((T)row)).ToList();
            foreach (var row in rows)
            {
                table.Remove(row);
                Log(() => table.Add(row));
            }

            return rows.Count;
        }
    }

    /// <summary>
    /// 在当前异步流上开启事务（同步设置，调用方可见）
    /// </summary>
    internal void BeginTransaction()
    {
        _transaction.Value = new Transaction();
    }

    /// <summary>
    /// 结束当前异步流的事务：提交丢弃撤销日志，回滚倒序执行撤销日志
    /// </summary>
    internal void EndTransaction(bool commit)
    {
        lock (_tables)
        {
            var transaction = _transaction.Value;
            if (transaction?.Undo == null) return;

            // Rollback replays undo actions newest first, while commit only drops them because
            // every change was already applied to the tables.
            for (var i = transaction.Undo.Count - 1; !commit && i >= 0; i--)
            {
                transaction.Undo[i]();
            }

            transaction.Undo = null;
        }

        _transaction.Value = null;
    }

    private void Log(Action undo)
    {
        _transaction.Value?.Undo?.Add(undo);
    }

    /// <summary>
    /// A missing table throws InvalidOperationException here, where SqlSugar on a real database
    /// would pass on the provider's own error.
    /// </summary>
    private List<object> Table(Type type)
    {
        return _tables.TryGetValue(type, out var table)
            ? table
            : throw new InvalidOperationException(
                $"Table '{type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name}' doesn't exist");
    }

    internal static T Clone<T>(T row)
    {
        return (T)CloneMethod.Invoke(row, null)!;
    }

    private sealed class Transaction
    {
        public List<Action>? Undo = [];
    }
}
