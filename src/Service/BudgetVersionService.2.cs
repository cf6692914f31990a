/*
 * Exposes the budget version table through paged and full listing, lookup by key, create-or-update
 * and delete endpoints, plus a non-action handler for replicated change messages. SetAsync and
 * SyncAsync both choose between the private AddAsync and UpdateAsync by checking whether a row
 * with the target Id exists. Because of that check, a positive Id that matches no row is inserted
 * rather than rejected. All reads and writes go through the shared _repository field, and
 * SyncAsync replies to the message center only after a successful operation.
 */
using System.ComponentModel;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using RenneVik.Service;
using RenneVik.HardCost.DataEntity;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Response;
using RenneVik.DataAccess.SqlSugar;
using SqlSugar;
using Furion.FriendlyException;
using System.Threading;
using RenneVik.CAP;
using RenneVik.Request;
using RenneVik.Enums;
using Furion.DynamicApiController;
using Mapster;

namespace RenneVik.HardCost.Service;

/// <summary>
/// 材料预算版本管理服务类
/// </summary>
public partial class BudgetVersionService : IBudgetVersionService
{
    #region 公有方法
    /// <summary>
    /// 获取材料预算版本管理分页列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [HttpPost]
    [ApiDescriptionSettings(Name = "page")]
    [DisplayName("获取材料预算版本管理分页列表")]
    public virtual async Task<IPagedList<BudgetVersionItemResponse>> PageAsync(PageBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        // Sorting comes from the request through OrderBuilder before paging, and rows are mapped
        // to BudgetVersionItemResponse as each page is built.
        return await _repository.AsQueryable()
            .OrderBuilder(request)
            .ToPagedListAsync<BudgetVersion, BudgetVersionItemResponse>(request, cancellationToken);
    }

    /// <summary>
    /// 获取材料预算版本管理列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("获取材料预算版本管理列表")]
    [ApiDescriptionSettings(Name = "list")]
    [HttpPost]
    public virtual async Task<IEnumerable<BudgetVersionItemResponse>> GetListAsync(ListBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        // The request's contents are not read here: every row is returned, newest ModifyTime
        // first, with no paging.
        return await _repository.AsQueryable().OrderByDescending(x => x.ModifyTime).Select<BudgetVersionItemResponse>().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// 获取单条材料预算版本管理对象实例
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>材料预算版本管理实例</returns>
    [ApiDescriptionSettings(Name = "Get")]
    [HttpGet]
    [DisplayName("获取单条材料预算版本管理对象实例")]
    public virtual Task<BudgetVersionResponse> GetAsync([FromQuery] KeyBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        // A null request is rejected with D0001 before any query, the same guard the other entry
        // points use.
        if (request is null) throw Oops.Oh(ErrorCode.D0001);
        // Filters by the requested Id and projects straight to BudgetVersionResponse, taking the
        // first match.
        return _repository.AsQueryable().Where(x => x.Id == request.Id).Select<BudgetVersionResponse>().FirstAsync(cancellationToken);
    }


    /// <summary>
    /// 设置材料预算版本管理
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <remarks>
    /// Id = 0 添加，&gt; 0 修改
    /// </remarks>
    [ApiDescriptionSettings(Name = "Set")]
    [DisplayName("设置材料预算版本管理")]
    [HttpPost]
    public virtual async Task<bool> SetAsync(SetBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null) throw Oops.Oh(ErrorCode.D0001);
        bool rst = false;
        // Update needs both a positive Id and an existing row. For example, Id 42 with no row 42
        // falls through to AddAsync, which inserts a new record. Only the success flag of
        // AddAsync's tuple is kept, so the new Id is not passed back to the caller.
        if (request.Id > 0 && await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken))
            rst = await UpdateAsync(request, cancellationToken);
        else
            rst = (await AddAsync(request, cancellationToken)).Item1;
        return rst;
    }

    /// <summary>
    /// 同步材料预算版本管理
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("同步材料预算版本管理")]
    [NonAction]
    public virtual async Task<bool> SyncAsync(SyncRequest<SetBudgetVersionRequest> request, CancellationToken cancellationToken = default)
    {

        // Starts as a failure. It stays that way for a delete without a BusinessId and for a
        // request without data.
        var res = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        //操作 删除数据
        if (request.IsDeleted && request.BusinessId > 0)
            res = await DeleteAsync(new KeyBudgetVersionRequest { Id = request.BusinessId }, cancellationToken) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        //操作 增加和修改
        else if (!request.IsDeleted && request.Data.HasVal())
        {
            // A positive BusinessId overrides whatever Id the payload carries, so the local key
            // takes precedence over the sender's.
            if (request.BusinessId > 0)
                request.Data.Id = request.BusinessId;
            if (request.Data.Id > 0 && await _repository.IsAnyAsync(x => x.Id == request.Data.Id, cancellationToken))
            {
                // On update, BusinessId is set to the matched Id so the reported result names the
                // row that changed.
                request.BusinessId = request.Data.Id;
                res = await UpdateAsync(request.Data, cancellationToken) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
            else
            {
                // On insert, BusinessId is replaced by the new key only when the insert succeeded;
                // on failure it keeps its earlier value.
                var (result, bId) = await AddAsync(request.Data, cancellationToken);
                if (result) request.BusinessId = bId;
                res = result ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
        }
        // Only successful results are published, and only when a reply event id is present. A
        // successful operation without ResultEventId still returns false, as does every failure.
        if (res is not null && res.SyncStatus == SyncStatus.Success && !string.IsNullOrWhiteSpace(request.ResultEventId))
        {
            //回应同步结果
            await MessageCenter.PublishSyncResultAsync(request.ResultEventId, res, cancellationToken);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 删除材料预算版本管理
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Delete")]
    [HttpDelete]
    [DisplayName("删除材料预算版本管理")]
    [NonAction]
    public virtual async Task<bool> DeleteAsync([FromQuery] KeyBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null) throw Oops.Oh(ErrorCode.D0001);
        // A missing row raises D5000 instead of returning false, so a sync delete of an unknown
        // BusinessId throws rather than producing a Fail result.
        if (!await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken)) throw Oops.Oh(ErrorCode.D5000);
        return await _repository.DeleteAsync(x => x.Id == request.Id, cancellationToken);
    }
    #endregion

    #region 非公有方法
    /// <summary>
    /// 添加材料预算版本管理
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<(bool, long)> AddAsync(SetBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null) throw Oops.Oh(ErrorCode.D0001);
        // Mapster maps the request onto a fresh entity, and nothing is inserted when HasVal
        // reports no value.
        var item = request.Adapt<BudgetVersion>();
        bool result = false;
        // Success needs both a true insert result and a positive Id on the entity afterwards;
        // otherwise the tuple is (false, 0).
        if (item.HasVal() && await _repository.InsertAsync(item, cancellationToken))
            result = item.Id > 0;
        return (result, result ? item.Id : 0);
    }

    /// <summary>
    /// 更新材料预算版本管理
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<bool> UpdateAsync(SetBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null) throw Oops.Oh(ErrorCode.D0001);
        var item = request.Adapt<BudgetVersion>();
        bool result = false;
        // With IgnoreColumns(true, false, false), SqlSugar leaves columns whose property is null
        // out of the UPDATE, so a partial request does not blank them. Success means at least one
        // row was affected.
        if (item.HasVal())
            result = await _repository.AsUpdateable(item).IgnoreColumns(true, false, false).ExecuteCommandAsync(cancellationToken) > 0;
        return result;
    }
    #endregion
}
