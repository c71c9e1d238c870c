// Stand-in for Furion.DatabaseAccessor.UnitOfWorkAttribute (Furion is not served): the marker only, no filter.
namespace Furion.DatabaseAccessor;

/// <summary>
/// 工作单元特性
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class UnitOfWorkAttribute : Attribute
{
}
