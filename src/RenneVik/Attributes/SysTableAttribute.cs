namespace RenneVik.Attributes;

/// <summary>
/// 系统表标记特性
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class SysTableAttribute : Attribute
{
}
