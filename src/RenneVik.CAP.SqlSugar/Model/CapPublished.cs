using SqlSugar;
using System.ComponentModel.DataAnnotations.Schema;
using RenneVik.Attributes;

namespace DotNetCore.CAP;

/// <summary>
/// CAP 发布消息表
/// </summary>
[Table("cap_published")]
[SugarTable("cap_published", "发布消息表")]
[SugarIndex($"IX_{{table}}_Version_ExpiresAt_StatusName", nameof(Version), OrderByType.Asc, nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName), OrderByType.Asc)]
[SugarIndex($"IX_{{table}}_ExpiresAt_StatusName", nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName), OrderByType.Asc)]
[SugarIndex($"IX_{{table}}_Name_CorrelationId_Md5", nameof(Name), OrderByType.Asc, nameof(CorrelationId), OrderByType.Asc, nameof(ContentMd5), OrderByType.Asc, true)]
[SysTable]
[Serializable]
public class CapPublished : BaseMessage
{
}
