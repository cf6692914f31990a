// Stand-in for the platform's warehouse service, which can't be had here: the rebar, concrete and
// material-name clients answer from the small material catalogue in catalogue.json, filtered and
// paged per request.
using System.Text.Json;
using RenneVik.Warehouse.Client;
using RenneVik.Warehouse.Request;
using RenneVik.Warehouse.Response;

namespace RenneVik.Warehouse.Response
{
    public class RebarPartDetailResponse
    {
        public long MaterialId { get; set; }
        public string? Specifications { get; set; }
        /// <summary>Length of one stock bar, m.</summary>
        public decimal SingleLength { get; set; }
        /// <summary>Weight per metre, kg/m.</summary>
        public decimal RiceWeight { get; set; }
    }

    public class ConcretesItemResponse
    {
        public long MaterialId { get; set; }
        public string? MaterialCode { get; set; }
        public string? MaterialName { get; set; }
        public string? Unit { get; set; }
    }

    public class MaterialNameResponse
    {
        public long Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Unit { get; set; }
    }

    public class MaterialNamePageResponse
    {
        public List<MaterialNameResponse> Items { get; set; } = [];
        public int Total { get; set; }
    }
}

namespace RenneVik.Warehouse.Request
{
    public class IncludeMaterialsRequest
    {
        public List<long> MaterialIds { get; set; } = [];
        public bool IsRebar { get; set; }
        public bool IsApplyTask { get; set; }
    }

    public class NotIncludeMaterialsRequest : IncludeMaterialsRequest
    {
        public int Page { get; set; } = 1;
        public int Size { get; set; } = 20;
        public string? Keyword { get; set; }
    }
}

namespace RenneVik.Warehouse.Client
{
    public interface IRebarsClient
    {
        Task<List<RebarPartDetailResponse>> GetRebarPartDetailAsync(List<long> materialIds, CancellationToken cancellationToken = default);
    }

    public interface IConcretesClient
    {
        Task<List<ConcretesItemResponse>> GetBudgetItemsAsync(List<long> materialIds, CancellationToken cancellationToken = default);
    }

    public interface IMaterialNameListClient
    {
        /// <summary>The catalogue materials among the ids, rebar or not as asked.</summary>
        Task<List<MaterialNameResponse>> GetIncludeMaterialsAsync(IncludeMaterialsRequest request, CancellationToken cancellationToken = default);

        /// <summary>A page of the catalogue materials not among the ids, rebar or not as asked, matching the keyword.</summary>
        Task<MaterialNamePageResponse> GetPageByNotIncludeMaterialsAsync(NotIncludeMaterialsRequest request, CancellationToken cancellationToken = default);
    }

    internal sealed class WarehouseClient : IRebarsClient, IConcretesClient, IMaterialNameListClient
    {
        private sealed record Material(long Id, string Code, string Name, string Unit, int BigType, string? Specifications, decimal SingleLength, decimal RiceWeight);

        private static readonly List<Material> Catalogue = JsonSerializer.Deserialize<List<Material>>(
            typeof(WarehouseClient).Assembly.GetManifestResourceStream("catalogue.json")!)!;

        public Task<List<RebarPartDetailResponse>> GetRebarPartDetailAsync(List<long> materialIds, CancellationToken cancellationToken = default) =>
            Task.FromResult(Catalogue.Where(m => m.BigType == 2 && materialIds.Contains(m.Id))
                .Select(m => new RebarPartDetailResponse { MaterialId = m.Id, Specifications = m.Specifications, SingleLength = m.SingleLength, RiceWeight = m.RiceWeight })
                .ToList());

        public Task<List<ConcretesItemResponse>> GetBudgetItemsAsync(List<long> materialIds, CancellationToken cancellationToken = default) =>
            Task.FromResult(Catalogue.Where(m => m.BigType == 1 && materialIds.Contains(m.Id))
                .Select(m => new ConcretesItemResponse { MaterialId = m.Id, MaterialCode = m.Code, MaterialName = m.Name, Unit = m.Unit })
                .ToList());

        public Task<List<MaterialNameResponse>> GetIncludeMaterialsAsync(IncludeMaterialsRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(Matching(request).Where(m => request.MaterialIds.Contains(m.Id)).ToList());

        public Task<MaterialNamePageResponse> GetPageByNotIncludeMaterialsAsync(NotIncludeMaterialsRequest request, CancellationToken cancellationToken = default)
        {
            var rows = Matching(request).Where(m => !request.MaterialIds.Contains(m.Id)
                && (string.IsNullOrWhiteSpace(request.Keyword) || m.Name!.Contains(request.Keyword.Trim()) || m.Code!.Contains(request.Keyword.Trim()))).ToList();
            var page = Math.Max(request.Page, 1);
            return Task.FromResult(new MaterialNamePageResponse { Items = [.. rows.Skip((page - 1) * request.Size).Take(request.Size)], Total = rows.Count });
        }

        private static IEnumerable<MaterialNameResponse> Matching(IncludeMaterialsRequest request) =>
            Catalogue.Where(m => (m.BigType == 2) == request.IsRebar)
                .Select(m => new MaterialNameResponse { Id = m.Id, Code = m.Code, Name = m.Name, Unit = m.Unit });
    }
}
