// Stand-in for SqlSugar (SqlSugarCore is not served): the mapping attributes and constants the entities use.
namespace SqlSugar;

/// <summary>
/// 表映射
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SugarTable : Attribute
{
    /// <summary>
    /// This stub has only the name-and-description constructor; SqlSugar's SugarTable can also take
    /// just a table name.
    /// </summary>
    public SugarTable(string tableName, string tableDescription)
    {
        TableName = tableName;
        TableDescription = tableDescription;
    }

    public string TableName { get; }

    public string TableDescription { get; }
}

/// <summary>
/// 列映射
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }

    public int Length { get; set; }

    public string? DefaultValue { get; set; }

    public string? ColumnDataType { get; set; }

    public string? ColumnDescription { get; set; }
}

/// <summary>
/// 索引
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class SugarIndexAttribute : Attribute
{
    public SugarIndexAttribute(string indexName, string fieldName1, OrderByType sortType1, string fieldName2,
        OrderByType sortType2, bool isUnique = false)
    {
        IndexName = indexName;
        IndexFields = new() { [fieldName1] = sortType1, [fieldName2] = sortType2 };
        IsUnique = isUnique;
    }

    public SugarIndexAttribute(string indexName, string fieldName1, OrderByType sortType1, string fieldName2,
        OrderByType sortType2, string fieldName3, OrderByType sortType3, bool isUnique = false)
        : this(indexName, fieldName1, sortType1, fieldName2, sortType2, isUnique)
    {
        IndexFields[fieldName3] = sortType3;
    }

    public string IndexName { get; }

    public Dictionary<string, OrderByType> IndexFields { get; }

    public bool IsUnique { get; }
}

public enum OrderByType
{
    Asc,
    Desc
}

public static class StaticConfig
{
    /// <summary>
    /// 大文本列类型
    /// </summary>
    public const string CodeFirst_BigString = "varcharmax";
}
