/*
 * Stores and serves rebar layout records through a SqlSugar repository, and exposes them as HTTP
 * endpoints that write, list, page, export and delete. The two SetRebarDetailAsync overloads
 * validate a request and merge it onto a stored or new entity. They then fetch the rebar's
 * SingleLength and RiceWeight from the warehouse IRebarsClient and derive the computed columns
 * before a single InsertOrUpdateAsync. SetAsync and SyncAsync pass through the private AddAsync
 * and UpdateAsync, choosing between them by whether a row with the given Id exists. SyncAsync
 * publishes its outcome through MessageCenter only when the outcome is Synced and a ResultEventId
 * is present. Deletes are soft, done through FakeDeleteAsync.
 */
using Furion;
using Furion.FriendlyException;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SqlSugar;
using System.ComponentModel;
using RenneVik.CAP;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.Enums;
using RenneVik.HardCost.DataEntity;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Response;
using RenneVik.Request;
using RenneVik.Warehouse.Client;
using RenneVik.Warehouse.Response;

namespace RenneVik.HardCost.Service;

/// <summary>
/// 钢筋放样图记录服务类
/// </summary>
[Description("钢筋放样图记录服务类")]
[DisplayName("钢筋放样图记录服务类")]
[ApiDescriptionSettings("HardCost", Module = "hardcost")]
public class RebarLaroutRecordService : BaseService, IRebarLaroutRecordService
{
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Every read and write in this service goes through this repository of RebarLaroutRecord rows.
    /// </summary>
    private readonly ISqlSugarRepository<RebarLaroutRecord> _repository;

    public RebarLaroutRecordService(IServiceProvider provider, ISqlSugarRepository<RebarLaroutRecord> repository)
        : base(provider)
    {
        _provider = provider;
        _repository = repository;
    }

    /// <summary>
    /// 设置钢筋详细放样记录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "SetRebarDetail")]
    [HttpPost, DisplayName("设置钢筋详细放样记录")]
    public async Task<bool> SetRebarDetailAsync(BaseSetRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        // A new record must name a MaterialId, while an edit can be identified by Id alone; every
        // size and quantity must be positive.
        if (!request.HasVal() || request.BMMId <= 0 || request.Size <= 0 || request.DesignQuantity <= 0 ||
            request.RootNumber <= 0 || (request.MaterialId <= 0 && request.Id <= 0))
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        RebarLaroutRecord? model;
        // An Id above zero means an edit, so the stored row must exist; otherwise a fresh entity
        // is mapped from the request.
        if (request.Id > 0)
        {
            model = await _repository.GetByIdAsync(request.Id, cancellationToken);
            if (!model.HasVal())
            {
                throw Oops.Oh(ErrorCode.InconsistentParameters);
            }

            // Mapping onto the loaded instance keeps any stored values the request type has no
            // member for.
            model = request.Adapt(model);
        }
        else
        {
            model = request.Adapt<RebarLaroutRecord>();
        }

        if (!model.HasVal())
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // The rebar lookup uses the merged model's MaterialId, so an edit without a MaterialId in
        // the request still needs the stored row's MaterialId.
        var rebar = await GetRebarPartDetailAsync(model.MaterialId, cancellationToken);
        if (!rebar.HasVal())
        {
            throw Oops.Oh(L.Get(nameof(RebarLaroutRecord) + "_NotExists", "钢筋物资查询失败，请刷新后重试"));
        }

        // For example, Size 2.5 and DesignQuantity 10 give TotalSize 25; with SingleLength 9, 25 /
        // 9 ≈ 2.78 is rounded up to 3 TheoreticaRoots. Tonnage then uses the entered RootNumber,
        // not TheoreticaRoots: 3 × 9 × RiceWeight.
        model.TotalSize = model.Size * model.DesignQuantity;
        model.TheoreticaRoots = (int)Math.Ceiling(model.TotalSize / rebar!.SingleLength);
        model.Tonnage = model.RootNumber * rebar.SingleLength * rebar.RiceWeight;

        // One call covers both the edit and new paths, and its boolean is returned as the result.
        return await _repository.InsertOrUpdateAsync(model, cancellationToken);
    }

