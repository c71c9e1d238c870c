using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;

namespace DotNetCore.CAP;

/// <summary>
/// CAP 接收消息表
/// </summary>
[Table("cap_received")]
[SugarTable("cap_received", "接收消息表")]
[SugarIndex($"IX_{{table}}_Version_ExpiresAt_StatusName", nameof(Version), OrderByType.Asc, nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName), OrderByType.Asc)]
[SugarIndex($"IX_{{table}}_ExpiresAt_StatusName", nameof(ExpiresAt), OrderByType.Asc, nameof(StatusName), OrderByType.Asc)]
[SugarIndex($"IX_{{table}}_Name_CorrelationId_Md5", nameof(Name), OrderByType.Asc, nameof(CorrelationId), OrderByType.Asc, nameof(ContentMd5), OrderByType.Asc, true)]
[SysTable]
[Serializable]
public class CapReceived : BaseMessage
{
    /// <summary>
    /// 消费组名称
    /// </summary>
    [Display(Name = "所属消费组")]
    [DisplayName("所属消费组")]
    [SugarColumn(ColumnDescription = "所属消费组", DefaultValue = "", Length = 256)]
    public virtual string? Group { get; set; }
}
