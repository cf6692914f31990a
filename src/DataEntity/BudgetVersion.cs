/*
 * Database row for one version of a project's material budget, scoped by OwnerId and ProjectId.
 * SVId holds the version it came from, according to its column comment. IsTemp marks a version
 * that is only staged, and Theme and Version are short texts capped at 128 and 64 characters.
 * Budget tree rows point back to a version through their BVId. CreateBy and CreateTime are marked
 * IsOnlyIgnoreUpdate, so SqlSugar writes them on insert and leaves them out of updates, while
 * ModifyBy and ModifyTime are written on both.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;

namespace RenneVik.HardCost.DataEntity;

/// <summary>
/// 材料预算版本管理数据模型实体类
/// </summary>
[Table("BudgetVersion")]
[SysTable]
[SugarTable("BudgetVersion", "材料预算版本管理表")]
[Description("材料预算版本管理数据模型实体类")]
[DisplayName("材料预算版本管理数据模型实体类")]
[Serializable]
public class BudgetVersion : IDataEntity, IBaseId, IEntity, Furion.DatabaseAccessor.IEntity,
    Furion.DatabaseAccessor.IEntity<Furion.DatabaseAccessor.MasterDbContextLocator>, Furion.DatabaseAccessor.IPrivateEntity,
    ICreateBy, ICreateTime, IModifyBy, IModifyTime, IProjectId, IOwnerId
{
    /// <summary>
    /// Primary key without an identity setting, so the database does not generate it and the value
    /// must be set on the entity before the row is inserted.
    /// </summary>
    [Required]
    [Key]
    [Display(Name = "")]
    [DisplayName("")]
    [SugarColumn(ColumnDescription = "", IsPrimaryKey = true)]
    public virtual long Id { get; set; }

    /// <summary>
    /// 企业ID 
    /// </summary>    
    [Display(Name = "企业ID")]
    [DisplayName("企业ID")]
    [SugarColumn(ColumnDescription = "企业ID", DefaultValue = "0")]
    public virtual long OwnerId { get; set; }

    /// <summary>
    /// 项目ID 
    /// </summary>    
    [Display(Name = "项目ID")]
    [DisplayName("项目ID")]
    [SugarColumn(ColumnDescription = "项目ID", DefaultValue = "0")]
    public virtual long ProjectId { get; set; }

    /// <summary>
    /// 版本来源 
    /// </summary>    
    [Display(Name = "版本来源")]
    [DisplayName("版本来源")]
    [SugarColumn(ColumnDescription = "版本来源", DefaultValue = "0")]
    public virtual long SVId { get; set; }

    /// <summary>
    /// 主题 
    /// </summary>    
    [Display(Name = "主题")]
    [DisplayName("主题")]
    [MaxLength(128)]
    [SugarColumn(ColumnDescription = "主题", DefaultValue = "", Length = 128)]
    public virtual string Theme { get; set; }

    /// <summary>
    /// 版本号 
    /// </summary>    
    [Display(Name = "版本号")]
    [DisplayName("版本号")]
    [MaxLength(64)]
    [SugarColumn(ColumnDescription = "版本号", DefaultValue = "", Length = 64)]
    public virtual string Version { get; set; }

    /// <summary>
    /// 是否暂存 
    /// </summary>    
    [Display(Name = "是否暂存")]
    [DisplayName("是否暂存")]
    [SugarColumn(ColumnDescription = "是否暂存", DefaultValue = "0")]
    public virtual bool IsTemp { get; set; }

    /// <summary>
    /// 创建人 
    /// </summary>    
    [Display(Name = "创建人")]
    [DisplayName("创建人")]
    [SugarColumn(ColumnDescription = "创建人", DefaultValue = "0", IsOnlyIgnoreUpdate = true)]
    public virtual long CreateBy { get; set; }

    /// <summary>
    /// 创建时间 
    /// </summary>    
    [Display(Name = "创建时间")]
    [DisplayName("创建时间")]
    [SugarColumn(ColumnDescription = "创建时间", DefaultValue = "1753-01-01 00:00:00", IsOnlyIgnoreUpdate = true)]
    public virtual DateTime CreateTime { get; set; }

    /// <summary>
    /// 修改人 
    /// </summary>    
    [Display(Name = "修改人")]
    [DisplayName("修改人")]
    [SugarColumn(ColumnDescription = "修改人", DefaultValue = "0")]
    public virtual long ModifyBy { get; set; }

    /// <summary>
    /// 修改时间 
    /// </summary>    
    [Display(Name = "修改时间")]
    [DisplayName("修改时间")]
    [SugarColumn(ColumnDescription = "修改时间", DefaultValue = "1753-01-01 00:00:00")]
    public virtual DateTime ModifyTime { get; set; }
}
