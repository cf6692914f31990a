/*
 * Stores and serves budget structure trees. Each tree is a set of BudgetTrees rows grouped by a
 * budget version id (BVId) and linked into a tree by ParentId, with non-material nodes and
 * Material leaves told apart by Type. Write paths analyse a request tree with TreeAnalysisHelper,
 * map it to entities, assign Sort and BVId, and insert it, sometimes after writing
 * BudgetMainMapping rows or replacing a version's rows. Most reads first resolve the latest
 * non-temporary BudgetVersion, filter by its Id, and enrich the rows with monthly material usage
 * and with data from remote rebar, concrete and material clients. Completion figures are staged in
 * Temp columns and later copied one way or the other.
 */
using Furion.DynamicApiController;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.ComponentModel;
using RenneVik.Attributes;
using RenneVik.CAP;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.Enums;
using RenneVik.HardCost.DataEntity;
using RenneVik.HardCost.IService;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Response;
using RenneVik.HardCost.Service.Extensions;
using RenneVik.Request;
using RenneVik.Warehouse.Client;

namespace RenneVik.HardCost.Service;

/// <summary>预算清单服务类</summary>
[ApiDescriptionSettings("HardCost", Module = "hardcost")]
[Description("预算清单服务类")]
[DisplayName("预算清单服务类")]
public class BudgetTreesService(IServiceProvider provider, ISqlSugarRepository<BudgetTrees> repository,
    ISqlSugarRepository<BudgetVersion> budgetVersionRepository,
    ISqlSugarRepository<MonthStatOfMaterials> materialRepository,
    ISqlSugarRepository<BudgetMainMapping> mainMappRepository,
    IUserManager userManager) : BaseService(provider), IBudgetTreesService
{
    /// <summary>
    /// Injected repositories for tree rows, versions, monthly material usage and main mappings.
    /// Other services and clients are resolved per call through App.GetRequiredService.
    /// </summary>
    private readonly IServiceProvider _provider = provider;
    private readonly ISqlSugarRepository<BudgetTrees> _repository = repository;
    private readonly ISqlSugarRepository<BudgetVersion> _budgetVersionRepository = budgetVersionRepository;
    private readonly ISqlSugarRepository<MonthStatOfMaterials> _materialRepository = materialRepository;
    private readonly ISqlSugarRepository<BudgetMainMapping> _mainMappRepository = mainMappRepository;
    private readonly IUserManager _userManager = userManager;

    #region Append
    /// <summary>
    /// 根据指定版本创建新版本预算结构树
    /// </summary>
    /// <param name="bvId">老版本ID</param>
    /// <param name="newBvId">新版本ID</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("根据指定版本创建新版本预算结构树")]
    [NonAction]
    public async Task<bool> CreateNewTreeAsync(long bvId, long newBvId, CancellationToken cancellationToken = default)
    {
        // Both ids must be positive; zero or a negative id throws D1000 before any read.
        if (bvId <= 0 || newBvId <= 0)
            throw Oops.Oh(ErrorCode.D1000);

        // Every row of the source version is loaded. These same instances are rewritten below and
        // inserted as the new version's rows, so the stored source rows are not updated.
        List<BudgetTrees> list = await _repository.AsQueryable()
            .Where(g => g.BVId == bvId).ToListAsync(cancellationToken);
        // A source version with no rows counts as success, and nothing is inserted.
        if (!list.HasVal())
            return true;

        // Must run before the insert: it gives each row reached from ParentId 0 a fresh id, remaps
        // its ParentId to the parent's new id and sets BVId to newBvId.
        YitIdOrParentId(list, newBvId);

        return await _repository.InsertRangeAsync(list, cancellationToken);
    }

    /// <summary>
    /// 新增预算结构树
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [UnitOfWork, DisplayName("新增预算结构树"), Obsolete]
    public async Task<bool> CreateAsync(IEnumerable<AppendBudgetTreesRequest> request, CancellationToken cancellationToken = default)
    {
        // A null request throws D1000, while an empty sequence carries on to the checks below.
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        #region 新增预算结构树
        // This create path only runs on an empty version table: if any BudgetVersion row with Id >
        // 0 exists, it returns false without writing.
        if (await _budgetVersionRepository.IsAnyAsync(g => g.Id > 0, cancellationToken))
            return false;
        // A temporary BudgetVersion is inserted, and its snowflake id becomes the BVId of every
        // row below; a non-positive id stops the method.
        long _bvId = await AddBudgetVersionAsync(cancellationToken);
        //预算版本异常时
        if (_bvId <= 0)
            return false;
        //分析结构树
        var _trees = TreeAnalysisHelper.AnalysisTree(request, null);
        // AnalysisTree returns a pair: Item1 holds the tree items and Item2 the BudgetMainMapping
        // rows, and both must be non-empty here.
        if (!_trees.HasVal() || !_trees.Item1.HasVal() || !_trees.Item2.HasVal())
            return false;

        // The mappings are inserted before the tree rows, and both inserts run inside the method's
        // UnitOfWork.
        if (!await AddBudgetMainMappingAsync(_trees.Item2!, cancellationToken))
            return false;

        // Adapt builds a concrete list once, and OrderBy is deferred. Each later enumeration
        // therefore re-sorts the same entity instances, so the values set in the loop reach the
        // insert. OrderBy is stable, so siblings keep their analysed order.
        var _items = _trees.Item1!.Adapt<List<BudgetTrees>>().OrderBy(o => o.ParentId);
        // Sort numbering restarts at 1 for each run of equal ParentId. Example: ParentIds 0, 0, 7,
        // 7, 7 give Sort 1, 2, 1, 2, 3. The first root still gets 1 because _parentId starts at 0
        // and _sort is incremented from 0.
        int _sort = 0;
        long _parentId = 0l;
        foreach (var item in _items)
        {
            if (item.ParentId == _parentId)
                _sort++;
            else
            {
                _parentId = item.ParentId;
                _sort = 1;
            }
            item.Sort = _sort;
            item.BVId = _bvId;
            // Rows created here can be removed later by DelBudgetTreeNodeAsync, which refuses rows
            // whose IsCanDeleted is false.
            item.IsCanDeleted = true;
        }
        if (!await _repository.InsertRangeAsync(_items.ToList(), cancellationToken))
            return false;

        _ = _items.Any(g => g.Type == BudgetTreeType.Department);
        #endregion

        return true;
    }

    /// <summary>
    /// 追加预算结构树
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "Append"), DisplayName("追加预算结构树"), UnitOfWork, Obsolete]
    public async Task<bool> AppendAsync(IEnumerable<AppendBudgetTreesRequest> request, CancellationToken cancellationToken = default)
    {
        // A null request throws D1000. Parent ids are then taken from the non-material items and
        // used to count the children already stored under each parent, which seeds the Sort
        // numbering below.
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        #region 新增预算结构树
        //处理分部分项
        List<long> _parentIds = request.Where(g => g.ParentId > 0 && g.Type != BudgetTreeType.Material)
            .Select(s => s.ParentId).ToList();
        //已存在的子节点数量
        var _sorts = await _repository.AsQueryable()
            .Where(g => _parentIds.Contains(g.ParentId))
            .GroupBy(g => g.ParentId)
            .Select(g => new { ParentId = g.ParentId, Count = SqlFunc.AggregateCount(g.Id) })
            .ToListAsync(cancellationToken);

        // Runs before AnalysisTree: it writes Level = parent Level + 1 onto non-material request
        // items whose parent is stored, and it inserts missing mapping rows. Only a null result
        // stops the append, which happens when any item has BVId <= 0.
        if (await AppendBudgetMainMappingAsync(request, cancellationToken) == null)
            return false;
        #endregion

        var _trees = TreeAnalysisHelper.AnalysisTree(request, null);
        // Only Item1 is checked here, because mapping rows were already handled by the call above
        // and Item2 is not inserted again.
        if (!_trees.HasVal() || !_trees.Item1.HasVal())
            return false;

        // The list is built once and the deferred OrderBy reorders the same instances, so the Sort
        // values set below are kept for the insert.
        var _items = _trees.Item1!.Adapt<List<BudgetTrees>>().OrderBy(o => o.ParentId);
        // Each new sibling takes the next Sort after the stored siblings and the new ones before
        // it.
        var _next = new Dictionary<long, int>();
        // Example: parent 5 already has 3 stored children and the request adds two under it, so
        // they get Sort 4 and 5. A parent with no stored children starts at 1. Stored counts were
        // fetched only for parents of non-material items, so a parent reached only by material
        // items also starts at 1.
        foreach (var item in _items)
            item.Sort = _next[item.ParentId] = _next.TryGetValue(item.ParentId, out var _sort) ? _sort + 1
                : _sorts.Any(g => g.ParentId == item.ParentId) ? _sorts.First(g => g.ParentId == item.ParentId).Count + 1 : 1;

        // Returns the insert result; BVId and the other columns of the new rows come from the
        // analysed items.
        return await _repository.InsertRangeAsync(_items.ToList(), cancellationToken);
    }

    /// <summary>
    /// 更新工程量信息
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "SetQuantity"), DisplayName("更新工程量信息")]
    public async Task<bool> UpdateQuantityAsync(IEnumerable<SetQuantityRequest> request, CancellationToken cancellationToken = default)
    {
        // A null request, or any item with Id <= 0, throws before reading. Ids that match no
        // stored row are skipped.
        if (request == null || request.Any(g => g.Id <= 0))
            throw Oops.Oh(ErrorCode.D1000);

        List<long> _ids = request.Select(s => s.Id).ToList();
        List<BudgetTrees> _budgetTrees = await _repository.AsQueryable()
            .Where(g => _ids.Contains(g.Id))
            .ToListAsync(cancellationToken);
        // Returns false when none of the ids exist.
        if (!_budgetTrees.HasVal())
            return false;

        // Each stored row is paired with every request item of the same Id, so duplicate ids are
        // applied in request order and the last one wins.
        foreach (var (item, item2) in from item in _budgetTrees
                                      from item2 in request.Where(g => g.Id == item.Id)
                                      select (item, item2))
        {
            // Quantity changes only when the request carries a value. A null Remark keeps the
            // stored remark, while an empty string clears it.
            if (item2.Quantity.HasVal())
                item.Quantity = item2.Quantity!.Value;
            item.Remark = item2.Remark ?? item.Remark;
        }

        // All loaded rows are written back whole; the result is true when at least one row
        // changed.
        return await _repository.AsUpdateable(_budgetTrees)
            .ExecuteCommandAsync(cancellationToken) > 0;
    }
    #endregion

    #region Get
    #region GetBudgetTree
    /// <summary>
    /// 获取结构树列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "GetBudgetTree"), DisplayName("获取结构树列表")]
    public async Task<IEnumerable<BudgetNodeTreeResponse>> GetBudgetTreeAsync(BudgetTreeParamRequest request, CancellationToken cancellationToken)
    {
        // No version filter applies here, so rows of every version are read. Category is stored as
        // text holding an integer flag set (empty counts as 0) and is matched by bitwise AND.
        // Example: request Category 3 matches a row holding "2" (2 & 3 = 2) but not "4" (4 & 3 =
        // 0). A Category of 0 or less skips the filter.
        List<BudgetNodeTreeResponse> _result = await _repository.AsQueryable()
            .WhereIF(request.Category > 0, g => ((ProjectBusiness)(string.IsNullOrEmpty(g.Category) ? 0 : Convert.ToInt32(g.Category)) & (ProjectBusiness)request.Category) > 0)
            .Select<BudgetNodeTreeResponse>()
            .ToListAsync(cancellationToken);
        if (!_result.HasVal())
            return [];

        // Builds the nested tree from the rows whose ParentId is 0; an empty tree gives an empty
        // result.
        var _tree = _result.GetTree<BudgetNodeTreeResponse>(0);
        if (!_tree.HasVal())
            return [];

        return _tree;
    }
    #endregion

    #region GetPageStatList
    /// <summary>
    /// 材料报表统计数据
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "pageStat"), DisplayName("材料报表统计数据")]
    public async Task<IPagedList<MaterialStatReportResponse>> GetPageStatListAsync(PageMaterialStatRequest request, CancellationToken cancellationToken = default)
    {
        //拿到最新版本的结构树数据
        var _budgetVersion = await GetNewBudgetVersionAsync(cancellationToken);
        // With no non-temporary version, the report is an empty page.
        if (!_budgetVersion.HasVal())
            return new PagedList<MaterialStatReportResponse>();

        //查询指定条件
        var _budgetTrees = await _repository.AsQueryable()
            .Where(g => g.BVId == _budgetVersion!.Id && g.Type == BudgetTreeType.Material)
            .WhereIF(request.MaterialBigType.HasValue && request.MaterialBigType.Value > 0, g => g.MaterialBigType == (MaterialBigType)request.MaterialBigType)
            .WhereIF(!request.Keyword.IsEmpty(), g => SqlFunc.Contains(g.Name, request.Keyword.Trim()) || SqlFunc.Contains(g.ObjectCode, request.Keyword.Trim()))
            .OrderBuilder(request, "", nameof(BudgetTrees.CreateTime), true)
            .ToPagedListAsync<BudgetTrees, BaseBudgetTreesItemResponse>(request, cancellationToken);
        // Paging and Total come from this tree query, so the report pages over budget materials,
        // not over usage records.
        if (!_budgetTrees.HasVal())
            return new PagedList<MaterialStatReportResponse>();

        //查询已使用物料
        List<long> _materialIds = _budgetTrees!.Items!.Select(s => s.ObjectId).ToList();
        // Usage rows are loaded for the page's material ids under any BMMId and any version. A
        // material used in several nodes therefore sums all of them in the report.
        List<MonthStatOfMaterials>? _monthStatOfMaterials = await _materialRepository
            .AsQueryable()
            .Where(g => _materialIds.Contains(g.MaterialId))
            .ToListAsync(cancellationToken);

        //填充统计数据
        List<MaterialStatReportResponse> _items = FullMaterialStatReportAsync(request.StartDate.Date, _budgetTrees!.Items!, _monthStatOfMaterials);
        // Page and PageSize echo the request.
        return new PagedList<MaterialStatReportResponse>()
        {
            Items = _items,
            Page = request.Page,
            PageSize = request.Size,
            Total = _budgetTrees.Total
        };
    }
    #endregion

    #region GetBudgetQuantityStatTree
    /// <summary>
    /// 分部分项统计报表
    /// </summary>
    /// <param name="bvId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "BudgetQuantityStatTree"), DisplayName("分部分项统计报表")]
    public async Task<IEnumerable<BudgetQuantityStatTreeResponse>> GetBudgetQuantityStatTreeAsync(long bvId, CancellationToken cancellationToken)
    {
        // Only rows of the given version with BMMId > 0 take part; SerialNumber starts empty and
        // is filled below.
        List<BudgetQuantityStatTreeResponse> _result = await _repository.AsQueryable()
            .Where(g => g.BMMId > 0 && g.BVId == bvId)
            .Select(g => new BudgetQuantityStatTreeResponse
            {
                Id = g.Id,
                ParentId = g.ParentId,
                BVId = g.BVId,
                Name = g.Name,
                Category = g.Category,
                BMMId = g.BMMId,
                Type = g.Type,
                Level = g.Level,
                Sort = g.Sort,
                ObjectId = g.ObjectId,
                ObjectCode = g.ObjectCode,
                Quantity = g.Quantity,
                Unit = g.Unit,
                Remark = g.Remark,
                SerialNumber = string.Empty
            }).ToListAsync(cancellationToken);
        if (!_result.HasVal())
            return [];

        // Serial numbers follow ParentId links from 0. A row whose parent was filtered out by the
        // BMMId condition is not reached and keeps its empty SerialNumber.
        AssemblySerialNumberAsync(_result);
        return _result;
    }
    #endregion

    #region DelBudgetTreeNode
    /// <summary>
    /// 删除指定的成本预算节点
    /// </summary>
    /// <param name="ids"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "DelBudgetTreeNode"), UnitOfWork, DisplayName("删除指定的成本预算节点")]
    public async Task<bool> DelBudgetTreeNodeAsync(List<long> ids, CancellationToken cancellationToken = default)
    {
        // An empty or null id list returns false without running a query.
        if (!ids.HasVal())
            return false;
        // If any selected non-root row has IsCanDeleted false, D45 is thrown and nothing is
        // deleted.
        if (await _repository.CountAsync(g => g.ParentId > 0 && ids.Contains(g.Id) && !g.IsCanDeleted, cancellationToken) > 0)
            throw Oops.Oh(ErrorCode.D45);
        // Rows with ParentId 0 are never removed by this call, even when listed. Only the listed
        // ids go; rows below a removed node are not touched here.
        return await _repository.DeleteAsync(g => g.ParentId > 0 && ids.Contains(g.Id), cancellationToken);
    }
    #endregion

    #region GetRebarsLoftingStat
    /// <summary>
    /// 根据指定节点获取对应类型的物料信息
    /// </summary>
    /// <param name="parentId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "RebarsLoftingStat"), DisplayName("根据指定节点获取对应类型的物料信息")]
    public async Task<IEnumerable<RebarsResponse>> GetRebarsLoftingStatAsync(long parentId, CancellationToken cancellationToken = default)
    {
        // Reads the view v_budgettrees_rebars through the BudgetTrees repository, limited to
        // children of parentId and projected into RebarsResponse.
        List<RebarsResponse> _items = await _repository.AsQueryable().AS("v_budgettrees_rebars")
            .Where(it => it.ParentId == parentId)
            .Select<RebarsResponse>()
            .ToListAsync(cancellationToken);
        if (!_items.HasVal())
            return [];

        // Rebar part details are fetched once for the distinct material ids and copied into every
        // item with the same MaterialId. Items without details keep the view's values.
        var _rebarItems = await App.GetRequiredService<IRebarsClient>().GetRebarPartDetailAsync(_items.Select(s => s.MaterialId).Distinct().ToList(), cancellationToken);
        if (_rebarItems.HasVal())
            foreach (var (item, rebar) in from item in _items
                                          from rebar in _rebarItems!.Where(g => g.MaterialId == item.MaterialId)
                                          select (item, rebar))
            {
                item.Specifications = rebar.Specifications;
                item.SingleLength = rebar.SingleLength;
                item.RiceWeight = rebar.RiceWeight;
            }

        // A second view gives the lofting rows under the same parent, each with its material id
        // and object code.
        var _loftings = await _repository.AsQueryable().AS("v_rebarlaroutrecord_stat").Where(it => it.ParentId == parentId)
            .Select(it => new { MaterialId = it.ObjectId, Quantity = it.Quantity, Code = it.ObjectCode }).ToListAsync(cancellationToken);

        // The result has one entry per lofting row that matches a rebar item. Materials with no
        // lofting row are left out, and a material with two lofting rows appears twice. Code comes
        // from the lofting row; the figures come from the rebar item.
        return
           (from larout in _loftings
            from item in _items.Where(g => g.MaterialId == larout.MaterialId)
            select (larout, item))
            .Select(s => new RebarsResponse
            {
                Code = s.larout.Code,
                MaterialId = s.larout.MaterialId,
                Specifications = s.item.Specifications,
                SingleLength = s.item.SingleLength,
                RiceWeight = s.item.RiceWeight,
                OperatorCoe = s.item.OperatorCoe,
                PlanUsedCoe = s.item.PlanUsedCoe,
                StockoutCoe = s.item.StockoutCoe,
                Quantity = s.item.Quantity,
                CompleteNum = s.item.CompleteNum,
                CompleteLength = s.item.CompleteLength,
                CompleteWeight = s.item.CompleteWeight,
                RemainingNum = s.item.RemainingNum,
                RemainingLength = s.item.RemainingLength,
                RemainingWeight = s.item.RemainingWeight,
                BVId = s.item.BVId
            }).ToList();
    }
    #endregion

    #region UpdateMaterialBigType
    /// <summary>
    /// 更新指定的BudgetTrees的大分类
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "SetMaterialBigType"), DisplayName("更新指定物资的分类信息")]
    public async Task<bool> SetMaterialBigTypeAsync(ValueText<List<long>, MaterialBigType> request, CancellationToken cancellationToken = default)
    {
        // The request carries the target row ids in Value and the new MaterialBigType in Text;
        // without them the method returns false.
        if (!request.HasVal() || !request!.Text.HasVal())
            return false;
        // Only Material rows among the ids are changed; rows of other types in the list are
        // ignored.
        List<BudgetTrees> _items = await _repository.AsQueryable()
            .Where(g => g.Type == BudgetTreeType.Material && request.Value!.Contains(g.Id))
            .ToListAsync(cancellationToken);
        if (!_items.HasVal())
            return false;
        // Stub entities carry the key fields and the new type, and UpdateColumns limits the write
        // to MaterialBigType, so the other columns stay as stored.
        return await _repository.AsUpdateable(_items!.Select(s => new BudgetTrees() { Id = s.Id, BVId = s.BVId, BMMId = s.BMMId, ObjectId = s.ObjectId, MaterialBigType = request.Text! }).ToList())
            .UpdateColumns(it => new { it.MaterialBigType })
            .ExecuteCommandAsync(cancellationToken) > 0;
    }
    #endregion

    #region GetBudgetConcreteItems
    /// <summary>
    /// 根据混凝土配比获取预算信息
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "GetBudgetConcreteItems"), DisplayName("根据混凝土配比获取预算信息")]
    public async Task<IEnumerable<ConcretesItemClientResponse>> GetBudgetConcreteItems(IEnumerable<BudgetMaterialRatioRequeust> request, CancellationToken cancellationToken = default)
    {
        // Budget items are fetched from the concrete client for the distinct requested material
        // ids; an empty answer ends the call.
        var _concretes = await App.GetRequiredService<IConcretesClient>()
            .GetBudgetItemsAsync([.. request.Select(s => s.MaterialId).Distinct()], cancellationToken);
        if (!_concretes.HasVal())
            return [];
        IEnumerable<ConcretesItemClientResponse> _list = _concretes.Adapt<List<ConcretesItemClientResponse>>();

        //拿到最新版本的结构树数据
        var _version = await GetNewBudgetVersionAsync(cancellationToken);
        // With no latest version, or no matching material rows in it, the adapted client items are
        // returned without budget figures being set here.
        if (!_version.HasVal())
            return _list;
        // Loads the Material rows of the latest version whose ObjectId is one of the client's
        // material ids.
        var _items = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id && g.Type == BudgetTreeType.Material && _list.Select(s => s.MaterialId).Contains(g.ObjectId)).ToListAsync(cancellationToken);
        if (!_items.HasVal())
            return _list;

        foreach (var item in _list)
        {
            // A concrete item with no tree row in the latest version keeps 0 budget and used quantity.
            item.Quantity = _items!.FirstOrDefault(g => g.ObjectId == item.MaterialId)?.Quantity ?? 0;
            // UseQuantity takes the CompleteQuantity of the first row with the same ObjectId. When
            // a material sits under several nodes, only that first row counts.
            item.UseQuantity = _items!.FirstOrDefault(g => g.ObjectId == item.MaterialId)?.CompleteQuantity ?? 0;
        }

        return _list;
    }
    #endregion

    #region GetMaterialItemsAsync
    /// <summary>
    /// 获取指定分部分项下的物料列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "GetMaterialItems"), DisplayName("获取指定分部分项下的物料列表")]
    public async Task<IEnumerable<CostMaterialItemResponse>> GetMaterialItemsAsync(KeyBudgetRequest request, CancellationToken cancellationToken = default)
    {
        // A null request or a non-positive Id throws D1000.
        if (!request.HasVal() || request.Id <= 0)
            throw Oops.Oh(ErrorCode.D1000);

        // The node itself must exist and carry a BMMId; that BMMId keys the usage and lofting
        // lookups below.
        var _parentModel = await _repository.GetByIdAsync(request.Id);
        if (!_parentModel.HasVal() || _parentModel!.BMMId <= 0)
            return [];

        //查询指定类型的物料
        List<BudgetTrees> _items = await _repository.AsQueryable()
            .Where(g => g.ParentId == request.Id && g.Type == BudgetTreeType.Material)
            .WhereIF(request.IsRebar, g => g.MaterialBigType == MaterialBigType.Rebar)
            .WhereIF(!request.IsRebar, g => g.MaterialBigType != MaterialBigType.Rebar && g.MaterialBigType != MaterialBigType.Concrete)
            .ToListAsync(cancellationToken);
        // Returns empty when the node has no materials of the requested kind: IsRebar keeps only
        // Rebar materials, and otherwise both Rebar and Concrete are excluded.
        if (!_items.HasVal())
            return [];

        // The material list client returns details for the node's distinct material ids; IsRebar
        // and IsApplyTask are passed through unchanged.
        var _materials = await App.GetRequiredService<IMaterialNameListClient>()
            .GetIncludeMaterialsAsync(new()
            {
                MaterialIds = [.. _items.Select(s => s.ObjectId).Distinct()],
                IsRebar = request.IsRebar,
                IsApplyTask = request.IsApplyTask
            }, cancellationToken);
        if (!_materials.HasVal())
            return [];
        var _list = _materials!.Adapt<List<CostMaterialItemResponse>>();

        IMonthStatOfMaterialsService? _services = App.GetRequiredService<IMonthStatOfMaterialsService>();
        // Builds pairs of (Value = node BMMId, Text = material id). The usage call below takes
        // them swapped, with Value = material id and Text = BMMId, while the lofting call takes
        // them as built.
        var _ObjectItems = _items.Select(s => new ValueText<long, long>()
        {
            Value = _parentModel.BMMId,
            Text = s.ObjectId
        });
        //已使用量
        var _quantitys = await _services.GetSumQuantityAsync(_ObjectItems.Select(s => new ValueText<long, long> { Value = s.Text, Text = s.Value }), cancellationToken);
        //放样记录
        IEnumerable<BaseRebarLaroutRecordItemResponse>? _rLaroutRecordItem = null;
        //钢筋放样
        if (request.IsRebar)
        {
            // Lofting records are read only for rebar requests, and their rebar details are filled
            // from the rebars client.
            _rLaroutRecordItem = await App.GetRequiredService<IRebarLaroutRecordService>()
                .GetItemsAsync(_ObjectItems, cancellationToken);
            if (_rLaroutRecordItem.HasVal())
            {
                var _rebarItems = await App.GetRequiredService<IRebarsClient>()
                    .GetRebarPartDetailAsync([.. _rLaroutRecordItem.Select(s => s.MaterialId).Distinct()], cancellationToken);
                if (_rebarItems.HasVal())
                    foreach (var (item, rebar) in from item in _rLaroutRecordItem
                                                  from rebar in _rebarItems!.Where(g => g.MaterialId == item.MaterialId)
                                                  select (item, rebar))
                    {
                        item.Specifications = rebar.Specifications;
                        item.SingleLength = rebar.SingleLength;
                        item.RiceWeight = rebar.RiceWeight;
                    }

            }
        }

        //设置工程量
        foreach (var item in _list)
        {
            // A material without a tree row keeps 0 budget quantity.
            item.Quantity = _items.FirstOrDefault(g => g.ObjectId == item.Id)?.Quantity ?? 0;
            //已使用量
            item.UseQuantity = _quantitys.HasVal() && _quantitys!.Any(g => g.Text2 == item.Id) ?
                _quantitys!.FirstOrDefault(g => g.Text2 == item.Id)!.Value : 0m;
            //检查是否存在放样记录
            item.RebarLoftingItems = request.IsRebar && _rLaroutRecordItem.HasVal() && _rLaroutRecordItem!.Any(g => g.MaterialId == item.Id)
                ? _rLaroutRecordItem!.Where(g => g.MaterialId == item.Id) : [];
        }
        // Each item now holds its budget quantity and its usage, matched on Text2 equal to the
        // material id with 0 when no entry exists. It also holds its lofting records, which are
        // always empty for a non-rebar request.
        return _list;
    }
    #endregion

    #region GetOutMaterialItems
    /// <summary>
    /// 获取指定分部分项下的其它物料列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "GetOutMaterialItems"), DisplayName("获取指定分部分项下的其它物料列表")]
    public async Task<IPagedList<MaterialItemResponse>> GetOutMaterialItemsAsync(PageKeyBudgetRequest request, CancellationToken cancellationToken = default)
    {
        // A null request or a non-positive Id throws D1000.
        if (!request.HasVal() || request.Id <= 0)
            throw Oops.Oh(ErrorCode.D1000);

        // A missing node, or one without a BMMId, yields an empty page that keeps the request's
        // paging.
        var _parentModel = await _repository.GetByIdAsync(request.Id);
        if (!_parentModel.HasVal() || _parentModel!.BMMId <= 0)
            return new PagedList<MaterialItemResponse>() { Items = [], Page = request.Page, PageSize = request.Size, Total = 0 };

        //查询指定类型的物料
        List<long> _items = await _repository.AsQueryable()
            .Where(g => g.ParentId == request.Id && g.Type == BudgetTreeType.Material)
            .WhereIF(request.IsRebar, g => g.MaterialBigType == MaterialBigType.Rebar)
            .WhereIF(!request.IsRebar, g => g.MaterialBigType != MaterialBigType.Rebar && g.MaterialBigType != MaterialBigType.Concrete)
            .WhereIF(!request.Keyword.IsEmpty(), g => SqlFunc.Contains(g.Name, request.Keyword!.Trim()) || SqlFunc.Contains(g.ObjectCode, request.Keyword!.Trim()))
            .Select(s => s.ObjectId).ToListAsync(cancellationToken);

        // Asks the client for a page of materials that are not in the node's material list,
        // filtered by keyword and rebar flag. The keyword also narrows the tree query above, so
        // only node materials matching it are sent as exclusions.
        var _materials = await App.GetRequiredService<IMaterialNameListClient>().GetPageByNotIncludeMaterialsAsync(new()
        {
            MaterialIds = _items,
            IsRebar = request.IsRebar,
            Page = request.Page,
            Size = request.Size,
            Keyword = request.Keyword,
            IsApplyTask = request.IsApplyTask
        }, cancellationToken);
        if (!_materials.HasVal())
            return new PagedList<MaterialItemResponse>() { Items = [], Page = request.Page, PageSize = request.Size, Total = 0 };

        List<MaterialItemResponse> _result = _materials!.Items!.Adapt<List<MaterialItemResponse>>();
        if (request.IsRebar)
        {
            // Lofting records are looked up for the page's materials under the node's BMMId.
            var _rLaroutRecordItem = await App.GetRequiredService<IRebarLaroutRecordService>().GetItemsAsync(
                _result.Select(s => new ValueText<long, long>() { Value = _parentModel.BMMId, Text = s.Id }),
                cancellationToken);
            // Items get RebarLoftingItems only when records exist; otherwise they keep what Adapt
            // set.
            if (_rLaroutRecordItem.HasVal())
            {
                //默认修改原料的信息
                var _rebarItems = await App.GetRequiredService<IRebarsClient>().GetRebarPartDetailAsync([.. _rLaroutRecordItem.Select(s => s.MaterialId).Distinct()], cancellationToken);
                if (_rebarItems.HasVal())
                    foreach (var (item, rebar) in from item in _rLaroutRecordItem
                                                  from rebar in _rebarItems!.Where(g => g.MaterialId == item.MaterialId)
                                                  select (item, rebar))
                    {
                        item.Specifications = rebar.Specifications;
                        item.SingleLength = rebar.SingleLength;
                        item.RiceWeight = rebar.RiceWeight;
                    }

                //检查是否存在放样记录
                foreach (var item in _result)
                    item.RebarLoftingItems = !_rLaroutRecordItem.Any(g => g.MaterialId == item.Id) ? [] :
                        _rLaroutRecordItem.Where(g => g.MaterialId == item.Id);
            }
        }

        // Total is the client's total, not a count of tree rows.
        return new PagedList<MaterialItemResponse>()
        {
            Items = _result,
            Page = request.Page,
            PageSize = request.Size,
            Total = _materials.Total
        };
    }
    #endregion

    /// <summary>
    /// Renames every Department row whose ObjectId equals DepartmentId, across all versions, and
    /// sets Major from the request. It returns true without writing when no such row exists, and
    /// false when the id or name is missing.
    /// </summary>
    [HttpPost, ApiDescriptionSettings(Name = "deparment"), DisplayName("更新指定分部分项的信息")]
    public async Task<bool> SetDeparmentAsync(SetDepartmentInfoRequest request, CancellationToken cancellationToken = default)
    {
        if (!request.HasVal() || request.DepartmentId <= 0 || request.DepartmentName.IsEmpty())
            return false;
        //修改分部分项名称的
        if (!await _repository.IsAnyAsync(g => g.Type == BudgetTreeType.Department && g.ObjectId == request.DepartmentId))
            return true;

        return await _repository.AsUpdateable()
            .SetColumns(it => new BudgetTrees()
            {
                Name = request.DepartmentName!,
                Major = request.Major!,
            })
            .Where(it => it.Type == BudgetTreeType.Department && it.ObjectId == request.DepartmentId)
            .ExecuteCommandAsync(cancellationToken) > 0;
    }
    #endregion

    #region AppBudgetNodeTree
    /// <summary>
    /// APP端获取结构树信息
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "GetAppBudgetTree"), DisplayName("APP端获取结构树信息")]
    public async Task<IEnumerable<AppBudgetNodeTreeResponse>> GetAppBudgetNodeTreeAsync(bool isAll = false, CancellationToken cancellationToken = default)
    {
        // Only the latest non-temporary version is shown.
        BudgetVersion? _version = await GetNewBudgetVersionAsync(cancellationToken);
        if (!_version.HasVal())
            return [];
        //检查是否存在
        List<AppBudgetNodeTreeResponse>? _result = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id && g.Type != BudgetTreeType.Material)
            .WhereIF(!isAll, g => g.IsComplete == false)
            .Select<AppBudgetNodeTreeResponse>().IgnoreColumns(g => g.ObjectId).ToListAsync(cancellationToken);
        // By default only nodes with IsComplete false are returned, and isAll adds the completed
        // ones. Material rows are never included, and ObjectId is left out of the projection.
        if (!_result.HasVal())
            return [];

        // The tree is built from the rows whose ParentId is 0.
        return _result.GetTree<AppBudgetNodeTreeResponse>(0);
    }
    #endregion

    /// <summary>
    /// 获取结构树的钢筋放样统计
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "RebarLaroutRecordStat"), DisplayName("获取结构树的钢筋放样统计")]
    public async Task<IEnumerable<RebarLaroutRecordStatResponse>> GetRebarLaroutRecordStatAsync(CancellationToken cancellationToken)
    {
        BudgetVersion? _version = await GetNewBudgetVersionAsync(cancellationToken);
        if (!_version.HasVal())
            return [];
        // Loads the Rebar rows of the latest version; OverQuantity is filled from usage below.
        List<RebarLaroutRecordStatResponse> _result = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id && g.MaterialBigType == MaterialBigType.Rebar)
            .Select<RebarLaroutRecordStatResponse>()
            .ToListAsync(cancellationToken);
        if (!_result.HasVal())
            return [];

        //查询已使用量
        var _overQuantity = await _repository.AsQueryable()
            .InnerJoin<MonthStatOfMaterials>((t, m) => m.BMMId == t.BMMId && m.MaterialId == t.ObjectId)
            .Where((t, m) => t.BVId == _version!.Id && t.MaterialBigType == MaterialBigType.Rebar)
            .GroupBy((t, m) => t.Id)
            .Select((t, m) => new { Id = t.Id, Quantity = SqlFunc.AggregateSum(m.Quantity) })
            .ToListAsync(cancellationToken);
        // The inner join sums monthly usage per tree row, matching on both BMMId and material id.
        // Rows with no usage are absent from the sums and keep their default OverQuantity.
        if (_overQuantity.HasVal())
        {
            foreach (var item in _result)
            {
                if (_overQuantity.Any(g => g.Id == item.Id))
                    item.OverQuantity = _overQuantity.FirstOrDefault(f => f.Id == item.Id)!.Quantity;
            }
        }
        return _result;
    }

    #region GetMaterialQuantity
    [HttpPost, ApiDescriptionSettings(Name = "GetMaterialQuantity"), DisplayName("APP端获取指定部分、指定物料的工程量和已使用量")]
    public async Task<ValueText<decimal, decimal>?> GetMaterialQuantityAsync(QuantityParamRequest request, CancellationToken cancellationToken)
    {
        // ObjectId here is a BMMId: it matches the tree row's BMMId and is the first argument of
        // the usage sum.
        if (!request.HasVal() || request.ObjectId <= 0 || request.MaterialId <= 0)
            throw Oops.Oh(ErrorCode.D1000);

        BudgetVersion? _version = await GetNewBudgetVersionAsync(cancellationToken);
        // -1/-1 signals that there is no latest version, while 0/0 below signals that no material
        // row matches, so callers can tell the two apart.
        if (!_version.HasVal())
            return new ValueText<decimal, decimal>()
            {
                Value = decimal.MinusOne,
                Text = decimal.MinusOne
            };

        //查询完成度及工程量
        BudgetTrees? _model = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id && g.BMMId == request.ObjectId && g.Type == BudgetTreeType.Material && g.ObjectId == request.MaterialId)
            .FirstAsync(cancellationToken);
        if (!_model.HasVal())
            return new ValueText<decimal, decimal>()
            {
                Value = decimal.Zero,
                Text = decimal.Zero
            };

        // Sums the usage recorded for that BMMId and material.
        var _overQuantity = await App.GetRequiredService<IMonthStatOfMaterialsService>().GetSumQuantityAsync(request.ObjectId, request.MaterialId);
        // Value is the budget quantity and Text the used quantity.
        return new ValueText<decimal, decimal>()
        {
            Value = _model.HasVal() ? _model!.Quantity : 0,
            Text = _overQuantity
        };
    }
    #endregion

    #region 材料统计
    /// <summary>
    /// 重新组装数据对象
    /// </summary>
    /// <param name="startDate"></param>
    /// <param name="request"></param>
    /// <param name="materialRequest"></param>
    /// <returns></returns>
    private List<MaterialStatReportResponse> FullMaterialStatReportAsync(DateTime startDate, IEnumerable<BaseBudgetTreesItemResponse> request, IEnumerable<MonthStatOfMaterials>? materialRequest)
    {
        // ThisYearQuantity uses the server's current year, independent of startDate.
        int _year = DateTime.Now.Year;
        // Creates one report row per tree item, each with one month slot per month from startDate,
        // as built by InitMonthQuantity.
        List<MaterialStatReportResponse> _list = [.. request.Select(s => new MaterialStatReportResponse()
        {
            Id = s.ObjectId,
            MaterialCode = s.ObjectCode,
            MaterialName = s.Name,
            Unit = s.Unit,
            BudgetQuantity = s.Quantity,
            MonthQuantity = InitMonthQuantity(startDate)
        })];

        // Without usage rows, every figure keeps its default.
        if (!materialRequest.HasVal())
            return _list;
        IEnumerable<MonthStatOfMaterials>? _items = null;
        foreach (var item in _list)
        {
            _items = materialRequest!.Where(g => g.MaterialId == item.Id);
            if (_items.HasVal())
            {
                // TotalQuantity sums every usage record of the material, not only those after
                // startDate.
                item.TotalQuantity = _items.Sum(s => s.Quantity);
                item.ThisYearQuantity = _items.Any(g => g.Year == _year) ? _items.Where(g => g.Year == _year).Sum(s => s.Quantity) : 0;
                foreach (var month in item.MonthQuantity)
                {
                    // A month slot matches on the record's Year field and the month of its
                    // StatDate; the day of the slot is ignored.
                    month.Text = _items.Any(g => g.Year == month.Value.Year && g.StatDate.Month == month.Value.Month) ? _items.Where(g => g.Year == month.Value.Year && g.StatDate.Month == month.Value.Month).Sum(s => s.Quantity) : 0;
                }
            }
        }
        return _list;
    }

    private IEnumerable<ValueText<DateTime, decimal>> InitMonthQuantity(DateTime startDate)
    {
        var _list = new List<ValueText<DateTime, decimal>>();
        // Adds one slot per month from startDate to today, each keeping startDate's day. AddMonths
        // clamps to a month's last day, and the result is reused, so a start on the 31st drops to
        // a shorter month's last day and keeps that smaller day afterwards.
        while (startDate.Date <= DateTime.Now.Date)
        {
            _list.Add(new() { Value = startDate });
            startDate = startDate.AddMonths(1);
        }
        // The loop stops only once startDate is past today, so this always adds one more slot
        // after today. A startDate already in the future yields just that one slot.
        if (startDate.Date > DateTime.Now.Date)
            _list.Add(new() { Value = startDate });
        return _list;
    }
    #endregion

    #region private
    /// <summary>
    /// 创建预算暂存版本
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<long> AddBudgetVersionAsync(CancellationToken cancellationToken = default)
    {
        // Inserts a temporary version with SVId 0 and an empty Version, then returns its snowflake
        // id.
        return await _budgetVersionRepository.InsertReturnSnowflakeIdAsync(new()
        {
            SVId = 0,
            Theme = "暂存版本",
            Version = string.Empty,
            IsTemp = true,
        }, cancellationToken);
    }

    /// <summary>
    /// 追加主表映射
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<IEnumerable<BudgetMainMapping>?> AppendBudgetMainMappingAsync(IEnumerable<AppendBudgetTreesRequest> request, CancellationToken cancellationToken = default)
    {
        // Any item with BVId <= 0 gives null, which AppendAsync treats as failure.
        if (request == null || request.Any(g => g.BVId <= 0))
            return null;

        List<long> _parentIds = request.Where(g => g.ParentId > 0 && g.Type != BudgetTreeType.Material)
            .Select(s => s.ParentId).ToList();
        // Loads the stored parents of the non-material items, which are used to derive their
        // Level.
        List<BudgetTrees> _budgetTrees = await _repository.AsQueryable()
            .Where(g => _parentIds.Contains(g.Id)).ToListAsync(cancellationToken);

        // Example: a stored parent at Level 2 gives its new child Level 3. Items whose parent is
        // not stored keep the Level they came with.
        foreach (AppendBudgetTreesRequest item in request.Where(g => g.ParentId > 0 && g.Type != BudgetTreeType.Material))
        {
            if (_budgetTrees.Any(g => g.Id == item.ParentId))
                item.Level = _budgetTrees.First(g => g.Id == item.ParentId).Level + 1;
        }

        // Each DepartmentId+CMId key of the user's project (where reads and inserts go) is stored
        // once, and a row already stored is reused.
        var _mapps = new List<BudgetMainMapping>();
        // Only items without a BMMId produce mapping rows, and duplicates by DepartmentId and CMId
        // within the request collapse to the first.
        foreach (var model in request.Where(g => g.BMMId <= 0).Adapt<List<BudgetMainMapping>>().DistinctBy(m => (m.DepartmentId, m.CMId)))
        {
            var _stored = await _mainMappRepository.AsQueryable().Where(x => x.DepartmentId == model.DepartmentId && x.CMId == model.CMId).FirstAsync(cancellationToken);
            if (_stored == null)
                await _mainMappRepository.InsertAsync(model, cancellationToken);
            // The returned list holds stored rows where they exist and the newly inserted models
            // otherwise.
            _mapps.Add(_stored ?? model);
        }
        return _mapps;
    }

    /// <summary>
    /// 追加主表映射
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<bool> AddBudgetMainMappingAsync(List<BudgetMainMapping> request, CancellationToken cancellationToken = default)
    {
        // Inserts all mapping rows in one call and returns the repository's result.
        return await _mainMappRepository.InsertRangeAsync(request, cancellationToken);
    }

    /// <summary>
    /// 构建Id和ParentId
    /// </summary>
    /// <param name="request"></param>
    /// <param name="bvId"></param>
    /// <param name="rootId"></param>
    private void YitIdOrParentId(List<BudgetTrees> request, long bvId, long rootId = 0)
    {
        // Rows are grouped by their current ParentId, so the walk can find children by the old ids
        // before those ids change.
        var mapping = request.ToLookup(g => g.ParentId);
        BuildIdOrParentIdRecursive(mapping, bvId, rootId, 0);
    }

    private void BuildIdOrParentIdRecursive(ILookup<long, BudgetTrees> lookup, long bvId, long parentId = 0, long newParentId = 0)
    {
        // lookup[parentId] is evaluated once when the loop starts, so overwriting parentId inside
        // the loop does not change which nodes are visited.
        foreach (var node in lookup[parentId])
        {
            // The old Id is saved before it is replaced, because the node's children are grouped
            // under it.
            parentId = node.Id;
            node.Id = YitIdHelper.NextId();
            node.BVId = bvId;
            // Children take the parent's new Id. Example: old node 10 under root 0 gets new id A
            // with ParentId 0, and its old child 20 gets new id B with ParentId A.
            node.ParentId = newParentId;

            BuildIdOrParentIdRecursive(lookup, bvId, parentId, node.Id);
        }
    }
    #endregion

    #region Create
    /// <summary>
    /// 新增预算结构树
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "Create"), DisplayName("新增预算结构树"), UnitOfWork]
    public async Task<bool> CreateAsync(BaseAppendBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        // A null request, or one with no trees, throws D1000.
        if (!request.HasVal() || !request.Trees.HasVal())
            throw Oops.Oh(ErrorCode.D1000);

        // The version service returns the version id in Item1 and a flag in Item2. When the flag
        // is set, the version's existing rows are deleted first so that the new tree replaces
        // them.
        var _version = await App.GetRequiredService<IBudgetVersionService>().BudgetVersionAsync(request, cancellationToken);
        if (!_version.HasVal() || _version.Item1 <= 0)
            return false;

        // A failed delete stops the call before any insert; a version with no rows skips the
        // delete.
        if (_version.Item2 && await _repository.IsAnyAsync(g => g.BVId == _version.Item1, cancellationToken) &&
            !await _repository.DeleteAsync(g => g.BVId == _version.Item1, cancellationToken))
            return false;

        #region 新增预算结构树

        var _trees = TreeAnalysisHelper.AnalysisTree(request.Trees, null);
        if (!_trees.HasVal() || !_trees.Item1.HasVal())
            return false;

        // The list is built once and reordered lazily, so the changes below reach the insert. Sort
        // is not assigned here and stays whatever the analysed items carry.
        var _items = _trees.Item1!.Adapt<List<BudgetTrees>>()
            .OrderBy(o => o.ParentId);

        foreach (var item in _items)
        {
            item.BVId = _version.Item1;
            // When the request names a Version, the rows are locked against
            // DelBudgetTreeNodeAsync; otherwise IsCanDeleted keeps its mapped value.
            if (!request.Version.IsEmpty())
                item.IsCanDeleted = false;
        }
        if (!await _repository.InsertRangeAsync(_items.ToList(), cancellationToken))
            return false;

        // With no department nodes, nothing is published and the call succeeds.
        if (!_items.Any(g => g.Type == BudgetTreeType.Department))
            return true;

        // Publishes the number of nodes per department for the user's project. Example: department
        // rows with ObjectId 11, 11 and 12 give [(11, 2), (12, 1)].
        await MessageCenter.PublishAsync("PushDepartmentUseNum", new DepartmentUseNumRequest()
        {
            IsAdd = true,
            ProjectId = _userManager.ProjectId,
            UseNum = _items.Where(g => g.Type == BudgetTreeType.Department)
            .GroupBy(g => g.ObjectId, (key, items) => new ValueText<long, int>() { Value = key, Text = items.Count() }).ToList()
        }, cancellationToken);
        #endregion

        return true;
    }
    #endregion

    #region EngineerTree
    /// <summary>
    /// 获取工程预算清单列表
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "EngineerTree"), DisplayName("获取工程预算清单列表")]
    public async Task<IEnumerable<BudgetNodeTreeResponse>> GetEngineerTreeAsync(CancellationToken cancellationToken)
    {
        BudgetVersion? _version = await GetNewBudgetVersionAsync(cancellationToken);
        if (!_version.HasVal())
            return [];
        // Returns every row of the latest version, materials included, as a nested tree from
        // ParentId 0.
        List<BudgetNodeTreeResponse> _result = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id)
            .Select<BudgetNodeTreeResponse>()
            .ToListAsync(cancellationToken);
        if (!_result.HasVal())
            return [];

        return _result.GetTree<BudgetNodeTreeResponse>(0);
    }
    #endregion

    #region Update
    /// <summary>
    /// 更新分部分项的完成工程量
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "SetDepartment"), DisplayName("修改指定分部分项的完成工程量/完成状态")]
    public async Task<bool> SetDepartmentAsync(SetBaseDepartmentRequest request, CancellationToken cancellationToken = default)
    {
        // request.Id is a version id here, and each department entry needs a positive Id, or D1000
        // is thrown.
        if (!request.HasVal() || request.Id <= 0 || !request.Departments.HasVal() || request.Departments!.Any(g => g.Id <= 0))
            throw Oops.Oh(ErrorCode.D1000);

        long _bvid = request.Id;
        //先查询下是否存在工程数据
        List<BudgetTrees> _budgetTrees = await _repository.AsQueryable()
            .Where(g => g.BVId == _bvid)
            .ToListAsync(cancellationToken);
        // Returns false when the version has no rows.
        if (!_budgetTrees.HasVal())
            return false;

        // Only the Temp columns change; the committed CompleteQuantity and IsComplete stay as they
        // are until SetCopyDataAsync copies the values over.
        foreach (var (item, item2) in from item in _budgetTrees
                                      from item2 in request.Departments!.Where(g => g.Id == item.Id)
                                      select (item, item2))
        {
            item.TempCompleteQuantity = item2.CompleteQuantity;
            item.IsTempComplete = item2.IsComplete;
        }

        // Every row of the version is sent, unmatched ones with their current temp values, but
        // only the two temp columns are written. The result is true when any row was affected.
        return await _repository.AsUpdateable(_budgetTrees)
            .UpdateColumns(it => new { it.TempCompleteQuantity, it.IsTempComplete })
            .ExecuteCommandAsync(cancellationToken) > 0;
    }

    /// <summary>
    /// 验证是否存在暂存数据
    /// </summary>
    /// <param name="bvId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "ExistsTempData"), DisplayName("验证是否存在暂存数据")]
    public async Task<int> ExistsTempDataAsync(long bvId, CancellationToken cancellationToken = default)
    {
        // A non-positive version id throws D1000.
        if (bvId <= 0)
            throw Oops.Oh(ErrorCode.D1000);

        // Returns 1 when any non-material row of the version has staged values that differ from
        // the committed ones, and 0 otherwise.
        return await _repository.IsAnyAsync(g => g.BVId == bvId && g.Type != BudgetTreeType.Material
            && (g.CompleteQuantity != g.TempCompleteQuantity || g.IsComplete != g.IsTempComplete), cancellationToken).ConfigureAwait(false) ? 1 : 0;
    }

    /// <summary>
    /// 复制暂存数据
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "CopyData"), DisplayName("验证是否存在暂存数据")]
    public async Task<bool> SetCopyDataAsync([FromBody] KeyValuePair<long, bool> request, CancellationToken cancellationToken = default)
    {
        // Key is the version id, and a non-positive key throws D1000.
        if (!request.HasVal() || request.Key <= 0)
            throw Oops.Oh(ErrorCode.D1000);

        // When Value is true, the staged columns are committed into CompleteQuantity and
        // IsComplete.
        if (request.Value)
            return await _repository.AsUpdateable()
                .SetColumns(g => new BudgetTrees()
                {
                    CompleteQuantity = g.TempCompleteQuantity,
                    IsComplete = g.IsTempComplete
                })
                .Where(it => it.Type != BudgetTreeType.Material && it.BVId == request.Key)
                .ExecuteCommandAsync(cancellationToken) > 0;

        // When Value is false, staged edits are discarded by copying the committed values back
        // into the Temp columns. Both branches skip Material rows and return false when no row is
        // updated.
        return await _repository.AsUpdateable()
            .SetColumns(g => new BudgetTrees()
            {
                TempCompleteQuantity = g.CompleteQuantity,
                IsTempComplete = g.IsComplete
            })
            .Where(it => it.Type != BudgetTreeType.Material && it.BVId == request.Key)
            .ExecuteCommandAsync(cancellationToken) > 0;
    }
    #endregion

    #region export
    /// <summary>
    /// 导出分部分项清单
    /// </summary>
    /// <param name="bvId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpGet, ApiDescriptionSettings(Name = "Export"), DisplayName("导出分部分项清单")]
    public async Task<FileResult> ExportBudgetNodeAsync(long bvId, CancellationToken cancellationToken)
    {
        // The left join yields one row per matching MonthStatOfMaterials record; the rows of a node
        // are merged below into one, whose TotalConsumeQuantity is the sum of its records.
        List<BudgetNodeExcelResponse>? _result = await _repository.AsQueryable()
            .LeftJoin<MonthStatOfMaterials>((b, m) => m.BMMId == b.BMMId && m.MaterialId == b.ObjectId)
            .Where(b => b.BVId == bvId)
            .OrderBy(b => new { b.ParentId, b.Sort })
            .Select((b, m) => new BudgetNodeExcelResponse
            {
                Id = b.Id,
                ParentId = b.ParentId,
                Name = b.Name,
                Type = b.Type,
                Category = b.Category,
                Quantity = b.Quantity,
                Unit = b.Unit,
                Sort = b.Sort,
                CompleteQuantity = b.CompleteQuantity,
                IsComplete = b.IsComplete,
                Remark = b.Remark,
                TotalConsumeQuantity = m.Quantity //累计消耗量
            })
            .ToListAsync(cancellationToken);
        // An export with no rows throws D5 instead of producing an empty file.
        if (!_result.HasVal())
            throw Oops.Oh(ErrorCode.D5);
        // GroupBy keeps the order in which ids first appear, so the ParentId-then-Sort ordering
        // survives. Example: a node with usage rows of 4 and 6 becomes one row with 10.
        _result = [.. _result!.GroupBy(g => g.Id).Select(g => { var row = g.First(); row.TotalConsumeQuantity = g.Sum(s => s.TotalConsumeQuantity); return row; })];

        // Serial numbers are assigned after merging, so each node appears once in the lookup.
        AssemblySerialNumberAsync(_result!);

        // The merged, numbered rows are written into the returned file.
        return Excel(_result!, null, "");
    }
    #endregion

    #region SyncMaterial
    /// <summary>
    /// 反向追加物料信息
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "SyncMaterial"), DisplayName("反向追加物料信息"), NonAction]
    public async Task<bool> SyncMaterialAsync(SyncMaterialRequest request, CancellationToken cancellationToken = default)
    {
        // The version is resolved for the ProjectId in the request, not for the caller's project.
        BudgetVersion? _version = await GetNewBudgetVersionAsync(request.ProjectId, cancellationToken);
        if (!_version.HasVal())
            return false;

        // A material already under that BMMId in the version returns true without writing, so
        // repeated calls add it only once.
        if (await _repository.IsAnyAsync(g => g.BVId == _version!.Id && g.Type == BudgetTreeType.Material
            && g.BMMId == request.BMMId && g.ObjectId == request.MaterialId, cancellationToken).ConfigureAwait(false))
            return true;
        //查询父级
        BudgetTrees? _parentModel = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id && g.Type != BudgetTreeType.Material
                && g.BMMId == request.BMMId).FirstAsync(cancellationToken).ConfigureAwait(false);
        // The parent is the first non-material row of the version with the same BMMId; without
        // one, nothing is added.
        if (!_parentModel.HasVal())
            return false;
        // Sort continues after the parent's existing children. Example: 4 children give the new
        // row Sort 5.
        int sort = await _repository.CountAsync(g => g.BVId == _version!.Id && g.ParentId == _parentModel!.Id,
            cancellationToken).ConfigureAwait(false);
        //添加工程结构下的物料数据
        return await _repository.InsertAsync(new BudgetTrees()
        {
            BVId = _version!.Id,
            BMMId = _parentModel!.BMMId,
            ParentId = _parentModel!.Id,
            Name = request.MaterialName,
            Type = BudgetTreeType.Material,
            CategoryId = request.CategoryId.HasVal() ? JsonConvert.SerializeObject(request.CategoryId) : string.Empty,
            Unit = request.Unit,
            Level = _parentModel!.Level + 1,
            ObjectId = request.MaterialId,
            ObjectCode = request.MaterialCode,
            MaterialBigType = request.MaterialBigType,
            IsCanDeleted = false,
            Sort = sort + 1,
            Remark = "反向新增物料数据",
        }, cancellationToken).ConfigureAwait(false);
    }
    #endregion

    #region GetCostStructure
    /// <summary>
    /// 获取指定物料的预算量和结构目录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost, ApiDescriptionSettings(Name = "GetCostStructure"), DisplayName("获取指定物料的预算量和结构目录")]
    public async Task<ValueText<BudgetTreesResponse, string>?> GetCostStructureAsync(BaseSyncMaterialRequest request, CancellationToken cancellationToken = default)
    {
        // Returns null when there is no version, no matching material row, a non-positive budget
        // quantity, or a row that sits at the root.
        BudgetVersion? _version = await GetNewBudgetVersionAsync(request.ProjectId, cancellationToken);
        if (!_version.HasVal())
            return null;
        BudgetTreesResponse? _model = await _repository.AsQueryable()
            .Where(g => g.BVId == _version!.Id && g.Type == BudgetTreeType.Material
            && g.BMMId == request.BMMId && g.ObjectId == request.MaterialId)
            .Select(g => new BudgetTreesResponse()
            {
                Id = g.Id,
                ParentId = g.ParentId,
                Name = g.Name,
                Quantity = g.Quantity
            }).FirstAsync(cancellationToken).ConfigureAwait(false);
        if (!_model.HasVal() || _model!.Quantity <= 0 || _model.ParentId <= 0)
            return null;
        // Reads the node at ParentId together with its ancestors. Roots with ParentId 0 are left
        // out, and the rest are joined by "/" in Level order. Example: a material under C, with C
        // under B and B under root A, gives "B/C".
        List<BudgetTrees>? _parentList = await _repository.AsQueryable()
            .ToParentListAsync(g => g.ParentId, _model.ParentId);
        return new ValueText<BudgetTreesResponse, string>()
        {
            Value = _model,
            Text = _parentList.HasVal() ? string.Join("/", _parentList!.Where(g => g.ParentId > 0)
            .OrderBy(o => o.Level).Select(g => g.Name)) ?? "" : string.Empty,
        };
    }
    #endregion

    #region private 处理有最新变更的结构树
    /// <summary>
    /// Runs synchronously despite the Async suffix. It fills SerialNumber in place on the rows that
    /// are exported or reported.
    /// </summary>
    private void AssemblySerialNumberAsync(IEnumerable<SerialNumberNodeResponse> request, long rootId = 0)
    {
        // Numbering starts at rootId; with the default 0, each top-level node gets "1".
        BuildSerialNumberRecursive(request.ToLookup(g => g.ParentId), rootId);
    }

    private static void BuildSerialNumberRecursive(ILookup<long, SerialNumberNodeResponse> lookup, long parentId = 0, string sort = "1")
    {
        foreach (SerialNumberNodeResponse node in lookup[parentId])
        {
            // Top-level nodes all get the passed sort, which is "1" at the start, while deeper
            // nodes append their own Sort. Example: a child with Sort 2 under a root gets "1-2",
            // and its child with Sort 3 gets "1-2-3".
            node.SerialNumber = parentId == 0 ? sort : $"{sort}-{node.Sort}";
            BuildSerialNumberRecursive(lookup, node.Id, node.SerialNumber);
        }
    }
    #endregion

    #region 处理当前最新一次的预算版本数据
    /// <summary>
    /// 获取最新的预算
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<BudgetVersion> GetNewBudgetVersionAsync(CancellationToken cancellationToken = default)
    {
        // "Latest" means the non-temporary version with the greatest ModifyTime. No project filter
        // is applied here, unlike the overload below: within a request the repository reads only the
        // signed-in user's project. It returns null when no such version exists.
        return await _budgetVersionRepository.AsQueryable()
            .Where(g => !g.IsTemp)
            .OrderByDescending(g => g.ModifyTime)
            .FirstAsync(cancellationToken);
    }

    /// <summary>
    /// Applies the same "latest" rule restricted to one ProjectId, for the calls whose request
    /// carries the project.
    /// </summary>
    private async Task<BudgetVersion> GetNewBudgetVersionAsync(long projectId, CancellationToken cancellationToken = default)
    {
        return await _budgetVersionRepository.AsQueryable()
            .Where(g => !g.IsTemp && g.ProjectId == projectId)
            .OrderByDescending(g => g.ModifyTime)
            .FirstAsync(cancellationToken);
    }
    #endregion

    #region Public Action
    /// <summary>
    /// 获取预算清单分页列表
    /// </summary>
    /// <param name="request">分页查询基础参数</param>
    /// <param name="cancellationToken"></param>
    /// <returns>分页实体列表</returns>
    [HttpPost, ApiDescriptionSettings(Name = "page"), DisplayName("获取预算清单分页列表")]
    public virtual async Task<IPagedList<BudgetTreesItemResponse>> PageAsync(PageBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        // Pages over the rows of all versions using the request's ordering.
        return await _repository.AsQueryable().OrderBuilder(request)
            .ToPagedListAsync<BudgetTrees, BudgetTreesItemResponse>(request, cancellationToken);
    }

    /// <summary>
    /// 获取预算清单列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>实体列表</returns>
    [HttpPost, ApiDescriptionSettings(Name = "list"), DisplayName("获取预算清单列表")]
    public virtual async Task<IEnumerable<BudgetTreesItemResponse>> GetListAsync(ListBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        // Returns rows of every version, newest ModifyTime first.
        return await _repository.AsQueryable().OrderByDescending(x => x.ModifyTime).Select<BudgetTreesItemResponse>()
                                .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// 获取单条预算清单对象实例
    /// </summary>
    /// <param name="request">业务主键模型</param>
    /// <param name="cancellationToken"></param>
    /// <returns>BudgetTreesResponse</returns>
    [HttpGet, ApiDescriptionSettings(Name = "Get"), DisplayName("获取单条预算清单对象实例")]
    public virtual Task<BudgetTreesResponse> GetAsync([FromQuery] KeyBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);
        // Yields null when no row has the Id.
        return _repository.AsQueryable().Where(x => x.Id == request.Id).Select<BudgetTreesResponse>()
            .FirstAsync(cancellationToken);
    }

    /// <summary>
    /// 设置预算清单
    /// </summary>
    /// <param name="request">数据对象请求参数</param>
    /// <param name="cancellationToken"></param>
    /// <returns>成功返回true 失败返回false</returns>
    [HttpPost, ApiDescriptionSettings(Name = "Set"), DisplayName("设置预算清单")]
    public virtual async Task<bool> SetAsync(SetBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        // Works as an upsert: a positive Id that exists is updated, and anything else is inserted,
        // including a positive Id that matches no row.
        var isUpdated = false;
        if (request.Id > 0)
            isUpdated = await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken);

        if (isUpdated)
            isUpdated = await UpdateAsync(request, cancellationToken);
        else
            isUpdated = (await AddAsync(request, cancellationToken)).Item1;
        return isUpdated;
    }

    /// <summary>
    /// 同步预算清单
    /// </summary>
    /// <param name="request">数据对象请求参数</param>
    /// <param name="cancellationToken"></param>
    /// <returns>成功返回true 失败返回false</returns>
    [NonAction, DisplayName("同步预算清单")]
    public virtual async Task<bool> SyncAsync(SyncRequest<SetBudgetTreesRequest> request, CancellationToken cancellationToken = default)
    {
        //返回同步结果
        var _syncResult = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);

        // The result starts as a failure, so a delete message without a BusinessId, or an
        // add/update message without Data, ends as failure and publishes nothing.
        if (request.IsDeleted && request.BusinessId > 0) //被删除且当前系统中存在
        {
            // DeleteAsync throws D5 when the row is already gone, so that case leaves this method
            // with an exception instead of a failure result.
            _syncResult = (await DeleteAsync(new KeyBudgetTreesRequest() { Id = request.BusinessId },
                cancellationToken) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                    : SyncResult.Fail(request.TableName, request.Id, request.BusinessId));
        }
        else if (!request.IsDeleted && request.Data.HasVal())
        {
            // A BusinessId overrides the incoming Data.Id so that the update targets the local
            // row.
            if (request.BusinessId > 0) //指定更新当前系统下的数据
                request.Data!.Id = request.BusinessId;

            var isUpdated = request.Data!.Id > 0;
            if (isUpdated)
                isUpdated = await _repository.IsAnyAsync(x => x.Id == request.Data.Id, cancellationToken);

            if (isUpdated)
            {
                request.BusinessId = request.Data.Id;

                _syncResult = await UpdateAsync(request.Data, cancellationToken)
                               ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                               : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
            else
            {
                var _result = await AddAsync(request.Data, cancellationToken);
                // After an insert, BusinessId becomes the new local id, so the published result
                // reports it.
                if (_result.Item1)
                    request.BusinessId = _result.Item2;

                _syncResult = _result.Item1
                               ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                               : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
        }

        // Only results whose SyncStatus is DONE are published, and only when a ResultEventId is
        // given; true means a result was published.
        if (_syncResult != null && _syncResult.SyncStatus == SyncStatus.DONE && !string.IsNullOrWhiteSpace(request.ResultEventId))
        {
            await MessageCenter.PublishSyncResultAsync(request.ResultEventId, _syncResult, cancellationToken);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 删除预算清单
    /// </summary>
    /// <param name="request">业务主键模型</param>
    /// <param name="cancellationToken"></param>
    /// <returns>成功返回true 失败返回false</returns>
    [HttpDelete, ApiDescriptionSettings(Name = "Delete"), DisplayName("删除预算清单")]
    public virtual async Task<bool> DeleteAsync([FromQuery] KeyBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        // Deletes a single row by Id, and a missing row throws D5. Rows beneath it are not touched
        // here.
        if (!await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken))
            throw Oops.Oh(ErrorCode.D5);

        return await _repository.DeleteAsync(x => x.Id == request.Id, cancellationToken);
    }
    #endregion

    #region Local
    private async Task<(bool, long)> AddAsync(SetBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);
        // Adapt copies the request onto a new entity, including its Id.
        var entity = request.Adapt<BudgetTrees>();

        var result = false;
        if (entity.HasVal())
        {
            // Success needs both a true insert result and a positive Id on the entity afterwards.
            // That Id is returned with it, and 0 otherwise.
            if (await _repository.InsertAsync(entity, cancellationToken))
                result = entity.Id > 0;
        }
        return (result, result ? entity.Id : 0);
    }

    private async Task<bool> UpdateAsync(SetBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);
#pragma warning disable CS8604 // 引用类型参数可能为 null。
        var entity = request.Adapt<BudgetTrees>();
#pragma warning restore CS8604 // 引用类型参数可能为 null。

        var result = false;
        if (entity.HasVal())
        {
            // Null properties are left out of the update, but default values such as 0 or false
            // and the time columns are written, so a request field left at 0 overwrites the stored
            // value. The result is true when a row changed.
            result = await _repository.AsUpdateable(entity).IgnoreColumns(ignoreAllNullColumns: true, ignoreAllDefaultValue: false, ignoreAllTimeColumns: false).ExecuteCommandAsync(cancellationToken) > 0;
        }
        return result;
    }
    #endregion
}
