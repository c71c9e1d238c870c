// Stand-in for SqlSugar (SqlSugarCore is not served): the client, its scope per ConfigId, CodeFirst, Storageable and Ado.
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

public interface ISqlSugarClient : IDisposable
{
    AdoProvider Ado { get; }

    QueryableProvider<T> Queryable<T>();

    UpdateableProvider<T> Updateable<T>();

    InsertableProvider<T> Insertable<T>(T insertObj);

    DeleteableProvider<T> Deleteable<T>();
}

/// <summary>
/// 多库客户端：每个 ConfigId 一个内存数据库，客户端成员作用于第一个配置
/// </summary>
public class SqlSugarScope : ISqlSugarClient
{
    private readonly Dictionary<object, SqlSugarScopeProvider> _scopes;
    private readonly SugarDatabase _db;

    public SqlSugarScope(List<ConnectionConfig> configs)
    {
        // Each ConfigId gets a fresh in-memory SugarDatabase and nothing connects anywhere.
        // SqlSugar instead opens a database from each config's connection string and DbType.
        _scopes = configs.ToDictionary(x => x.ConfigId, _ => new SqlSugarScopeProvider(new SugarDatabase()));
        _db = _scopes[configs[0].ConfigId].Db;
        Ado = new AdoProvider(_db);
    }

    public AdoProvider Ado { get; }

    public SqlSugarScopeProvider GetConnectionScope(object configId) => _scopes[configId];

    public QueryableProvider<T> Queryable<T>() => new(_db.Read<T>);

    public UpdateableProvider<T> Updateable<T>() => new(_db);

    public InsertableProvider<T> Insertable<T>(T insertObj) => new(_db, [insertObj]);

    public DeleteableProvider<T> Deleteable<T>() => new(_db);

    /// <summary>
    /// 释放当前异步流的连接：未提交的事务回滚，数据保留
    /// </summary>
    public void Dispose() => Ado.Dispose();
}

public class SqlSugarScopeProvider
{
    internal SqlSugarScopeProvider(SugarDatabase db)
    {
        Db = db;
        CodeFirst = new CodeFirstProvider(db);
    }

    internal SugarDatabase Db { get; }

    public CodeFirstProvider CodeFirst { get; }

    public StorageableProvider<T> StorageableByObject<T>(List<T> data) => new(Db, data);
}

public class CodeFirstProvider
{
    private readonly SugarDatabase _db;

    internal CodeFirstProvider(SugarDatabase db) => _db = db;

    /// <summary>
    /// 建表（已存在的表及其数据保留）
    /// </summary>
    public void InitTables(params Type[] entityTypes) => _db.CreateTables(entityTypes);
}

public class StorageableProvider<T>
{
    private readonly SugarDatabase _db;
    private readonly List<T> _data;

    internal StorageableProvider(SugarDatabase db, List<T> data)
    {
        _db = db;
        _data = data;
    }

    public StorageableProvider<T> ToStorage() => this;

    /// <summary>
    /// 主键（所有 IsPrimaryKey 列）尚未存在的行
    /// </summary>
    public InsertableProvider<T> AsInsertable
    {
        get
        {
            var keys = typeof(T).GetProperties()
                .Where(x => x.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true).ToList();
            var stored = _db.Read<T>();
            return new(_db, _data.Where(row =>
                !stored.Any(old => keys.All(key => Equals(key.GetValue(old), key.GetValue(row))))).ToList());
        }
    }
}

public class AdoProvider : IDisposable
{
    private readonly SugarDatabase _db;

    internal AdoProvider(SugarDatabase db) => _db = db;

    public void BeginTran() => _db.BeginTransaction();

    public void CommitTran() => _db.EndTransaction(true);

    public void RollbackTran() => _db.EndTransaction(false);

    // 不是 async 方法：事务要设置在调用方的异步流上
    public Task BeginTranAsync()
    {
        BeginTran();
        return Task.CompletedTask;
    }

    public Task CommitTranAsync()
    {
        CommitTran();
        return Task.CompletedTask;
    }

    public Task RollbackTranAsync()
    {
        RollbackTran();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispose here only rolls back the open transaction and keeps the data. SqlSugar's Ado.Dispose
    /// also closes and releases the connection.
    /// </summary>
    public void Dispose() => RollbackTran();
}

public class InsertableProvider<T>
{
    private readonly SugarDatabase _db;
    private readonly List<T> _rows;

    internal InsertableProvider(SugarDatabase db, List<T> rows)
    {
        _db = db;
        _rows = rows;
    }

    public int ExecuteCommand() => _db.Insert(_rows);

    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

public class DeleteableProvider<T>
{
    private readonly SugarDatabase _db;
    private Func<T, bool> _where = _ => true;

    internal DeleteableProvider(SugarDatabase db) => _db = db;

    public DeleteableProvider<T> Where(Expression<Func<T, bool>> expression)
    {
        _where = expression.Compile();
        return this;
    }

    public Task<int> ExecuteCommandAsync() => Task.FromResult(_db.Delete(_where));
}
