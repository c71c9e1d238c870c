namespace DotNetCore.CAP;

/// <summary>
/// SqlSugar 选项参数配置
/// </summary>
public class SqlSugarOptions : EFOptions
{
}
