/*
 * Database row for a named custom list that belongs to one enterprise and one project through
 * OwnerId and ProjectId, with the name capped at 256 characters. CreateBy and CreateTime are
 * marked IsOnlyIgnoreUpdate, so SqlSugar writes them when the row is inserted and leaves them out
 * of every later update. ModifyBy and ModifyTime are written on both inserts and updates.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;

namespace RenneVik.HardCost.DataEntity;

/// <summary>
/// 自定义清单数据模型实体类
/// </summary>
[Table("CustomManifest")]
[SysTable]
[SugarTable("CustomManifest", "自定义清单表")]
[Description("自定义清单数据模型实体类")]
[DisplayName("自定义清单数据模型实体类")]
[Serializable]
public class CustomManifest : IDataEntity, IBaseId, IEntity, Furion.DatabaseAccessor.IEntity,
    Furion.DatabaseAccessor.IEntity<Furion.DatabaseAccessor.MasterDbContextLocator>, Furion.DatabaseAccessor.IPrivateEntity,
    IName, ICreateBy, ICreateTime, IModifyBy, IModifyTime, IProjectId, IOwnerId
{
    /// <summary>
    /// Primary key with no identity setting; the value must be assigned on the entity before
    /// insert.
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
    /// 名称 
    /// </summary>    
    [Display(Name = "名称")]
    [DisplayName("名称")]
    [MaxLength(256)]
    [SugarColumn(ColumnDescription = "名称", DefaultValue = "", Length = 256)]
    public virtual string Name { get; set; }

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
