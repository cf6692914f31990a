/*
 * Keeps monthly material quantity totals, one row per project, BMMId, material and month, with
 * StatDate held at the first day of the month. Reads go through the SqlSugar repository as paged
 * lists, plain lists, single rows and quantity sums. Writes arrive through SetAsync, SyncAsync,
 * DeleteAsync and the daily roll-up SetMaterialsDayStatAsync, which either adds to monthly rows it
 * has loaded or passes each entry to WriteMaterialStatAsync. After a roll-up is saved,
 * SendExcessWarningAsync compares each summed quantity with the budget tree's cost structure and
 * notifies the users it finds. Budget, auth and notification clients are resolved from the service
 * provider at call time.
 */
using Furion.DependencyInjection;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using RenneVik.CAP;
using RenneVik.Enums;

namespace RenneVik.HardCost.Service;

/// <summary>
/// 物资出库月度明细服务类
/// </summary>
[Description("物资出库月度明细服务类")]
[DisplayName("物资出库月度明细服务类")]
[ApiDescriptionSettings("HardCost", Module = "hardcost")]
public class MonthStatOfMaterialsService : IDynamicApiController, IMonthStatOfMaterialsService, ITransient
{
    private readonly ISqlSugarRepository<MonthStatOfMaterials> _repository;
    /// <summary>
    /// Resolves IBudgetTreesService, IAuthClient and INotificationClient inside the methods that
    /// need them, so the constructor takes only the provider and the repository.
    /// </summary>
    private readonly IServiceProvider _provider;
    public MonthStatOfMaterialsService(IServiceProvider provider,ISqlSugarRepository<MonthStatOfMaterials> repository)
    {
        _provider = provider;
        _repository = repository;
    }

    #region 查询

    /// <summary>
    /// 获取物资出库月度明细分页列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("获取物资出库月度明细分页列表")]
    [ApiDescriptionSettings(Name = "page"), HttpPost]
    public virtual async Task<IPagedList<MonthStatOfMaterialsItemResponse>> PageAsync(PageMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        // OrderBuilder builds the sort from the request and is given "Id" as a column. The query
        // then maps entities to item responses and pages them by the request's paging values.
        return await _repository.AsQueryable()
            .OrderBuilder(request, "", "Id", true)
            .ToPagedListAsync<MonthStatOfMaterials, MonthStatOfMaterialsItemResponse>(request, cancellationToken);
    }

