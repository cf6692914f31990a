namespace RenneVik.HardCost.Request;

/// <summary>A node of the budget structure tree.</summary>
public class BaseBudgetTreesRequest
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
    public string? Unit { get; set; }
    public int Level { get; set; }
    public long ObjectId { get; set; }
    public string? ObjectCode { get; set; }
    public MaterialBigType MaterialBigType { get; set; }
    public int Sort { get; set; }
    public string? Remark { get; set; }
    /// <summary>A new node can be deleted until its version is released.</summary>
    public bool IsCanDeleted { get; set; } = true;
}

/// <summary>A node with its children.</summary>
public class AppendBudgetTreesRequest : BaseBudgetTreesRequest
{
    public List<AppendBudgetTreesRequest>? Children { get; set; }
}

/// <summary>A tree with its version: Id is the version to reuse or derive from, 0 for a new one.</summary>
public class BaseAppendBudgetTreesRequest
{
    public long Id { get; set; }
    /// <summary>Empty keeps the version a draft.</summary>
    public string? Version { get; set; }
    public List<AppendBudgetTreesRequest> Trees { get; set; } = [];
}

public class SetQuantityRequest
{
    public long Id { get; set; }
    public decimal? Quantity { get; set; }
    public string? Remark { get; set; }
}

public class BudgetTreeParamRequest
{
    /// <summary>ProjectBusiness flags; 0 for all.</summary>
    public int Category { get; set; }
}

public class PageMaterialStatRequest : BasePageRequest
{
    public int? MaterialBigType { get; set; }
    public string? Keyword { get; set; }
    public DateTime StartDate { get; set; }
}

/// <summary>A section node of the tree.</summary>
public class KeyBudgetRequest
{
    public long Id { get; set; }
    public bool IsRebar { get; set; }
    public bool IsApplyTask { get; set; }
}

public class PageKeyBudgetRequest : BasePageRequest
{
    public long Id { get; set; }
    public bool IsRebar { get; set; }
    public bool IsApplyTask { get; set; }
    public string? Keyword { get; set; }
}

public class SetDepartmentInfoRequest
{
    public long DepartmentId { get; set; }
    public string? DepartmentName { get; set; }
    public string? Major { get; set; }
}

public class QuantityParamRequest
{
    /// <summary>The BMMId of the section.</summary>
    public long ObjectId { get; set; }
    public long MaterialId { get; set; }
}

/// <summary>Completion values of the sections of a version (Id).</summary>
public class SetBaseDepartmentRequest
{
    public long Id { get; set; }
    public List<SetDepartmentRequest>? Departments { get; set; }
}

public class SetDepartmentRequest
{
    public long Id { get; set; }
    public decimal CompleteQuantity { get; set; }
    public bool IsComplete { get; set; }
}

public class BaseSyncMaterialRequest
{
    public long ProjectId { get; set; }
    public long BMMId { get; set; }
    public long MaterialId { get; set; }
}

/// <summary>Usage of a material in a section.</summary>
public class SyncMaterialRequest : BaseSyncMaterialRequest
{
    public string? MaterialCode { get; set; }
    public string? MaterialName { get; set; }
    public string? Unit { get; set; }
    public List<long>? CategoryId { get; set; }
    public MaterialBigType MaterialBigType { get; set; }
    public decimal Quantity { get; set; }
    public DateTime StatDate { get; set; }
}

public class BudgetMaterialRatioRequeust
{
    public long MaterialId { get; set; }
}

public class DepartmentUseNumRequest
{
    public bool IsAdd { get; set; }
    public long ProjectId { get; set; }
    /// <summary>Section ObjectId with the number of nodes that use it.</summary>
    public IEnumerable<ValueText<long, int>> UseNum { get; set; } = [];
}

public class PageBudgetTreesRequest : BasePageRequest { }

public class ListBudgetTreesRequest { }

public class KeyBudgetTreesRequest
{
    public long Id { get; set; }
}

public class SetBudgetTreesRequest : BaseBudgetTreesRequest
{
    public decimal CompleteQuantity { get; set; }
    public bool IsComplete { get; set; }
}
