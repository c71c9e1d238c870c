/*
 * Small helpers on strings and objects: lenient long parsing, an emptiness test and an MD5 hex
 * digest.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenneVik;

/// <summary>
/// 通用对象拓展
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// 字符串转长整型，非数字时返回 0
    /// </summary>
    public static long ToLong(this string? value)
    {
        // Null, "12a" and an out-of-range value such as "99999999999999999999" all fail TryParse
        // and give 0.
        return long.TryParse(value, out var result) ? result : 0;
    }

    /// <summary>
    /// 是否有值：非 null；字符串非空白；集合非空
    /// </summary>
    public static bool HasVal(this object? value)
    {
        return value switch
        {
            null => false,
            string text => !string.IsNullOrWhiteSpace(text),
            IEnumerable items => items.GetEnumerator().MoveNext(),
            _ => true
        };
    }

    /// <summary>
    /// 计算 MD5（32 位小写十六进制）：字符串取其 UTF-8 文本，其他对象取其 JSON 文本
    /// </summary>
    public static string ToMD5(this object value)
    {
        // A string is hashed as its raw text, so "abc" is not hashed as the JSON "\"abc\"". Any
        // other object is hashed through its serialized form, so its property order and values
        // shape the digest.
        var text = value as string ?? JsonSerializer.Serialize(value);
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