    /// <summary>
    /// 获取物资出库月度明细列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("获取物资出库月度明细列表")]
    [ApiDescriptionSettings(Name = "list"), HttpPost]
    public virtual async Task<IEnumerable<MonthStatOfMaterialsItemResponse>> GetListAsync(ListMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        // Maps each row straight to the item response type and does no paging.
        return await _repository.AsQueryable()
            .Select<MonthStatOfMaterialsItemResponse>()
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// 获取单条物资出库月度明细对象实例
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Get"), HttpGet]
    [DisplayName("获取单条物资出库月度明细对象实例")]
    public virtual Task<MonthStatOfMaterialsResponse> GetAsync([FromQuery] KeyMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        // A null request raises ParamError through Oops instead of running a query.
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.ParamError);
        }
        // The repository task is returned without being awaited, so the null check above is the
        // only work done before the query runs.
        return _repository.AsQueryable()
            .Where(x => x.Id == request.Id)
            .Select<MonthStatOfMaterialsResponse>()
            .FirstAsync(cancellationToken);
    }

    /// <summary>
    /// 获取指定部位下关联物资的统计数
    /// </summary>
    /// <param name="bmmId"></param>
    /// <param name="materialId"></param>
    /// <returns></returns>
    [DisplayName("获取指定部位下关联物资的统计数")]
    [NonAction]
    public async Task<decimal> GetSumQuantityAsync(long bmmId, long materialId)
    {
        // A non-positive key of either kind returns 0 with no database call. For example, bmmId 0
        // with materialId 7 gives 0.
        if (bmmId <= 0 ||materialId<=0)
        {
            return default;
        }
        return await _repository.AsQueryable()
                    .Where(g => g.BMMId == bmmId && g.MaterialId == materialId)
                    .SumAsync(g => g.Quantity);
    }

    /// <summary>
    /// 获取指定部位下关联物资的统计数
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="bmmId"></param>
    /// <param name="materialId"></param>
    /// <returns></returns>
    [DisplayName("获取指定部位下关联物资的统计数")]
    [NonAction]
    public async Task<decimal> GetSumQuantityAsync(long projectId, long bmmId,long materialId)
    {
        // This overload scopes the sum to one project. SendExcessWarningAsync uses it, so the
        // quantity checked against a budget covers one project across all of its months.
        if (projectId<=0 || bmmId <= 0 || materialId <= 0)
        {
            return default;
        }
        return await _repository.AsQueryable()
                    .Where(g => g.ProjectId==projectId && g.BMMId == bmmId && g.MaterialId == materialId)
                    .SumAsync(g => g.Quantity);
    }

    /// <summary>
    /// 获取指定部位下关联物资的统计数
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("获取指定部位下关联物资的统计数")]
    [NonAction]
    public async Task<IEnumerable<ValueText<long,decimal,long,long>>> GetSumQuantityAsync(IEnumerable<ValueText<long, long>> request, CancellationToken cancellationToken=default)
    {
        // The request pairs carry BMMId in Text and MaterialId in Value. This returns one entry per
        // project, BMMId and material with the summed Quantity in Value, ProjectId in Id, BMMId in
        // Text and MaterialId in Text2.
        var materialsSums = await _repository.AsQueryable()
            .Where(g => request.Any(r=>r.Text == g.BMMId && r.Value == g.MaterialId))
            .GroupBy(g => new { g.ProjectId, g.BMMId, g.MaterialId })
            .Select(g=>new ValueText<long,decimal,long,long>
            {
                Value=SqlFunc.AggregateSum(g.Quantity),
                Id=g.ProjectId,
                Text=g.BMMId,
                Text2=g.MaterialId,
            })
            .ToListAsync(cancellationToken);
        return materialsSums;
    }

    #endregion

    #region 写入

    /// <summary>
    /// 设置物资出库月度明细
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Set"), HttpPost]
    [DisplayName("设置物资出库月度明细")]
    public virtual async Task<bool> SetAsync(SetMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.ParamError);
        }
        var result = false;
        // Any Id of 0 or below skips the existence query and goes straight to an insert.
        var exists = request.Id > 0
            && await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken);
        if (exists)
        {
            result = await UpdateAsync(request, cancellationToken);
        }
        else
        {
            // Only the success flag is kept here. SyncAsync uses the returned Id as well.
            result = (await AddAsync(request, cancellationToken)).Item1;
        }
        return result;
    }

    /// <summary>
    /// 同步物资出库月度明细
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [NonAction]
    [DisplayName("同步物资出库月度明细")]
    public virtual async Task<bool> SyncAsync(SyncRequest<SetMonthStatOfMaterialsRequest> request, CancellationToken cancellationToken = default)
    {
        // The result starts as Fail. A request that is neither a delete with a BusinessId nor a
        // write with data ends with false and publishes nothing.
        var result = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        if (request.IsDeleted && request.BusinessId > 0)
        {
            // BusinessId is the local record Id. DeleteAsync throws DataNotFound when that row is
            // missing, so deleting an already-removed record surfaces as an exception, not as a
            // Fail result.
            result = await DeleteAsync(new KeyMonthStatOfMaterialsRequest { Id = request.BusinessId }, cancellationToken)
                ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        }
        else if (!request.IsDeleted && request.Data.HasVal())
        {
            if (request.BusinessId > 0)
            {
                // A positive BusinessId replaces whatever Id the payload carried, so the sync
                // targets the record it already knows about.
                request.Data.Id = request.BusinessId;
            }
            var exists = request.Data.Id > 0
                && await _repository.IsAnyAsync(x => x.Id == request.Data.Id, cancellationToken);
            if (exists)
            {
                // Copies the Id back onto the request so the published result names the record
                // that was updated.
                request.BusinessId = request.Data.Id;
                result = await UpdateAsync(request.Data, cancellationToken)
                    ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                    : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
            else
            {
                var (success, id) = await AddAsync(request.Data, cancellationToken);
                if (success)
                {
                    // The new Id is recorded only when the insert succeeds. On failure BusinessId
                    // keeps its earlier value.
                    request.BusinessId = id;
                }
                result = success
                    ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                    : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
        }
        // The result is published only when it succeeded and a result event id is given. The
        // method returns true only in that case, so a successful write with a blank ResultEventId
        // still returns false.
        if (result is not null && result.SyncStatus == SyncStatus.Success && !string.IsNullOrWhiteSpace(request.ResultEventId))
        {
            await MessageCenter.PublishSyncResultAsync(request.ResultEventId, result, cancellationToken);
            return true;
        }
        return false;
    }

    /// <summary>
    /// 删除物资出库月度明细
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Delete"), HttpDelete]
    [DisplayName("删除物资出库月度明细")]
    public virtual async Task<bool> DeleteAsync([FromQuery] KeyMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.ParamError);
        }
        // Checking for the row first makes a missing Id fail with DataNotFound rather than with a
        // false return from the delete.
        if (!await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken))
        {
            throw Oops.Oh(ErrorCode.DataNotFound);
        }
        return await _repository.DeleteAsync(x => x.Id == request.Id, cancellationToken);
    }

    /// <summary>
    /// 每日汇总物资统计数
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "setMaterialsDayStat"), HttpPost]
    [DisplayName("每日汇总物资统计数")]
    public async Task<bool> SetMaterialsDayStatAsync(IEnumerable<MaterialsDayStatRequest> request, CancellationToken cancellationToken = default)
    {
        // An empty batch returns false before any query runs.
        if (!request.HasVal())
        {
            return false;
        }
        var bmmIds=request.Select(s => s.BMMId).Distinct().ToArray();
        var materialIds= request.Select(s => s.MaterialId).Distinct().ToArray();
        // One query loads every row whose BMMId is in the batch's set and whose MaterialId is in
        // the batch's set. This can include pairings that are not in the batch, so each entry is
        // matched again in memory below.
        var bussinessMaterialsMonths = await _repository.AsQueryable().Where(s => bmmIds.Contains(s.BMMId) && materialIds.Contains(s.MaterialId))
            .ToListAsync();
        // When at least one such row exists, the whole batch is applied here against the loaded
        // list. Only when none exists does each entry go through WriteMaterialStatAsync, which
        // also syncs the budget tree.
        if (bussinessMaterialsMonths.HasVal())
        { 
            // One timestamp is shared by every row created or changed in this batch.
            var now= DateTime.Now;
            foreach (var model in request)
            {
                // Stepping back to the first day of the month files a 2024-03-15 entry under
                // 2024-03-01, the month of its StatDate.
                var dt = model.StatDate.AddDays(1 - model.StatDate.Day);
                // Rows are matched on pair, year and month, so any day within the month finds that
                // month's row.
                var item = bussinessMaterialsMonths
                        .Where(s => s.BMMId == model.BMMId && s.MaterialId == model.MaterialId)
                        .FirstOrDefault(s => s.StatDate.Year == dt.Year && s.StatDate.Month == dt.Month);
                if (item == null)
                {
                    item = new MonthStatOfMaterials
                    {
                        BMMId = model.BMMId,
                        MaterialId = model.MaterialId,
                        Ip = model.Ip,
                        Client = model.Client,
                        MacAddress = model.MacAddress,
                        Operator = model.Operator,
                        OperatorId = model.OperatorId,
                        ProjectId = model.ProjectId,
                        Quantity = model.Quantity,
                        StatDate = dt,
                        Year = model.StatDate.Year,
                        Unit = model.Unit,
                        CreatedTime=now,
                        ModifiedTime=now,
                    };
                    // Adding the inserted row to the loaded list lets later entries in the same
                    // batch accumulate onto it. For example, entries of 5 and 3 for the same pair
                    // and month yield one row of 8, not two rows.
                    await _repository.InsertNowAsync(item);
                    bussinessMaterialsMonths.Add(item);
                }
                else                {
                    // Only Quantity and ModifiedTime are written back; the other columns of the
                    // row are left as stored.
                    item.Quantity += model.Quantity;
                    item.ModifiedTime = now;
                    await _repository.AsUpdateable(item)
                         .UpdateColumns(it => new { it.Quantity,it.ModifiedTime })
                         .ExecuteCommandAsync();

                }
            }

            // The && chain short-circuits: totals are saved first, and only after SaveChangesAsync
            // reports success are the grouped sums fetched and checked for warnings. Each sum
            // carries ProjectId in Id, BMMId in Text and MaterialId in Text2, and these are mapped
            // back into the warning request.
            return request.Select(s => new ValueText<long, decimal, long, long>
            {
                Value = s.Quantity,
                Id = s.ProjectId,
                Text = s.BMMId,
                Text2 = s.MaterialId,
                Unit = s.Unit,
                StatDate = s.StatDate,
            })!.HasVal()
            && await _repository.SaveChangesAsync(cancellationToken)
            && await GetSumQuantityAsync(request.Select(s => new ValueText<long, long>
            {
                Value = s.MaterialId,
                Text=s.BMMId,
            }))
            .AnyAwaitAsync(async s=>s.HasVal()&&
             await SendExcessWarningAsync(new BaseSyncMaterialRequest
            {
                BMMId = s.Text,
                MaterialId = s.Text2,
                ProjectId=s.Id,
            }));
        }
        else
        {
            var result = true;
            foreach (var model in request)
            {
                // This moves to the first day of the month of StatDate, the same as the batch
                // branch above.
                model.StatDate= model.StatDate.AddDays(1 - model.StatDate.Day);
                // The write is called before result is read, so every entry is still written after
                // an earlier failure. The method returns false if any entry failed.
                result = await WriteMaterialStatAsync(model.Adapt<SyncMaterialRequest>(), cancellationToken) && result;
            }
            return result;
        }
    }

    /// <summary>
    /// 统计指定物料信息
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "WriteMaterialStat"), HttpPost]
    [DisplayName("统计指定物料信息")]
    [NonAction]
    public async Task<bool> WriteMaterialStatAsync(SyncMaterialRequest request, CancellationToken cancellationToken=default)
    {
        // A missing request or any non-positive key returns false before the budget tree is
        // contacted.
        if (!request.HasVal() || request.MaterialId <= 0 || request.ProjectId <= 0 || request.BMMId <= 0)
        {
            return false;
        }
        // The budget tree sync must succeed before any monthly row is touched. If it fails, the
        // monthly totals stay unchanged.
        if (!await _provider.GetRequiredService<IBudgetTreesService>()
            .SyncMaterialAsync(request, cancellationToken))
        {
            return false;

        }

        if (request.StatDate.Day > 1)
        {
            // Moves the date to day 1 of its month: day 15 minus 14 days gives day 1.
            request.StatDate = request.StatDate.AddDays(-(request.StatDate.Day - 1));
        }
        // The month is matched by comparing yyyyMM strings, so a stored row for any day of that
        // year and month matches.
        var item = await _repository.AsQueryable()
            .Where(g => g.ProjectId == request.ProjectId && g.BMMId == request.BMMId && g.MaterialId == request.MaterialId
                       && g.StatDate.ToString("yyyyMM") == request.StatDate.ToString("yyyyMM"))
            .FirstAsync(cancellationToken)
            .ConfigureAwait(false);

        if (item.HasVal())
        {
            item.Quantity += request.Quantity;
            // Only Quantity is written, and ModifiedTime is left as it was. The method reports
            // success when at least one row is affected.
            return await _repository.AsUpdateable(item)
                         .UpdateColumns(it => new { it.Quantity })
                         .ExecuteCommandAsync(cancellationToken)
                         .ConfigureAwait(false) > 0;
                        
        }
        else
        {
            // A new row takes its fields from the request by mapping. Year is set from the
            // normalized StatDate.
            item = request.Adapt<MonthStatOfMaterials>();
            item.Year = request.StatDate.Year;
            return await _repository.InsertAsync(item,cancellationToken)
                       .ConfigureAwait(false);

        }
    }

    /// <summary>
    /// 发送超标预警
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> SendExcessWarningAsync(BaseSyncMaterialRequest request, CancellationToken cancellationToken=default)
    {
        if (!request.HasVal()||request.MaterialId<=0 || request.ProjectId <= 0 || request.BMMId<=0)
        {
            return false;
        }
        var costStructure=await _provider.GetRequiredService<IBudgetTreesService>()
            .GetCostStructureAsync(request,cancellationToken);
        // When no cost structure or budgeted item exists, the method returns true, meaning there
        // is nothing to warn about.
        if (!costStructure.HasVal() || !costStructure.Value.HasVal())
        {
            return true;
        }
        var sumQuantity = await GetSumQuantityAsync(request.ProjectId, request.BMMId,request.MaterialId);
        // A warning is raised only when the total is strictly above budget. With a budget of 100,
        // totals of 60 and 50 (110) warn, while exactly 100 does not.
        if (sumQuantity <= costStructure.Value.Quantity)
        {
            return true;
        }
        // Recipients are the users linked to the menu id passed here within the request's project.
        // With no such users the method still returns true.
        var userIds = await _provider.GetRequiredService<IAuthClient>()
            .GetUserIdsWithMenusAsync(new long[]
            {
                1996765862932135936
            },request.ProjectId, cancellationToken);
        if (!userIds.HasVal())
        {
            return true;
        }
        var _msgClient = _provider.GetRequiredService<INotificationClient>();
        // Sends one notification per user, one after another. The cost structure text and material
        // name go in as parameters whose keys are matched case-insensitively.
        foreach (var userId in userIds)
        {
            await _msgClient.SendAsync(new SendTypeNotificationRequest
            {
                Params = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CostStructure"]=costStructure.Text,
                    ["MaterialName"]=costStructure.Value.Name
                },
                Type = 8001,
                UserId = userId,
                ProjectId=request.ProjectId,
                SendDate=DateTime.Now
            }, cancellationToken);
        }
        // The method returns true whether or not any notification was sent.
        return true;

    }

    /// <summary>
    /// Returns a success flag paired with the new Id. Success also needs item.Id to be positive
    /// after the insert, and the Id is 0 whenever the flag is false.
    /// </summary>
    private async Task<(bool, long)> AddAsync(SetMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.ParamError);
        }
        var item = request.Adapt<MonthStatOfMaterials>();
        var result = false;
        if (item.HasVal() && await _repository.InsertAsync(item, cancellationToken))
        {
            result = item.Id > 0;
        }
        return (result, result ? item.Id : 0);
    }

    private async Task<bool> UpdateAsync(SetMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.ParamError);
        }
        var item = request.Adapt<MonthStatOfMaterials>();
        var result = false;
        if (item.HasVal())
        {
            // Null properties of the mapped request are skipped, so a partial request leaves those
            // columns as stored. Non-null values such as 0 are still written.
            result = await _repository.AsUpdateable(item)
                .IgnoreColumns(ignoreAllNullColumns: true)
                .ExecuteCommandAsync(cancellationToken) > 0;
        }
        return result;
    }
    #endregion
}
