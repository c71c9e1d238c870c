using SqlSugar;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using RenneVik;
using RenneVik.Attributes;

namespace DotNetCore.CAP;

/// <summary>
/// CAP 锁表
/// </summary>
[Table("cap_lock")]
[SugarTable("cap_lock", "锁表")]
[Serializable]
[SysTable]
public class CapLock : IDataEntity
{
    /// <summary>
    /// 主键
    /// </summary>
    [Key]
    [Required]
    [Display(Name = "主键")]
    [DisplayName("主键")]
    [SugarColumn(ColumnDescription = "消息编号", IsPrimaryKey = true)]
    public virtual long Id { get; set; }

    /// <summary>
    /// 锁键名
    /// </summary>
    [Display(Name = "锁键名")]
    [DisplayName("锁键名")]
    [SugarColumn(ColumnDescription = "锁键名", Length = 128, IsPrimaryKey = true)]
    public virtual string Key { get; set; } = null!;

    /// <summary>
    /// 对象实例
    /// </summary>
    [Display(Name = "对象实例")]
    [DisplayName("对象实例")]
    [SugarColumn(ColumnDescription = "对象实例", DefaultValue = "", Length = 256)]
    public virtual string? Instance { get; set; }

    /// <summary>
    /// 最新锁定时间
    /// </summary>
    [Display(Name = "最新锁定时间")]
    [DisplayName("最新锁定时间")]
    [SugarColumn(ColumnDescription = "最新锁定时间")]
    public virtual DateTime LastLockTime { get; set; } = DateTime.Now;
}
