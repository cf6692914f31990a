/*
 * Database row for one node of a budget list tree. ParentId links a node to its parent, and
 * BudgetMainMappingProcessor treats a ParentId of 0 as a root. BVId ties the node to a budget
 * version and BMMId ties it to a mapping row. Type marks the node kind listed in its own comment,
 * and MaterialBigType and CategoryId hold material classifications. Completed quantity and the
 * completion flag each exist twice, as a kept value and a temporary one, with quantities stored to
 * four decimal digits. CreateTime is skipped on updates, so it keeps its insert value while
 * ModifyBy and ModifyTime change.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;
using RenneVik.Enums;

namespace RenneVik.HardCost.DataEntity;

/// <summary>
/// 预算清单数据模型实体类
/// </summary>
[Table("BudgetTrees")]
[SysTable]
[SugarTable("BudgetTrees", "预算清单表")]
[Description("预算清单数据模型实体类")]
[DisplayName("预算清单数据模型实体类")]
[Serializable]
public class BudgetTrees : IDataEntity, IBaseId, IEntity, Furion.DatabaseAccessor.IEntity,
    Furion.DatabaseAccessor.IEntity<Furion.DatabaseAccessor.MasterDbContextLocator>, Furion.DatabaseAccessor.IPrivateEntity,
    IName, IHierarchy, ICreateTime, IModifyBy, IModifyTime
{
    /// <summary>
    /// Primary key with no identity setting, so the caller supplies it. The request nodes handled
    /// by TreeAnalysisHelper carry the same Id, ParentId, BMMId, ObjectId and Type fields. Each
    /// node gets a fresh Id from YitIdHelper.NextId() before its children are visited, because the
    /// children copy that Id into ParentId. BMMId is set in the same pass: a top-level node takes
    /// its own ObjectId, a Material child takes its parent's BMMId, and any other child takes its
    /// own ObjectId. For example, a top-level ObjectId 10, a custom child with ObjectId 5 and that
    /// child's material child get BMMId 10, 5 and 5.
    /// </summary>
    [Required]
    [Key]
    [Display(Name = "")]
    [DisplayName("")]
    [SugarColumn(ColumnDescription = "", IsPrimaryKey = true)]
    public virtual long Id { get; set; }

    /// <summary>
    /// 所属版本ID 
    /// </summary>    
    [Display(Name = "所属版本ID")]
    [DisplayName("所属版本ID")]
    [SugarColumn(ColumnDescription = "所属版本ID", DefaultValue = "0")]
    public virtual long BVId { get; set; }

    /// <summary>
    /// BudgetMainMapping表ID 
    /// </summary>    
    [Display(Name = "BudgetMainMapping表ID")]
    [DisplayName("BudgetMainMapping表ID")]
    [SugarColumn(ColumnDescription = "BudgetMainMapping表ID", DefaultValue = "0")]
    public virtual long BMMId { get; set; }

    /// <summary>
    /// 父级ID 
    /// </summary>    
    [Display(Name = "父级ID")]
    [DisplayName("父级ID")]
    [SugarColumn(ColumnDescription = "父级ID", DefaultValue = "0")]
    public virtual long ParentId { get; set; }

    /// <summary>
    /// 名称 
    /// </summary>    
    [Display(Name = "名称")]
    [DisplayName("名称")]
    [MaxLength(2048)]
    [SugarColumn(ColumnDescription = "名称", DefaultValue = "", Length = 2048)]
    public virtual string Name { get; set; }

    /// <summary>
    /// 类型（0：项目；1：作业大区；2：分部分项；3：楼栋；4：楼层；5：自定义分类；6：物资类）
    /// </summary> 
    /// <example>0</example>   
    [Display(Name = "类型")]
    [DisplayName("类型")]
    [SugarColumn(ColumnDescription = "类型（0：项目；1：作业大区；2：分部分项；3：楼栋；4：楼层；5：自定义类；6：物资类）", DefaultValue = "0")]
    public virtual BudgetTreeType Type { get; set; }

    /// <summary>
    /// 物料三级分类id 
    /// </summary>    
    [Display(Name = "物料三级分类id")]
    [DisplayName("物料三级分类id")]
    [SugarColumn(ColumnDescription = "物料三级分类id", DefaultValue = "")]
    public virtual string CategoryId { get; set; }

    /// <summary>
    /// 类别 
    /// </summary>    
    [Display(Name = "类别")]
    [DisplayName("类别")]
    [MaxLength(512)]
    [SugarColumn(ColumnDescription = "类别", DefaultValue = "", Length = 512)]
    public virtual string Category { get; set; }

    /// <summary>
    /// 专业 
    /// </summary>    
    [Display(Name = "专业")]
    [DisplayName("专业")]
    [MaxLength(256)]
    [SugarColumn(ColumnDescription = "专业", DefaultValue = "", Length = 256)]
    public virtual string Major { get; set; }

    /// <summary>
    /// 工程量 
    /// </summary>    
    [Display(Name = "工程量")]
    [DisplayName("工程量")]
    [SugarColumn(ColumnDescription = "工程量", DefaultValue = "0.0000", DecimalDigits = 4)]
    public virtual decimal Quantity { get; set; }

    /// <summary>
    /// 完成工程量 
    /// </summary>    
    [Display(Name = "完成工程量")]
    [DisplayName("完成工程量")]
    [SugarColumn(ColumnDescription = "完成工程量（仅分部分项）", DefaultValue = "0.0000", DecimalDigits = 4)]
    public virtual decimal CompleteQuantity { get; set; }

    /// <summary>
    /// 是否完成 
    /// </summary>    
    [Display(Name = "是否完成")]
    [DisplayName("是否完成")]
    [SugarColumn(ColumnDescription = "是否完成", DefaultValue = "0")]
    public virtual bool IsComplete { get; set; }

    /// <summary>
    /// 完成工程量 
    /// </summary>    
    [Display(Name = "完成工程量")]
    [DisplayName("完成工程量")]
    [SugarColumn(ColumnDescription = "完成工程量（仅分部分项 临时）", DefaultValue = "0.0000", DecimalDigits = 4)]
    public virtual decimal TempCompleteQuantity { get; set; }

    /// <summary>
    /// 是否完成 
    /// </summary>    
    [Display(Name = "是否完成")]
    [DisplayName("是否完成")]
    [SugarColumn(ColumnDescription = "是否完成(临时)", DefaultValue = "0")]
    public virtual bool IsTempComplete { get; set; }

    /// <summary>
    /// 单位 
    /// </summary>    
    [Display(Name = "单位")]
    [DisplayName("单位")]
    [MaxLength(64)]
    [SugarColumn(ColumnDescription = "单位", DefaultValue = "", Length = 64)]
    public virtual string Unit { get; set; }

    /// <summary>
    /// 层级 
    /// </summary>    
    [Display(Name = "层级")]
    [DisplayName("层级")]
    [SugarColumn(ColumnDescription = "层级", DefaultValue = "0")]
    public virtual int Level { get; set; }

    /// <summary>
    /// 对象ID 
    /// </summary>    
    [Display(Name = "对象ID")]
    [DisplayName("对象ID")]
    [SugarColumn(ColumnDescription = "对象ID", DefaultValue = "0")]
    public virtual long ObjectId { get; set; }

    /// <summary>
    /// 对象编码 
    /// </summary>    
    [Display(Name = "对象编码")]
    [DisplayName("对象编码")]
    [MaxLength(256)]
    [SugarColumn(ColumnDescription = "对象编码", DefaultValue = "", Length = 256)]
    public virtual string ObjectCode { get; set; }

    /// <summary>
    /// 物料大分类（1：混泥土；2：钢筋；3：工具器）
    /// </summary> 
    /// <example>0</example>   
    [Display(Name = "物料大分类")]
    [DisplayName("物料大分类")]
    [SugarColumn(ColumnDescription = "物料大分类（1：混泥土；2：钢筋；3：工具器）", DefaultValue = "0")]
    public virtual MaterialBigType MaterialBigType { get; set; }

    /// <summary>
    /// 是否能删除 
    /// </summary>    
    [Display(Name = "是否能删除")]
    [DisplayName("是否能删除")]
    [SugarColumn(ColumnDescription = "是否能删除", DefaultValue = "0")]
    public virtual bool IsCanDeleted { get; set; }

    /// <summary>
    /// 排序 
    /// </summary>    
    [Display(Name = "排序")]
    [DisplayName("排序")]
    [SugarColumn(ColumnDescription = "排序", DefaultValue = "0")]
    public virtual int Sort { get; set; }

    /// <summary>
    /// 备注 
    /// </summary>    
    [Display(Name = "备注")]
    [DisplayName("备注")]
    [MaxLength(4096)]
    [SugarColumn(ColumnDescription = "备注", DefaultValue = "", Length = 4096)]
    public virtual string Remark { get; set; }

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
