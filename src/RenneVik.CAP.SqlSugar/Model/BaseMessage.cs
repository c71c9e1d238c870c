using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using SqlSugar;
using RenneVik;

namespace DotNetCore.CAP;
/// <summary>
/// 消息基类表
/// </summary>
public abstract class BaseMessage : IDataEntity
{
    /// <summary>
    /// 消息编号主键
    /// </summary>
    [Key]
    [Required]
    [Display(Name = "消息编号")]
    [DisplayName("消息编号")]
    [SugarColumn(ColumnDescription = "消息编号", IsPrimaryKey = true)]
    public virtual long Id { get; set; }

    /// <summary>
    /// 版本
    /// </summary>
    [Display(Name = "版本")]
    [DisplayName("版本")]
    [SugarColumn(ColumnDescription = "版本", DefaultValue = "", Length = 32)]
    public virtual string? Version { get; set; }

    /// <summary>
    /// 消息名称
    /// </summary>
    [Display(Name = "消息名称")]
    [DisplayName("消息名称")]
    [SugarColumn(ColumnDescription = "消息名称", DefaultValue = "", Length = 256)]
    public virtual string? Name { get; set; }

    /// <summary>
    /// 消息内容
    /// </summary>
    [Display(Name = "消息内容")]
    [DisplayName("消息内容")]
    [SugarColumn(ColumnDescription = "消息内容", ColumnDataType = StaticConfig.CodeFirst_BigString)]
    public virtual string? Content { get; set; }

    /// <summary>
    /// 重试次数
    /// </summary>
    [Display(Name = "重试次数")]
    [DisplayName("重试次数")]
    [SugarColumn(ColumnDescription = "重试次数", DefaultValue = "0")]
    public virtual int Retries { get; set; }

    /// <summary>
    /// 链路ID 
    /// https://cap.dotnetcore.xyz/user-guide/zh/cap/idempotence/#消息流水号的传递
    /// </summary>
    [Display(Name = "消息链路 ID")]
    [DisplayName("消息链路 ID")]
    [SugarColumn(ColumnDescription = "消息链路 ID", DefaultValue = "", Length = 36)]
    public virtual string? CorrelationId { get; set; }

    /// <summary>
    /// 消息内容MD5值
    /// </summary>
    [Display(Name = "消息内容 MD5")]
    [DisplayName("消息内容 MD5")]
    [SugarColumn(ColumnDescription = "消息内容 MD5", DefaultValue = "", Length = 32)]
    public virtual string? ContentMd5 { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    [Display(Name = "创建时间")]
    [DisplayName("创建时间")]
    [SugarColumn(ColumnDescription = "创建时间")]
    public virtual DateTime Added { get; set; } = DateTime.Now;

    /// <summary>
    /// 过期时间
    /// </summary>
    [Display(Name = "过期时间")]
    [DisplayName("过期时间")]
    [SugarColumn(ColumnDescription = "过期时间")]
    public virtual DateTime? ExpiresAt { get; set; } = DateTime.Now;

    /// <summary>
    /// 状态名称
    /// </summary>
    [Display(Name = "状态")]
    [DisplayName("状态")]
    [SugarColumn(ColumnDescription = "状态", DefaultValue = "", Length = 64)]
    public virtual string? StatusName { get; set; } = "Scheduled";
}
