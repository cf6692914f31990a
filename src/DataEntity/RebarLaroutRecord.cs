using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.Enums;

namespace RenneVik.HardCost.DataEntity;

/// <summary>
/// 钢筋放样图记录数据模型实体类
/// </summary>
[Description("钢筋放样图记录数据模型实体类")]
[DisplayName("钢筋放样图记录数据模型实体类")]
[Serializable]
[SqlSugar.SugarTable("RebarLaroutRecord", "钢筋放样图记录表")]
[System.ComponentModel.DataAnnotations.Schema.Table("RebarLaroutRecord")]
[SysTable]
public class RebarLaroutRecord : EntityBaseDeleted, IProjectId, IOwnerId
{
    /// <summary>
    /// 主键，
    /// </summary>
    [Key,Required][Display(Name=""),DisplayName("")][SugarColumn(ColumnDescription = "", IsPrimaryKey = true)] public override long Id { get; set; }

    /// <summary>
    /// 企业ID，
    /// </summary>
    [Display(Name = "企业ID")][DisplayName("企业ID")][SugarColumn(ColumnDescription = "企业ID",DefaultValue="0")] public virtual long OwnerId { get; set; }

    /// <summary>
    /// 项目ID，
    /// </summary>
    [Display(Name = "项目ID")][DisplayName("项目ID")][SugarColumn(ColumnDescription = "项目ID",DefaultValue="0")] public virtual long ProjectId { get; set; }

    /// <summary>
    /// 映射表ID，
    /// </summary>
    [Display(Name = "映射表ID")][DisplayName("映射表ID")][SugarColumn(ColumnDescription = "映射表ID",DefaultValue="0")] public virtual long BMMId { get; set; }

    /// <summary>
    /// 物资ID（type类型为2，3时，该值有效），
    /// </summary>
    [Display(Name = "物资ID")][DisplayName("物资ID")][SugarColumn(ColumnDescription = "物资ID（type类型为2，3时，该值有效）",DefaultValue="0")] public virtual long MaterialId { get; set; }

    /// <summary>
    /// 钢筋规格，
    /// </summary>
    [MaxLength(64)][Display(Name = "钢筋规格")][DisplayName("钢筋规格")][SugarColumn(ColumnDescription = "钢筋规格", Length = 64,DefaultValue="")] public virtual string Specifications { get; set; }

    /// <summary>
    /// 放样图，
    /// </summary>
    [MaxLength(512)][Display(Name = "放样图")][DisplayName("放样图")][SugarColumn(ColumnDescription = "放样图", Length = 512,DefaultValue="")] public virtual string Picture { get; set; }

    /// <summary>
    /// 放样长度，
    /// </summary>
    [Display(Name = "放样长度")][DisplayName("放样长度")][SugarColumn(ColumnDescription = "放样长度", DecimalDigits = 2,DefaultValue="0.00")] public virtual decimal Size { get; set; }

    /// <summary>
    /// 设计数量，
    /// </summary>
    [Display(Name = "设计数量")][DisplayName("设计数量")][SugarColumn(ColumnDescription = "设计数量",DefaultValue="0")] public virtual int DesignQuantity { get; set; }

    /// <summary>
    /// 设计总长，
    /// </summary>
    [Display(Name = "设计总长")][DisplayName("设计总长")][SugarColumn(ColumnDescription = "设计总长", DecimalDigits = 2,DefaultValue="0.00")] public virtual decimal TotalSize { get; set; }

    /// <summary>
    /// 理论根数，
    /// </summary>
    [Display(Name = "理论根数")][DisplayName("理论根数")][SugarColumn(ColumnDescription = "理论根数",DefaultValue="0")] public virtual int TheoreticaRoots { get; set; }

    /// <summary>
    /// 放样根数，
    /// </summary>
    [Display(Name = "放样根数")][DisplayName("放样根数")][SugarColumn(ColumnDescription = "放样根数",DefaultValue="0")] public virtual int RootNumber { get; set; }

    /// <summary>
    /// 放样吨数，
    /// </summary>
    [Display(Name = "放样吨数")][DisplayName("放样吨数")][SugarColumn(ColumnDescription = "放样吨数", DecimalDigits = 2,DefaultValue="0.00")] public virtual decimal Tonnage { get; set; }

    /// <summary>
    /// 申请数量，
    /// </summary>
    [Display(Name = "申请数量")][DisplayName("申请数量")][SugarColumn(ColumnDescription = "申请数量",DefaultValue="0")] public virtual int ApplyQuantity { get; set; }

    /// <summary>
    /// 创建人，
    /// </summary>
    [Display(Name = "创建人")][DisplayName("创建人")][SugarColumn(ColumnDescription = "创建人",DefaultValue="0",IsOnlyIgnoreUpdate = true)] public override long CreateBy { get; set; }

    /// <summary>
    /// 创建时间，
    /// </summary>
    [Display(Name = "创建时间")][DisplayName("创建时间")][SugarColumn(ColumnDescription = "创建时间",DefaultValue="1753-01-01 00:00:00",IsOnlyIgnoreUpdate = true)] public override DateTime CreateTime { get; set; }

    /// <summary>
    /// 是否删除，
    /// </summary>
    [Display(Name = "是否删除")][DisplayName("是否删除")][SugarColumn(ColumnDescription = "是否删除",DefaultValue="0")] public override bool IsDeleted { get; set; }

    /// <summary>
    /// 修改人，
    /// </summary>
    [Display(Name = "修改人")][DisplayName("修改人")][SugarColumn(ColumnDescription = "修改人",DefaultValue="0")] public override long ModifyBy { get; set; }

    /// <summary>
    /// 修改时间，
    /// </summary>
    [Display(Name = "修改时间")][DisplayName("修改时间")][SugarColumn(ColumnDescription = "修改时间",DefaultValue="1753-01-01 00:00:00")] public override DateTime ModifyTime { get; set; }
}