    /// <summary>
    /// 设置钢筋粗略放样记录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "SetRebar")]
    [HttpPost, DisplayName("设置钢筋粗略放样记录")]
    public async Task<bool> SetRebarDetailAsync(TonnageRequest request,
        CancellationToken cancellationToken = default)
    {
        // This overload is driven by Tonnage instead of Size and DesignQuantity, and it is routed
        // as SetRebar to keep it apart from the SetRebarDetail route.
        if (!request.HasVal() || request.BMMId <= 0 || request.Tonnage <= 0 ||
            request.RootNumber <= 0 || (request.MaterialId <= 0 && request.Id <= 0))
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        RebarLaroutRecord? model;
        if (request.Id > 0)
        {
            model = await _repository.GetByIdAsync(request.Id, cancellationToken);
            if (!model.HasVal())
            {
                throw Oops.Oh(ErrorCode.InconsistentParameters);
            }

            model = request.Adapt(model);
        }
        else
        {
            model = request.Adapt<RebarLaroutRecord>();
        }

        if (!model.HasVal())
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        var rebar = await GetRebarPartDetailAsync(model.MaterialId, cancellationToken);
        if (!rebar.HasVal())
        {
            throw Oops.Oh(L.Get(nameof(RebarLaroutRecord) + "_NotExists", "钢筋物资查询失败，请刷新后重试"));
        }

        // For example, Tonnage 50, SingleLength 9 and RiceWeight 0.888 give 50 / 7.992 ≈ 6.26,
        // rounded up to 7 roots. Size becomes the bar length 9, and TotalSize becomes RootNumber ×
        // 9. Because TotalSize is RootNumber × SingleLength, the floor division that follows
        // normally gives DesignQuantity equal to RootNumber.
        model.TheoreticaRoots = (int)Math.Ceiling(model.Tonnage / (rebar!.SingleLength * rebar.RiceWeight));
        model.Size = rebar.SingleLength;
        model.TotalSize = model.RootNumber * rebar.SingleLength;
        model.DesignQuantity = (int)Math.Floor(model.TotalSize / rebar.SingleLength);

        return await _repository.InsertOrUpdateAsync(model, cancellationToken);
    }

    /// <summary>
    /// 导出钢筋放样清单
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Export")]
    [HttpPost, DisplayName("导出钢筋放样清单")]
    public async Task<XlsxFileResult?> ExportRebarAsync(ListRebarLaroutRecordRequest request,
        CancellationToken cancellationToken)
    {
        // Rows are numbered in CreateTime order by SqlFunc.RowNumber, and stored Tonnage is
        // divided by 1000 for the sheet. Zero or negative tonnage is exported as 0.
        var list = await _repository.AsQueryable()
            .Where(g => g.BMMId == request.BMMId)
            .WhereIF(request.MaterialId > 0, g => g.MaterialId == request.MaterialId)
            .Select(s => new RebarLaroutRecordExportResponse
            {
                RowNumber = SqlFunc.RowNumber(s.CreateTime),
                Specifications = s.Specifications,
                Picture = s.Picture,
                Size = s.Size,
                DesignQuantity = s.DesignQuantity,
                Tonnage = s.Tonnage > 0 ? s.Tonnage / 1000 : 0,
                TotalSize = s.TotalSize,
                TheoreticaRoots = s.TheoreticaRoots,
                RootNumber = s.RootNumber
            })
            .ToListAsync(cancellationToken);
        // An empty result gives null, so no file is produced; otherwise the rows go to Excel to
        // build the xlsx.
        return list.HasVal() ? Excel(list!) : null;
    }

    /// <summary>
    /// 删除钢筋放样图记录
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Delete")]
    [HttpDelete, DisplayName("删除钢筋放样图记录")]
    public async Task<bool> DeleteAsync(long id, CancellationToken cancellationToken = default)
    {
        // Only positive ids are accepted.
        if (id <= 0)
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // A record that cannot be found counts as already deleted, so repeating a delete still
        // returns true.
        var model = await _repository.GetByIdAsync(id, cancellationToken);
        if (!model.HasVal())
        {
            return true;
        }

        // The flag is set on the loaded entity before the soft delete writes it; success means at
        // least one affected row.
        model!.IsDeleted = true;

        return await _repository.FakeDeleteAsync(model, cancellationToken) > 0;
    }

    /// <summary>
    /// 获取指定部位下关联物资的放样记录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [DisplayName("获取指定部位下关联物资的放样记录")]
    [NonAction]
    public async Task<IEnumerable<BaseRebarLaroutRecordItemResponse>?> GetItemsAsync(
        IEnumerable<ValueText<long, long>> request, CancellationToken cancellationToken = default)
    {
        // Each pair carries a BMMId in Value and a material Id in Text; the records of those pairs
        // are returned, newest modification first.
        var list = await _repository.AsQueryable()
            .Where(x => request.Any(r => r.Value == x.BMMId && r.Text == x.MaterialId))
            .OrderByDescending(x => x.ModifyTime)
            .Select<BaseRebarLaroutRecordItemResponse>()
            .ToListAsync(cancellationToken);
        return list;
    }

