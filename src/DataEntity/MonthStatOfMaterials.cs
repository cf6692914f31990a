using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SqlSugar;
using RenneVik.Attributes;

namespace RenneVik.HardCost.DataEntity;

/// <summary>
/// 物资出库月度明细数据模型实体类
/// </summary>
[Description("物资出库月度明细数据模型实体类")]
[DisplayName("物资出库月度明细数据模型实体类")]
[Serializable]
[SqlSugar.SugarTable("MonthStatOfMaterials", "物资出库月度明细（每天物资统计一次并写入）表")]
[System.ComponentModel.DataAnnotations.Schema.Table("MonthStatOfMaterials")]
[SysTable]
public class MonthStatOfMaterials : IDataEntity, IProjectId
{
    /// <summary>
    /// 主键，
    /// </summary>
    [Key,Required][Display(Name=""),DisplayName("")][SugarColumn(ColumnDescription = "", IsPrimaryKey = true)] public virtual long Id { get; set; }

    /// <summary>
    /// 项目ID，
    /// </summary>
    [Display(Name = "项目ID")][DisplayName("项目ID")][SugarColumn(ColumnDescription = "项目ID",DefaultValue="0")] public virtual long ProjectId { get; set; }

    /// <summary>
    /// BudgetMainMapping表ID，
    /// </summary>
    [Display(Name = "BudgetMainMapping表ID")][DisplayName("BudgetMainMapping表ID")][SugarColumn(ColumnDescription = "BudgetMainMapping表ID",DefaultValue="0")] public virtual long BMMId { get; set; }

    /// <summary>
    /// 物资ID，
    /// </summary>
    [Display(Name = "物资ID")][DisplayName("物资ID")][SugarColumn(ColumnDescription = "物资ID",DefaultValue="0")] public virtual long MaterialId { get; set; }

    /// <summary>
    /// 物资编码，
    /// </summary>
    [MaxLength(256)][Display(Name = "物资编码")][DisplayName("物资编码")][SugarColumn(ColumnDescription = "物资编码", Length = 256,DefaultValue="")] public virtual string MaterialCode { get; set; }

    /// <summary>
    /// 物资名称，
    /// </summary>
    [MaxLength(512)][Display(Name = "物资名称")][DisplayName("物资名称")][SugarColumn(ColumnDescription = "物资名称", Length = 512,DefaultValue="")] public virtual string MaterialName { get; set; }

    /// <summary>
    /// 单位，
    /// </summary>
    [MaxLength(64)][Display(Name = "单位")][DisplayName("单位")][SugarColumn(ColumnDescription = "单位", Length = 64,DefaultValue="")] public virtual string Unit { get; set; }

    /// <summary>
    /// 出库量，
    /// </summary>
    [Display(Name = "出库量")][DisplayName("出库量")][SugarColumn(ColumnDescription = "出库量", DecimalDigits = 2,DefaultValue="0.00")] public virtual decimal Quantity { get; set; }

    /// <summary>
    /// 统计年月，
    /// </summary>
    [Display(Name = "统计年月")][DisplayName("统计年月")][SugarColumn(ColumnDescription = "统计年月",DefaultValue="1753-01-01")] public virtual DateTime StatDate { get; set; }

    /// <summary>
    /// 年份，
    /// </summary>
    [Display(Name = "年份")][DisplayName("年份")][SugarColumn(ColumnDescription = "年份",DefaultValue="0")] public virtual int Year { get; set; }

    /// <summary>
    /// 客户端IP，
    /// </summary>
    [MaxLength(64)][Display(Name = "客户端IP")][DisplayName("客户端IP")][SugarColumn(ColumnDescription = "客户端IP", Length = 64,DefaultValue="")] public virtual string Ip { get; set; }

    /// <summary>
    /// 客户端，
    /// </summary>
    [MaxLength(256)][Display(Name = "客户端")][DisplayName("客户端")][SugarColumn(ColumnDescription = "客户端", Length = 256,DefaultValue="")] public virtual string Client { get; set; }

    /// <summary>
    /// MAC地址，
    /// </summary>
    [MaxLength(64)][Display(Name = "MAC地址")][DisplayName("MAC地址")][SugarColumn(ColumnDescription = "MAC地址", Length = 64,DefaultValue="")] public virtual string MacAddress { get; set; }

    /// <summary>
    /// 操作人，
    /// </summary>
    [MaxLength(64)][Display(Name = "操作人")][DisplayName("操作人")][SugarColumn(ColumnDescription = "操作人", Length = 64,DefaultValue="")] public virtual string Operator { get; set; }

    /// <summary>
    /// 操作人ID，
    /// </summary>
    [Display(Name = "操作人ID")][DisplayName("操作人ID")][SugarColumn(ColumnDescription = "操作人ID",DefaultValue="0")] public virtual long OperatorId { get; set; }

    /// <summary>
    /// 创建时间，
    /// </summary>
    [Display(Name = "创建时间")][DisplayName("创建时间")][SugarColumn(ColumnDescription = "创建时间",DefaultValue="1753-01-01 00:00:00",IsOnlyIgnoreUpdate = true)] public virtual DateTime CreatedTime { get; set; }

    /// <summary>
    /// 修改时间，
    /// </summary>
    [Display(Name = "修改时间")][DisplayName("修改时间")][SugarColumn(ColumnDescription = "修改时间",DefaultValue="1753-01-01 00:00:00")] public virtual DateTime ModifiedTime { get; set; }
}
