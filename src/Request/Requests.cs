/*
 * Request models for five of the entities, following one pattern per entity. Each has a Page
 * request that adds paging to BasePageRequest, a List request, a Key request, and a Set request
 * that SetAsync takes and that SyncRequest<T>.Data carries for SyncAsync. Rebar lofting records
 * also have two input forms, one by length and counts and one by tonnage. Daily material
 * statistics extend the material usage request with the client that sent it.
 */
namespace RenneVik.HardCost.Request;

public class BaseBudgetVersionRequest
{
    public long Id { get; set; }
    public string? Theme { get; set; }
    public string? Version { get; set; }
}

public class PageBudgetVersionRequest : BasePageRequest { }

public class ListBudgetVersionRequest { }

/// <summary>
/// Carries only the Id, the key that DeleteAsync takes.
/// </summary>
public class KeyBudgetVersionRequest
{
    public long Id { get; set; }
}

public class SetBudgetVersionRequest
{
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public long ProjectId { get; set; }
    public long SVId { get; set; }
    public string? Theme { get; set; }
    public string? Version { get; set; }
    public bool IsTemp { get; set; }
}

public class PageBudgetMainMappingRequest : BasePageRequest { }

public class ListBudgetMainMappingRequest { }

public class KeyBudgetMainMappingRequest
{
    public long Id { get; set; }
}

public class SetBudgetMainMappingRequest
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public long DepartmentId { get; set; }
    public long ParentId { get; set; }
    public long CMId { get; set; }
}

public class PageCustomManifestRequest : BasePageRequest { }

public class ListCustomManifestRequest { }

public class KeyCustomManifestRequest
{
    public long Id { get; set; }
}

public class SetCustomManifestRequest
{
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public long ProjectId { get; set; }
    public string? Name { get; set; }
}

public class PageMonthStatOfMaterialsRequest : BasePageRequest { }

public class ListMonthStatOfMaterialsRequest { }

public class KeyMonthStatOfMaterialsRequest
{
    public long Id { get; set; }
}

/// <summary>
/// Holds the same material fields as SyncMaterialRequest, plus the row Id and a Year, but is not
/// derived from it.
/// </summary>
public class SetMonthStatOfMaterialsRequest
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public long BMMId { get; set; }
    public long MaterialId { get; set; }
    public string? MaterialCode { get; set; }
    public string? MaterialName { get; set; }
    public string? Unit { get; set; }
    public decimal Quantity { get; set; }
    public DateTime StatDate { get; set; }
    public int Year { get; set; }
}

/// <summary>The usage of a material in a section on a day, with the client that sent it.</summary>
public class MaterialsDayStatRequest : SyncMaterialRequest
{
    public string? Ip { get; set; }
    public string? Client { get; set; }
    public string? MacAddress { get; set; }
    public string? Operator { get; set; }
    public long OperatorId { get; set; }
}

/// <summary>A detailed rebar lofting record: the length of a piece and the design and lofted counts.</summary>
public class BaseSetRebarLaroutRecordRequest
{
    public long Id { get; set; }
    public long BMMId { get; set; }
    /// <summary>On update, null keeps the stored material.</summary>
    public long? MaterialId { get; set; }
    public string? Specifications { get; set; }
    public string? Picture { get; set; }
    public decimal Size { get; set; }
    public int DesignQuantity { get; set; }
    public int RootNumber { get; set; }
}

/// <summary>A coarse rebar lofting record by tonnage.</summary>
public class TonnageRequest
{
    public long Id { get; set; }
    public long BMMId { get; set; }
    /// <summary>On update, null keeps the stored material.</summary>
    public long? MaterialId { get; set; }
    public string? Specifications { get; set; }
    public string? Picture { get; set; }
    /// <summary>
    /// Tonnage here replaces the Size and DesignQuantity of the detailed form; RootNumber is the
    /// only count the two forms share.
    /// </summary>
    public decimal Tonnage { get; set; }
    public int RootNumber { get; set; }
}

/// <summary>
/// Narrows a page of records to one section and one material by BMMId and MaterialId.
/// </summary>
public class PageRebarLaroutRecordRequest : BasePageRequest
{
    public long BMMId { get; set; }
    public long MaterialId { get; set; }
}

public class ListRebarLaroutRecordRequest
{
    public long BMMId { get; set; }
    public long MaterialId { get; set; }
}

public class KeyRebarLaroutRecordRequest
{
    public long Id { get; set; }
}

/// <summary>
/// Extends the detailed record with owner, project and the totals TotalSize, TheoreticaRoots,
/// Tonnage and ApplyQuantity, so Set and Sync requests carry them alongside the lofting input.
/// </summary>
public class SetRebarLaroutRecordRequest : BaseSetRebarLaroutRecordRequest
{
    public long OwnerId { get; set; }
    public long ProjectId { get; set; }
    public decimal TotalSize { get; set; }
    public int TheoreticaRoots { get; set; }
    public decimal Tonnage { get; set; }
    public int ApplyQuantity { get; set; }
}
