/*
 * Response shapes for budget trees and their reports, with no logic of their own.
 * BaseBudgetNodeTreeResponse<T> accepts only its own subclasses as T. As a result,
 * BudgetNodeTreeResponse and AppBudgetNodeTreeResponse each hold children of their own type,
 * nested to any depth with all their fields. SerialNumberNodeResponse is the base of the flat
 * report rows, which keep the tree only through ParentId and a serial number string.
 * MaterialItemResponse nests lofting records of BaseRebarLaroutRecordItemResponse.
 */
namespace RenneVik.HardCost.Response;

/// <summary>A node of a tree with its children.</summary>
public class BaseBudgetNodeTreeResponse<T> where T : BaseBudgetNodeTreeResponse<T>
{
    /// <summary>
    /// Id and ParentId are plain values, and nothing here checks that Id is unique or that the
    /// parent's Children holds this node.
    /// </summary>
    public long Id { get; set; }
    public long ParentId { get; set; }
    /// <summary>
    /// Starts as an empty list, so a leaf serializes as [] rather than null and children can be
    /// added without a null check.
    /// </summary>
    public List<T> Children { get; set; } = [];
}

public class BudgetNodeTreeResponse : BaseBudgetNodeTreeResponse<BudgetNodeTreeResponse>
{
    public long BVId { get; set; }
    public long BMMId { get; set; }
    public string? Name { get; set; }
    public BudgetTreeType Type { get; set; }
    public string? Category { get; set; }
    public string? Major { get; set; }
    /// <summary>
    /// Quantity, CompleteQuantity and IsComplete are set independently, and this type does not
    /// derive IsComplete from the quantities; they agree only if whoever fills them makes them
    /// agree.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal CompleteQuantity { get; set; }
    public bool IsComplete { get; set; }
    public string? Unit { get; set; }
    public int Level { get; set; }
    public long ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public MaterialBigType MaterialBigType { get; set; }
    public bool IsCanDeleted { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Same tree shape with fewer fields. It has no BVId, Category, Major, ObjectCode, MaterialBigType,
/// IsCanDeleted or Remark, but adds a Temp pair beside CompleteQuantity and IsComplete.
/// </summary>
public class AppBudgetNodeTreeResponse : BaseBudgetNodeTreeResponse<AppBudgetNodeTreeResponse>
{
    public long BMMId { get; set; }
    public string? Name { get; set; }
    public BudgetTreeType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal TempCompleteQuantity { get; set; }
    public bool IsTempComplete { get; set; }
    public decimal CompleteQuantity { get; set; }
    public bool IsComplete { get; set; }
    public string? Unit { get; set; }
    public int Level { get; set; }
    public long ObjectId { get; set; }
    public int Sort { get; set; }
}

/// <summary>A row numbered by its place in the tree: "1", "1-2", "1-2-3".</summary>
public class SerialNumberNodeResponse
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public int Sort { get; set; }
    /// <summary>
    /// Starts as an empty string, so an unnumbered row serializes as "" rather than null; this type
    /// only holds the number and does not build it from ParentId or Sort.
    /// </summary>
    public string SerialNumber { get; set; } = string.Empty;
}

/// <summary>
/// Inherits Id, ParentId, Sort and SerialNumber, so these rows come as a flat list with no
/// Children, and the tree shows only through ParentId and the serial number.
/// </summary>
public class BudgetQuantityStatTreeResponse : SerialNumberNodeResponse
{
    public long BVId { get; set; }
    public long BMMId { get; set; }
    public string? Name { get; set; }
    public string? Category { get; set; }
    public BudgetTreeType Type { get; set; }
    public int Level { get; set; }
    public long ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public string? Remark { get; set; }
}

/// <summary>
/// Another flat numbered row. TotalConsumeQuantity is its only nullable quantity, so it can be
/// null, which callers and JSON see as distinct from 0.
/// </summary>
public class BudgetNodeExcelResponse : SerialNumberNodeResponse
{
    public string? Name { get; set; }
    public BudgetTreeType Type { get; set; }
    public string? Category { get; set; }
    public decimal Quantity { get; set; }
    public string? Unit { get; set; }
    public decimal CompleteQuantity { get; set; }
    public bool IsComplete { get; set; }
    public string? Remark { get; set; }
    /// <summary>累计消耗量</summary>
    public decimal? TotalConsumeQuantity { get; set; }
}

public class MaterialStatReportResponse
{
    /// <summary>The material id.</summary>
    public long Id { get; set; }
    public string? MaterialCode { get; set; }
    public string? MaterialName { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// The three quantities are independent values, and nothing here ties them to each other or to
    /// the month entries. MonthQuantity starts as an empty sequence, not null.
    /// </summary>
    public decimal BudgetQuantity { get; set; }
    public decimal TotalQuantity { get; set; }
    public decimal ThisYearQuantity { get; set; }
    /// <summary>Each month from the start date with its quantity.</summary>
    public IEnumerable<ValueText<DateTime, decimal>> MonthQuantity { get; set; } = [];
}

public class BaseBudgetTreesItemResponse
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public long ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public string? Unit { get; set; }
    public decimal Quantity { get; set; }
}

/// <summary>A rebar material of a section, from v_budgettrees_rebars, with its warehouse spec.</summary>
public class RebarsResponse
{
    public long ParentId { get; set; }
    public long BVId { get; set; }
    public long MaterialId { get; set; }
    public string? Code { get; set; }
    public string? Specifications { get; set; }
    /// <summary>
    /// SingleLength and RiceWeight share their names with RebarPartDetailResponse, whose comments
    /// give metres and kilograms per metre.
    /// </summary>
    public decimal SingleLength { get; set; }
    public decimal RiceWeight { get; set; }
    public decimal OperatorCoe { get; set; }
    public decimal PlanUsedCoe { get; set; }
    public decimal StockoutCoe { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Completed and remaining amounts each come as count, length and weight; none of the six is
    /// computed here.
    /// </summary>
    public decimal CompleteNum { get; set; }
    public decimal CompleteLength { get; set; }
    public decimal CompleteWeight { get; set; }
    public decimal RemainingNum { get; set; }
    public decimal RemainingLength { get; set; }
    public decimal RemainingWeight { get; set; }
}

public class ConcretesItemClientResponse
{
    public long MaterialId { get; set; }
    public string? MaterialCode { get; set; }
    public string? MaterialName { get; set; }
    public string? Unit { get; set; }
    public decimal Quantity { get; set; }
    public decimal UseQuantity { get; set; }
}

/// <summary>A material of the warehouse with its lofting records in a section.</summary>
public class MaterialItemResponse
{
    public long Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Starts empty. As an IEnumerable it may hold a lazy query, which would run again on each
    /// enumeration, such as each serialization.
    /// </summary>
    public IEnumerable<BaseRebarLaroutRecordItemResponse> RebarLoftingItems { get; set; } = [];
}

public class CostMaterialItemResponse : MaterialItemResponse
{
    public decimal Quantity { get; set; }
    public decimal UseQuantity { get; set; }
}

public class RebarLaroutRecordStatResponse
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public long BMMId { get; set; }
    public string? Name { get; set; }
    public long ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public string? Unit { get; set; }
    public decimal Quantity { get; set; }
    public decimal OverQuantity { get; set; }
}

/// <summary>
/// A flat row with every field of BudgetNodeTreeResponse and AppBudgetNodeTreeResponse except
/// Children, plus CategoryId, a string, and the create and modify times.
/// </summary>
public class BudgetTreesItemResponse
{
    public long Id { get; set; }
    public long BVId { get; set; }
    public long BMMId { get; set; }
    public long ParentId { get; set; }
    public string? Name { get; set; }
    public BudgetTreeType Type { get; set; }
    public string? CategoryId { get; set; }
    public string? Category { get; set; }
    public string? Major { get; set; }
    public decimal Quantity { get; set; }
    public decimal CompleteQuantity { get; set; }
    public bool IsComplete { get; set; }
    public decimal TempCompleteQuantity { get; set; }
    public bool IsTempComplete { get; set; }
    public string? Unit { get; set; }
    public int Level { get; set; }
    public long ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public MaterialBigType MaterialBigType { get; set; }
    public bool IsCanDeleted { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
    public DateTime CreateTime { get; set; }
    public DateTime ModifyTime { get; set; }
}

/// <summary>
/// Adds no members, so it serializes exactly like BudgetTreesItemResponse.
/// </summary>
public class BudgetTreesResponse : BudgetTreesItemResponse { }
