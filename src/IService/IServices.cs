/*
 * Declares the service contracts of the hard-cost module, one per entity: budget main mappings,
 * budget trees, budget versions, custom manifests, monthly material statistics and rebar lofting
 * records. Each contract has SetAsync for one row and SyncAsync for a row sent by another service
 * as a SyncRequest whose Data holds the same Set request. Each also has DeleteAsync, which takes a
 * Key request carrying only the Id, and a few contracts add reads or derived operations. The six
 * empty subscriber interfaces at the end declare no members, so they only mark types.
 */
namespace RenneVik.HardCost.IService;

public interface IBudgetMainMappingService : IDynamicApiController, ITransient
{
    /// <summary>
    /// Set and Sync share one request type, so a row arriving through SyncAsync carries the same
    /// fields that a local SetAsync call does.
    /// </summary>
    Task<bool> SetAsync(SetBudgetMainMappingRequest request, CancellationToken cancellationToken = default);
    Task<bool> SyncAsync(SyncRequest<SetBudgetMainMappingRequest> request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(KeyBudgetMainMappingRequest request, CancellationToken cancellationToken = default);
}

public interface IBudgetTreesService : IDynamicApiController, ITransient
{
    Task<bool> CreateNewTreeAsync(long bvId, long newBvId, CancellationToken cancellationToken = default);
    Task<bool> SyncMaterialAsync(SyncMaterialRequest request, CancellationToken cancellationToken = default);
    Task<ValueText<BudgetTreesResponse, string>?> GetCostStructureAsync(BaseSyncMaterialRequest request, CancellationToken cancellationToken = default);
    Task<bool> SetAsync(SetBudgetTreesRequest request, CancellationToken cancellationToken = default);
    Task<bool> SyncAsync(SyncRequest<SetBudgetTreesRequest> request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(KeyBudgetTreesRequest request, CancellationToken cancellationToken = default);
}

public interface IBudgetVersionService : IDynamicApiController, ITransient
{
    /// <summary>
    /// Takes the whole tree request with its version Id and Version text, not a Set request. The
    /// result pairs a long with a bool, rather than the single bool that the Set methods return.
    /// </summary>
    Task<(long, bool)> BudgetVersionAsync(BaseAppendBudgetTreesRequest request, CancellationToken cancellationToken = default);
    Task<bool> SetAsync(SetBudgetVersionRequest request, CancellationToken cancellationToken = default);
    Task<bool> SyncAsync(SyncRequest<SetBudgetVersionRequest> request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(KeyBudgetVersionRequest request, CancellationToken cancellationToken = default);
}

public interface ICustomManifestService : IDynamicApiController, ITransient
{
    /// <summary>
    /// Unlike the other Set methods, this one returns a long, not a bool.
    /// </summary>
    Task<long> SetAsync(SetCustomManifestRequest request, CancellationToken cancellationToken = default);
    Task<bool> SyncAsync(SyncRequest<SetCustomManifestRequest> request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(KeyCustomManifestRequest request, CancellationToken cancellationToken = default);
}

public interface IMonthStatOfMaterialsService : IDynamicApiController, ITransient
{
    /// <summary>
    /// There are two overloads. This one takes a single section and material pair and, unlike the
    /// batch form below, no cancellation token. The batch form takes the pairs as
    /// ValueText&lt;long, long&gt; and answers each with a ValueText&lt;long, decimal, long,
    /// long&gt;.
    /// </summary>
    Task<decimal> GetSumQuantityAsync(long bmmId, long materialId);
    Task<IEnumerable<ValueText<long, decimal, long, long>>> GetSumQuantityAsync(IEnumerable<ValueText<long, long>> request, CancellationToken cancellationToken = default);
    Task<bool> WriteMaterialStatAsync(SyncMaterialRequest request, CancellationToken cancellationToken = default);
    Task<bool> SendExcessWarningAsync(BaseSyncMaterialRequest request, CancellationToken cancellationToken = default);
    Task<bool> SetAsync(SetMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default);
    Task<bool> SyncAsync(SyncRequest<SetMonthStatOfMaterialsRequest> request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(KeyMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default);
}

public interface IRebarLaroutRecordService : IDynamicApiController, ITransient
{
    Task<IEnumerable<BaseRebarLaroutRecordItemResponse>?> GetItemsAsync(IEnumerable<ValueText<long, long>> request, CancellationToken cancellationToken = default);
    Task<bool> SetAsync(SetRebarLaroutRecordRequest request, CancellationToken cancellationToken = default);
    Task<bool> SyncAsync(SyncRequest<SetRebarLaroutRecordRequest> request, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(KeyRebarLaroutRecordRequest request, CancellationToken cancellationToken = default);
}

public interface IBudgetMainMappingSubscriberService { }
public interface IBudgetTreesSubscriberService { }
public interface IBudgetVersionSubscriberService { }
public interface ICustomManifestSubscriberService { }
public interface IMonthStatOfMaterialsSubscriberService { }
public interface IRebarLaroutRecordSubscriberService { }
