/*
 * Stores and serves budget mapping rows, each identified by its Id and, for set and sync, by the
 * pair CMId plus DepartmentId. SetAsync and SyncAsync first resolve the target row, by that pair
 * or by Id, and then send the request to the private UpdateAsync or AddAsync. Both of those refuse
 * a pair that another row already holds. SyncAsync also handles deletes and publishes a result
 * event only after a successful change. CreateOrGetAsync reuses or inserts rows keyed by
 * ProjectId, DepartmentId and CMId, and is called from code rather than exposed as an endpoint.
 */
using System.Data;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Dynamic;
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using RenneVik.Enums;
using Furion;
using Furion.FriendlyException;
using Furion.DynamicApiController;
using Furion.DependencyInjection;
using SqlSugar;
using RenneVik.Request;
using RenneVik.Response;
using RenneVik.HardCost;
using RenneVik.IDS;
using RenneVik.CAP;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.HardCost.DataEntity;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Response;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RenneVik.HardCost.Service;

/// <summary>
/// BudgetMainMapping服务类
/// </summary>
[Description("BudgetMainMapping服务类")]
[DisplayName("BudgetMainMapping服务类")]
[ApiDescriptionSettings(Tag.HardCost,Module ="hardcost")]
public class BudgetMainMappingService : IBudgetMainMappingService
{
    private readonly IServiceProvider _provider;
    private readonly ISqlSugarRepository<BudgetMainMapping> _repository;

    /// <summary>
    /// NonAction keeps this method out of the generated API, so only code can call it.
    /// </summary>
    [DisplayName("创建并返回预算结构关联数据")]
    [NonAction]
    public async Task<IEnumerable<ValueText<long, long>>> CreateOrGetAsync(IEnumerable<BaseBudgetTreesRequest> request, CancellationToken cancellationToken = default)
    {
        // Each mapping row of the node list is stored once: a row whose ProjectId, DepartmentId and
        // CMId are already stored is reused. Returns each row's DepartmentId with its Id.
        var result = new List<ValueText<long, long>>();
        // DistinctBy keeps the first model for each triple. Two nodes sharing ProjectId 1,
        // DepartmentId 2 and CMId 3 therefore cost one lookup, one possible insert and one result
        // entry.
        foreach (var model in Extensions.BudgetMainMappingProcessor.GeneratePaths(request).DistinctBy(m => (m.ProjectId, m.DepartmentId, m.CMId)))
        {
            // The query reads the Id column only. An id of 0 is treated as no stored match.
            var id = await _repository.AsQueryable().Where(x => x.ProjectId == model.ProjectId && x.DepartmentId == model.DepartmentId && x.CMId == model.CMId)
                .Select(x => x.Id).FirstAsync(cancellationToken);
            // The insert runs only when the lookup found nothing. If that insert fails, id stays 0
            // and the entry is still returned with 0 as its Id.
            if (id == 0 && await _repository.InsertAsync(model, cancellationToken))
                id = model.Id;
            result.Add(new ValueText<long, long> { Value = model.DepartmentId, Text = id });
        }
        return result;
    }

    /// <summary>
    /// Both dependencies come from the container.
    /// </summary>
    public BudgetMainMappingService(IServiceProvider provider,
        ISqlSugarRepository<BudgetMainMapping> repository)
    {
        _provider = provider;
        _repository = repository;
    }

    /// <summary>
    /// 获取BudgetMainMapping分页列表
    /// </summary> 
    /// <param name="request"></param> 
    /// <returns></returns>
    [DisplayName("获取BudgetMainMapping分页列表")]
    [ApiDescriptionSettings(Name = "page")]
    [HttpPost]
    public virtual async Task<IPagedList<BudgetMainMappingItemResponse>> PageAsync(PageBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        // The ordering taken from the request is applied before paging. Paged entities are mapped
        // to item responses.
        return await _repository.AsQueryable()
              .OrderBuilder(request)
              .ToPagedListAsync<BudgetMainMapping, BudgetMainMappingItemResponse>(request, cancellationToken);
    }

    /// <summary>
    /// 获取BudgetMainMapping列表
    /// </summary> 
    /// <param name="request"></param>  
    /// <returns></returns>
    [DisplayName("获取BudgetMainMapping列表")]
    [ApiDescriptionSettings(Name = "list")]
    [HttpPost]
    public virtual async Task<IEnumerable<BudgetMainMappingItemResponse>> GetListAsync(ListBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        // Select<T> maps the selected columns onto the response type by matching names.
        return await _repository.AsQueryable()
                            .Select<BudgetMainMappingItemResponse>()
                            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// 获取单条BudgetMainMapping对象实例
    /// </summary> 
    /// <param name="request"></param>  
    /// <returns></returns>
    [DisplayName("获取单条BudgetMainMapping对象实例")]
    [ApiDescriptionSettings(Name = "Get")]
    [HttpGet]
    public virtual Task<BudgetMainMappingResponse> GetAsync([FromQuery] KeyBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        // When no row has the given Id, the result is null rather than an error.
        return _repository.AsQueryable().Where(x => x.Id == request.Id).Select<BudgetMainMappingResponse>().FirstAsync(cancellationToken);
    }

    /// <summary>
    /// 设置BudgetMainMapping
    /// </summary> 
    /// <param name="request"></param> 
    /// <returns></returns>
    [DisplayName("设置BudgetMainMapping")]
    [ApiDescriptionSettings(Name = "Set")]
    [HttpPost]
    public virtual async Task<bool> SetAsync(SetBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        var flag = false;
        // A request with no Id is matched to a stored row by its pair. For example, Id 0 with CMId
        // 5 and DepartmentId 9 that matches row 42 becomes an update of 42. If nothing matches, Id
        // stays 0.
        if (request.Id == 0 &&  request.CMId.HasVal() && request.DepartmentId.HasVal())
        {
            request.Id = await _repository.AsQueryable().Where(x => x.CMId == request.CMId && x.DepartmentId == request.DepartmentId).Select(x => x.Id).FirstAsync(cancellationToken);

        }

        // Only a positive Id that still exists counts as an update. Any other request is sent to
        // AddAsync.
        var hasId = request.Id > 0 && await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken);
        if (hasId)
        {
            flag = await UpdateAsync(request, cancellationToken);
        }
        else
        {
            // Only the success flag is returned; the new row's Id is dropped.
            flag = (await AddAsync(request, cancellationToken)).Item1;
        }
        return flag;
    }

