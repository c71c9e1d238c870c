// Stand-in for SqlSugar (SqlSugarCore is not served): SqlFunc, RefAsync and ConnectionConfig as this project calls them.
using System.Globalization;
using System.Text;

namespace SqlSugar;

/// <summary>
/// 表达式中可用的 SQL 函数，在内存中按 MySQL 的语义执行
/// </summary>
public static class SqlFunc
{
    /// <summary>
    /// 同 MySQL DATE_FORMAT：%Y %m %d %H %i %s，其余字符原样输出
    /// </summary>
    public static string DateFormat(DateTime date, string format)
    {
        var netFormat = new StringBuilder();
        for (var i = 0; i < format.Length; i++)
        {
            netFormat.Append(format[i] == '%' && i + 1 < format.Length
                ? format[++i] switch
                {
                    'Y' => "yyyy",
                    'm' => "MM",
                    'd' => "dd",
                    'H' => "HH",
                    'i' => "mm",
                    's' => "ss",
                    var other => "\\" + other
                }
                : "\\" + format[i]);
        }

        return date.ToString(netFormat.ToString(), CultureInfo.InvariantCulture);
    }

    public static string MergeString(string? value1, string? value2)
    {
        return value1 + value2;
    }

    /// <summary>
    /// 分组计数，只能在 GroupBy 之后的 Select 表达式中使用
    /// </summary>
    public static int AggregateCount<TResult>(TResult thisValue)
    {
        throw new NotSupportedException("AggregateCount can only be used in expressions");
    }
}

public class RefAsync<T>
{
    public RefAsync(T value)
    {
        Value = value;
    }

    public T Value { get; set; }

    public static implicit operator RefAsync<T>(T value) => new(value);

    public static implicit operator T(RefAsync<T> value) => value.Value;
}

public class ConnectionConfig
{
    public object ConfigId { get; set; } = string.Empty;
}
