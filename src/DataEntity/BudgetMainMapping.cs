/*
 * Database row that records one combination of project, department and custom ID found in a budget
 * tree. A unique index over ProjectId, DepartmentId and CMId, in that order, lets each triple be
 * stored only once. BudgetMainMappingProcessor builds these rows, and TreeAnalysisHelper drops
 * repeated triples before returning them, which keeps inserts within that index.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;

namespace RenneVik.HardCost.DataEntity;

/// <summary>
/// BudgetMainMapping数据模型实体类
/// </summary>
[Table("BudgetMainMapping")]
[SysTable]
[SugarTable("BudgetMainMapping", "BudgetMainMapping表")]
[SugarIndex("UNIQUE_KEY", nameof(ProjectId), OrderByType.Asc, nameof(DepartmentId), OrderByType.Asc, nameof(CMId), OrderByType.Asc, true)]
[Description("BudgetMainMapping数据模型实体类")]
[DisplayName("BudgetMainMapping数据模型实体类")]
[Serializable]
public class BudgetMainMapping : IDataEntity, IBaseId, IEntity, Furion.DatabaseAccessor.IEntity,
    Furion.DatabaseAccessor.IEntity<Furion.DatabaseAccessor.MasterDbContextLocator>, Furion.DatabaseAccessor.IPrivateEntity, IProjectId
{
    /// <summary>
    /// Primary key with no identity setting, so the value is supplied before insert.
    /// BudgetMainMappingProcessor fills it from YitIdHelper.NextId() for each row it creates.
    /// </summary>
    [Required]
    [Key]
    [Display(Name = "")]
    [DisplayName("")]
    [SugarColumn(ColumnDescription = "", IsPrimaryKey = true)]
    public virtual long Id { get; set; }

    /// <summary>
    /// 项目ID 
    /// </summary>    
    [Display(Name = "项目ID")]
    [DisplayName("项目ID")]
    [SugarColumn(ColumnDescription = "项目ID", DefaultValue = "0")]
    public virtual long ProjectId { get; set; }

    /// <summary>
    /// 分部分项ID 
    /// </summary>    
    [Display(Name = "分部分项ID")]
    [DisplayName("分部分项ID")]
    [SugarColumn(ColumnDescription = "分部分项ID", DefaultValue = "0")]
    public virtual long DepartmentId { get; set; }

    /// <summary>
    /// 父级ID 
    /// </summary>    
    [Display(Name = "父级ID")]
    [DisplayName("父级ID")]
    [SugarColumn(ColumnDescription = "父级ID", DefaultValue = "0")]
    public virtual long ParentId { get; set; }

    /// <summary>
    /// 自定义ID 
    /// </summary>    
    [Display(Name = "自定义ID")]
    [DisplayName("自定义ID")]
    [SugarColumn(ColumnDescription = "自定义ID", DefaultValue = "0")]
    public virtual long CMId { get; set; }
}