    [NonAction]
    [DisplayName("同步BudgetMainMapping")]
    public virtual async Task<bool> SyncAsync(SyncRequest<SetBudgetMainMappingRequest> request, CancellationToken cancellationToken = default)
    {
        // The result starts as a failure, so any case that no branch handles ends in false and
        // publishes nothing.
        var res = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        // A delete needs a positive BusinessId; a deleted flag with BusinessId 0 stays failed.
        if (request.IsDeleted && request.BusinessId > 0)
        {
            //删除
            res = await DeleteAsync(new KeyBudgetMainMappingRequest { Id = request.BusinessId }, cancellationToken) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        }
        else if (!request.IsDeleted && request.Data.HasVal())
        {
            //新增或修改
            if (request.BusinessId > 0)
            {
                // A positive BusinessId names the row to change and overrides any Id in Data.
                request.Data.Id = request.BusinessId;
            }
            // A stored row with the same pair takes priority over BusinessId. For example,
            // BusinessId 7 whose pair belongs to row 12 ends with Data.Id and BusinessId both set
            // to 12.
            if (request.Data.CMId.HasVal() && request.Data.DepartmentId.HasVal() && await _repository.IsAnyAsync(x => x.CMId == request.Data.CMId && x.DepartmentId == request.Data.DepartmentId, cancellationToken))
            {
                request.Data.Id = await _repository.AsQueryable().Where(x => x.CMId == request.Data.CMId && x.DepartmentId == request.Data.DepartmentId).Select(x => x.Id).FirstAsync(cancellationToken);
                if (request.Data.Id > 0 )
                {
                    request.BusinessId = request.Data.Id;
                }
            }
            // If the resolved Id is missing from the table, the data is inserted as a new row
            // instead.
            var hasId = request.Data.Id > 0 && await _repository.IsAnyAsync(x => x.Id == request.Data.Id, cancellationToken);
            if (hasId)
            {
                request.BusinessId = request.Data.Id;
                // The published result carries the Id of the row that was updated.
                res = await UpdateAsync(request.Data, cancellationToken) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
            else
            {
                var rr = await AddAsync(request.Data, cancellationToken);
                if (rr.Item1)
                {
                    // After a successful insert, BusinessId becomes the new row's Id, so the
                    // published result points at the new row.
                    request.BusinessId = rr.Item2;
                }
                res = rr.Item1 ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
        }
        // True is returned only when an event is published. A successful change with a blank
        // ResultEventId still returns false.
        if (res.HasVal() && res.SyncStatus == Enums.SyncStatus.Success && !string.IsNullOrWhiteSpace(request.ResultEventId))
        {
            //发送消息 
            await MessageCenter.PublishSyncResultAsync(request.ResultEventId, res, cancellationToken);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 删除BudgetMainMapping
    /// </summary> 
    /// <param name="request"></param> 
    /// <returns></returns>
    [DisplayName("删除BudgetMainMapping")]
    [ApiDescriptionSettings(Name = "Delete")]
    [HttpDelete]
    public virtual async Task<bool> DeleteAsync([FromQuery] KeyBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        // A missing Id throws D1005 instead of returning false. Inside SyncAsync that exception is
        // not caught, so it reaches the caller.
        var hasId = await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken);
        if (!hasId)
            throw Oops.Oh(ErrorCode.D1005);

        return await _repository.DeleteAsync(x => x.Id == request.Id, cancellationToken);
    }

    private async Task<(bool, long)> AddAsync(SetBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        // Any existing row with the same pair blocks the insert with D1009.
        var hasName = await _repository.IsAnyAsync(x => x.CMId == request.CMId && x.DepartmentId == request.DepartmentId, cancellationToken);
        if (hasName)
            throw Oops.Oh(ErrorCode.D1009);
        var model = request.Adapt<BudgetMainMapping>();
        var res = false;
        if (model.HasVal())
        {
            if (await _repository.InsertAsync(model, cancellationToken))
            {
                // Success also needs the model's Id to be positive after the insert, and the
                // caller uses that Id.
                res = model.Id > 0;
            }
        }
        // On failure the result is (false, 0).
        return (res, res ? model.Id : 0);
    }

    private async Task<bool> UpdateAsync(SetBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw Oops.Oh(ErrorCode.D1000);

        // The row being updated is excluded from the check, so it can keep its own pair.
        var hasName = await _repository.IsAnyAsync(x => x.CMId == request.CMId && x.DepartmentId == request.DepartmentId && x.Id != request.Id, cancellationToken);
        if (hasName)
            throw Oops.Oh(ErrorCode.D1009);

        var model = request.Adapt<BudgetMainMapping>();
        var res = false;
        if (model.HasVal())
        {
            // ignoreAllNullColumns leaves null properties out of the update, so their stored
            // values stay unchanged. If no row has the Id, zero rows are affected and the result
            // is false.
            res = await _repository.AsUpdateable(model).IgnoreColumns(ignoreAllNullColumns: true).ExecuteCommandAsync(cancellationToken) > 0;
        }
        return res;
    }
}
