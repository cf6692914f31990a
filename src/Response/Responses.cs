/*
 * Response shapes for budget versions, main mappings, custom manifests, monthly material stats and
 * rebar lofting records, with no logic. Each Item type has a Response subclass that adds nothing
 * and so serializes the same. Lofting records build up in steps: the base record, which the budget
 * tree material items nest, then an item adding ProjectId and times, then the response. The export
 * row is a separate flat shape.
 */
namespace RenneVik.HardCost.Response;

public class BudgetVersionItemResponse
{
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public long ProjectId { get; set; }
    public long SVId { get; set; }
    public string? Theme { get; set; }
    public string? Version { get; set; }
    public bool IsTemp { get; set; }
    public long CreateBy { get; set; }
    public DateTime CreateTime { get; set; }
    public long ModifyBy { get; set; }
    public DateTime ModifyTime { get; set; }
}

public class BudgetVersionResponse : BudgetVersionItemResponse { }

public class BudgetMainMappingItemResponse
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public long DepartmentId { get; set; }
    /// <summary>
    /// Parent link by id only; there is no Children list.
    /// </summary>
    public long ParentId { get; set; }
    public long CMId { get; set; }
}

public class BudgetMainMappingResponse : BudgetMainMappingItemResponse { }

public class CustomManifestItemResponse
{
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public long ProjectId { get; set; }
    public string? Name { get; set; }
    public DateTime CreateTime { get; set; }
    public DateTime ModifyTime { get; set; }
}

public class CustomManifestResponse : CustomManifestItemResponse { }

public class MonthStatOfMaterialsItemResponse
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public long BMMId { get; set; }
    public long MaterialId { get; set; }
    public string? MaterialCode { get; set; }
    public string? MaterialName { get; set; }
    public string? Unit { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// StatDate and Year are both stored, and nothing here keeps Year equal to StatDate.Year.
    /// </summary>
    public DateTime StatDate { get; set; }
    public int Year { get; set; }
}

public class MonthStatOfMaterialsResponse : MonthStatOfMaterialsItemResponse { }

/// <summary>A rebar lofting record; the warehouse spec fills SingleLength and RiceWeight.</summary>
public class BaseRebarLaroutRecordItemResponse
{
    public long Id { get; set; }
    public long BMMId { get; set; }
    public long MaterialId { get; set; }
    public string? Specifications { get; set; }
    public decimal SingleLength { get; set; }
    public decimal RiceWeight { get; set; }
    public string? Picture { get; set; }
    public decimal Size { get; set; }
    /// <summary>
    /// DesignQuantity, TheoreticaRoots, RootNumber and ApplyQuantity are whole numbers (int), while
    /// Size, TotalSize and Tonnage are decimal.
    /// </summary>
    public int DesignQuantity { get; set; }
    public decimal TotalSize { get; set; }
    public int TheoreticaRoots { get; set; }
    public int RootNumber { get; set; }
    public decimal Tonnage { get; set; }
    public int ApplyQuantity { get; set; }
}

public class RebarLaroutRecordItemResponse : BaseRebarLaroutRecordItemResponse
{
    public long ProjectId { get; set; }
    public DateTime CreateTime { get; set; }
    public DateTime ModifyTime { get; set; }
}

public class RebarLaroutRecordResponse : RebarLaroutRecordItemResponse { }

/// <summary>
/// Numbered by RowNumber instead of ids, and it drops BMMId, MaterialId, SingleLength, RiceWeight
/// and ApplyQuantity from the lofting record.
/// </summary>
public class RebarLaroutRecordExportResponse
{
    public int RowNumber { get; set; }
    public string? Specifications { get; set; }
    public string? Picture { get; set; }
    public decimal Size { get; set; }
    public int DesignQuantity { get; set; }
    public decimal Tonnage { get; set; }
    public decimal TotalSize { get; set; }
    public int TheoreticaRoots { get; set; }
    public int RootNumber { get; set; }
}