    /// <summary>
    /// 回写钢筋放样申请数量
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "SetApplyQuantity")]
    [HttpPost]
    [DisplayName("回写钢筋放样申请数量")]
    public async Task<bool> SetApplyQuantityAsync(
        IEnumerable<KeyValuePair<long, int>> request,
        CancellationToken cancellationToken = default)
    {
        // One pair with a non-positive id or quantity rejects the whole batch before anything is
        // read.
        if (request == null || request.Any(x => x.Key <= 0 || x.Value <= 0))
        {
            return false;
        }

        // Ids with no matching row are skipped without error, so a partly unknown batch still
        // updates the rows it finds.
        var list = await _repository.AsQueryable()
            .Where(x => request.Select(g => g.Key).Contains(x.Id))
            .ToListAsync(cancellationToken);

        if (!list.HasVal())
        {
            return false;
        }

        // The result starts true and is ANDed with each update's outcome.
        var result = true;
        foreach (var item in list!)
        {
            // Each loaded row came from a request key, so a matching pair exists; when a key is
            // repeated, the first pair's quantity wins.
            item.ApplyQuantity = request.FirstOrDefault(x => x.Key == item.Id)!.Value;
            // Every row is updated, and one failed update makes the result false.
            result = await _repository.UpdateAsync(item, cancellationToken) && result;
        }

        return result;
    }

    /// <summary>
    /// 获取钢筋放样图记录分页列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "page")]
    [DisplayName("获取钢筋放样图记录分页列表"), HttpPost]
    public virtual async Task<IPagedList<RebarLaroutRecordItemResponse>?> PageAsync(
        PageRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        // A missing request or BMMId yields null rather than an error.
        if (!request.HasVal() || request.BMMId <= 0)
        {
            return null;
        }

        // OrderBuilder applies the request's sort, and ToPagedListAsync pages the rows and maps
        // each one to the item response.
        return await _repository.AsQueryable()
            .Where(g => g.BMMId == request.BMMId)
            .WhereIF(request.MaterialId > 0, g => g.MaterialId == request.MaterialId)
            .OrderBuilder(request)
            .ToPagedListAsync<RebarLaroutRecord, RebarLaroutRecordItemResponse>(request, cancellationToken);
    }

    /// <summary>
    /// 获取钢筋放样图记录列表
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "list")]
    [DisplayName("获取钢筋放样图记录列表"), HttpPost]
    public virtual async Task<IEnumerable<RebarLaroutRecordItemResponse>?> GetListAsync(
        ListRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        // A missing request or BMMId yields null, the same as the paged query.
        if (!request.HasVal() || request.BMMId <= 0)
        {
            return null;
        }

        // The most recently modified records come first, and the optional MaterialId narrows the
        // result further.
        var list = await _repository.AsQueryable()
            .Where(g => g.BMMId == request.BMMId)
            .WhereIF(request.MaterialId > 0, g => g.MaterialId == request.MaterialId)
            .OrderByDescending(x => x.ModifyTime)
            .Select<RebarLaroutRecordItemResponse>()
            .ToListAsync(cancellationToken);
        return list;
    }

    /// <summary>
    /// 获取单条钢筋放样图记录对象实例
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Get")]
    [DisplayName("获取单条钢筋放样图记录对象实例"), HttpGet]
    public virtual async Task<RebarLaroutRecordResponse?> GetAsync([FromQuery] KeyRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request is treated as invalid parameters.
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // The lookup is by Id alone, and the row is projected straight into the response type.
        return await _repository.AsQueryable()
            .Where(x => x.Id == request.Id)
            .Select<RebarLaroutRecordResponse>()
            .FirstAsync(cancellationToken);
    }

    /// <summary>
    /// 设置钢筋放样图记录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Set")]
    [DisplayName("设置钢筋放样图记录"), HttpPost]
    public virtual async Task<bool> SetAsync(SetRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null request is treated as invalid parameters.
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // An Id that does not exist in the table falls through to an insert, so the caller's Id
        // does not guarantee an update.
        if (request.Id > 0)
        {
            if (await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken))
            {
                return await UpdateAsync(request, cancellationToken);
            }
        }

        // Only the success flag is returned; the generated Id is not passed back.
        var result = await AddAsync(request, cancellationToken);
        return result.Item1;
    }

    /// <summary>
    /// 同步钢筋放样图记录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [NonAction, DisplayName("同步钢筋放样图记录")]
    public virtual async Task<bool> SyncAsync(SyncRequest<SetRebarLaroutRecordRequest> request,
        CancellationToken cancellationToken = default)
    {
        // Starting from Fail means a request that matches neither branch ends as false and
        // publishes nothing. That covers a delete with no BusinessId, and a non-delete without
        // Data.
        var syncresult = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        // Deletion goes through the request-typed DeleteAsync, which throws DataNotExists for a
        // missing row rather than returning false.
        if (request.IsDeleted && request.BusinessId > 0)
        {
            var result = await DeleteAsync(new KeyRebarLaroutRecordRequest { Id = request.BusinessId },
                cancellationToken);
            syncresult = result
                ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        }
        else if (!request.IsDeleted && request.Data.HasVal())
        {
            // A positive BusinessId overrides whatever Id the payload carries.
            if (request.BusinessId > 0)
            {
                request.Data!.Id = request.BusinessId;
            }

            if (request.Data!.Id > 0)
            {
                if (await _repository.IsAnyAsync(x => x.Id == request.Data!.Id, cancellationToken))
                {
                    // BusinessId is aligned with the payload's Id, so the published result names
                    // the row that was updated.
                    request.BusinessId = request.Data!.Id;
                    var result = await UpdateAsync(request.Data, cancellationToken);
                    syncresult = result
                        ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                        : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
                }
                else
                {
                    var result = await AddAsync(request.Data, cancellationToken);
                    if (result.Item1)
                    {
                        // After an insert, BusinessId takes the newly generated Id, so the sync
                        // result reports the local key.
                        request.BusinessId = result.Item2;
                    }

                    syncresult = result.Item1
                        ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                        : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
                }
            }
            else
            {
                var result = await AddAsync(request.Data, cancellationToken);
                if (result.Item1)
                {
                    request.BusinessId = result.Item2;
                }

                syncresult = result.Item1
                    ? SyncResult.Success(request.TableName, request.Id, request.BusinessId)
                    : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
        }

        // Only a result whose status is Synced and that has a ResultEventId is published and
        // yields true; failed results are never published.
        if (syncresult.HasVal() && syncresult!.SyncStatus == SyncStatus.Synced &&
            !string.IsNullOrWhiteSpace(request.ResultEventId))
        {
            await MessageCenter.PublishSyncResultAsync(request.ResultEventId!, syncresult, cancellationToken);
            return true;
        }

        return false;
    }

    /// <summary>
    /// 删除钢筋放样图记录
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "Delete")]
    [HttpDelete, DisplayName("删除钢筋放样图记录")]
    public virtual async Task<bool> DeleteAsync([FromQuery] KeyRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // Unlike the id-based overload, a missing row raises DataNotExists here instead of
        // returning true.
        var model = await _repository.AsQueryable().FirstAsync(x => x.Id == request.Id, cancellationToken);
        if (!model.HasVal())
        {
            throw Oops.Oh(ErrorCode.DataNotExists);
        }

        // The record is soft-deleted, and success means at least one affected row.
        return await _repository.FakeDeleteAsync(model, cancellationToken) > 0;
    }

    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<(bool, long)> AddAsync(SetRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // The whole request is mapped onto a new entity.
        var item = request.Adapt<RebarLaroutRecord>();
        var result = false;
        if (item.HasVal())
        {
            if (await _repository.InsertAsync(item, cancellationToken))
            {
                // Success needs both a true insert and a positive Id on the entity afterwards.
                result = item.Id > 0;
            }
        }

        // A failed insert reports Id 0, so callers never receive a partial key.
        return (result, result ? item.Id : 0);
    }

    /// <summary>
    /// 更新
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<bool> UpdateAsync(SetRebarLaroutRecordRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(ErrorCode.InconsistentParameters);
        }

        // The mapped entity carries the Id used to match the row being updated.
        var item = request.Adapt<RebarLaroutRecord>();
        var result = false;
        if (item.HasVal())
        {
            // The first IgnoreColumns flag leaves null-valued columns out of the UPDATE, so null
            // members in the request keep the stored values. Success means at least one row
            // changed.
            result = await _repository.AsUpdateable(item).IgnoreColumns(true, false, false)
                .ExecuteCommandAsync(cancellationToken) > 0;
        }

        return result;
    }

    /// <summary>
    /// 根据物资Id（RebarSpec）获取钢筋信息
    /// </summary>
    /// <param name="materialId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<RebarPartDetailResponse?> GetRebarPartDetailAsync(long materialId,
        CancellationToken cancellationToken = default)
    {
        // The client is resolved from the App container on each call, and a single-element Id list
        // is sent. The first returned entry is used, or null when nothing comes back.
        var result = await App.GetRequiredService<IRebarsClient>()!
            .GetRebarPartDetailAsync(new List<long>(1) { materialId }, cancellationToken);
        return result.HasVal() ? result.FirstOrDefault() : null;
    }
}
