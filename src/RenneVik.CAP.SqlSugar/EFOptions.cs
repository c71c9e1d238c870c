namespace DotNetCore.CAP;

/// <summary>
/// EF 选项
/// </summary>
public class EFOptions
{
    /// <summary>
    /// 默认 表名架构名称
    /// </summary>
    public const string DefaultSchema = "cap";

    /// <summary>
    /// 颁发者表名前缀
    /// </summary>
    public string TableNamePrefix { get; set; } = DefaultSchema;

    /// <summary>
    /// 表名版本号
    /// </summary>
    internal string Version { get; set; } = "v1";
    internal Type DbContextType { get; set; } = null!;
}
