/*
 * Serves custom manifests over HTTP and as the ICustomManifestService behind the CAP subscriber,
 * reading and writing them through one SqlSugar repository. Paging, listing and single fetch
 * project entities into response types, while SetAsync and SyncAsync decide between insert and
 * update and then share the private AddAsync and UpdateAsync helpers. SyncAsync also reuses
 * DeleteAsync and reports a successful sync through CAP.MessageCenter when the request carries a
 * result event id.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Response;

namespace RenneVik.HardCost.Service;
/// <summary>
/// 自定义清单服务类
/// </summary>
[Description("自定义清单服务类")]
[DisplayName("自定义清单服务类")]
[ApiDescriptionSettings("HardCost", Module = "hardcost")]
public class CustomManifestService: ICustomManifestService
{
    private readonly IServiceProvider _provider;
    /// <summary>
    /// Every query, insert, update and delete in this class goes through this repository.
    /// </summary>
    private readonly ISqlSugarRepository<DataEntity.CustomManifest> _repository;
    /// <summary>
    /// 构造函数
    /// </summary>
    public CustomManifestService(IServiceProvider provider,
ISqlSugarRepository<DataEntity.CustomManifest> repository)
    {
        _provider = provider;
        _repository = repository;
    }
    /// <summary>
    /// 获取自定义清单分页列表
    /// </summary>
    [DisplayName("获取自定义清单分页列表")]
    [ApiDescriptionSettings(Name = "page")]
    [HttpPost]
    public virtual async Task<IPagedList<CustomManifestItemResponse>> PageAsync(PageCustomManifestRequest
request, CancellationToken cancellationToken = default)
    {
        // Ordering and paging both take their settings from the request, and each entity is mapped
        // to CustomManifestItemResponse.
        return await _repository.AsQueryable()
                  .OrderBuilder(request)
                  .ToPagedListAsync<DataEntity.CustomManifest, CustomManifestItemResponse>(request, cancellationToken);
    }
    /// <summary>
    /// 获取自定义清单列表
    /// </summary>
    [DisplayName("获取自定义清单列表")]
    [ApiDescriptionSettings(Name ="list")]
    [HttpPost]
    public virtual async Task<IEnumerable<CustomManifestItemResponse>> GetListAsync(ListCustomManifestRequest
request, CancellationToken cancellationToken = default)
    {
        // No filter is applied, so every row comes back, sorted by ModifyTime from newest to
        // oldest.
        return await _repository.AsQueryable()
                 .OrderByDescending(x=>x.ModifyTime)
                 .Select<CustomManifestItemResponse>()
                 .ToListAsync(cancellationToken);
    }
    /// <summary>
    /// 获取单条自定义清单对象实例
    /// </summary>
    [ApiDescriptionSettings(Name = "Get")]
    [HttpGet]
    [DisplayName("获取单条自定义清单对象实例")]
    public virtual Task<CustomManifestResponse> GetAsync([FromQuery]KeyCustomManifestRequest request, 
CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            // A null key request is rejected with d1003 before any query runs.
            throw Oops.Oh(Enums.ErrorCode.d1003);
        }
       // When no row has the Id, SqlSugar's FirstAsync returns null instead of throwing.
       return _repository.AsQueryable()
                 .Where(x => x.Id == request.Id)
                 .Select<CustomManifestResponse>()
                 .FirstAsync(cancellationToken);
    }
    /// <summary>
    /// 设置自定义清单
    /// </summary>
    [ApiDescriptionSettings(Name = "Set")]
    [HttpPost]
    [DisplayName("设置自定义清单")]
    public virtual async Task<long> SetAsync(SetCustomManifestRequest request, CancellationToken cancellationToken = default)
    {
        if(request == null)
        {
            throw  Oops.Oh(Enums.ErrorCode.d1003);
        }
        long id = 0;
        //基于名称或者Id获取实体信息
        var entity = await _repository.AsQueryable()
            .Where(g=>g.Name == request.Name || g.Id == request.Id)
            .FirstAsync(cancellationToken);
        //如果实体已存在则更新实例，否则新增实例
        if (entity.HasVal())
        {
            //如果请求中的Id小于等于0则直接返回已存在实体的唯一编码
            if(request.Id <= 0)
            {
                // Example: with request Id 0 and Name "A", and a stored row Id 12 named "A", the
                // method returns 12 and changes nothing.
                return entity.Id;
            }
            // The update is built from the request, not from the row found above, so the request's
            // Id picks the row that is written.
            id = await UpdateAsync(request, cancellationToken);
        }
        else
        {
           (_, id) = await AddAsync(request, cancellationToken);
        }
        // The result is 0 only when the add or update failed.
        return id;
    }

    /// <summary>
    /// 同步自定义清单
    /// </summary>
    [NonAction]
    [DisplayName("同步自定义清单")]
    public virtual async Task<bool> SyncAsync(SyncRequest<SetCustomManifestRequest> request, 
CancellationToken cancellationToken = default)
    {
        // Starts as a failure so that a delete without a positive BusinessId, or a request without
        // data, publishes nothing and returns false.
        SyncResult result = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        //删除实体
        if(request.IsDeleted && request.BusinessId>0)
        {
            // DeleteAsync throws d1005 when the row does not exist, so deleting a missing record
            // ends in an exception instead of a failed result.
            result = await DeleteAsync(new KeyCustomManifestRequest { Id = request.BusinessId }, cancellationToken) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
        }
        else if(!request.IsDeleted && request.Data.HasVal())//添加或者修改实体
        {
            //根据业务id赋值给实体id，当业务Id大于0为更新实体,业务Id小于等于0为插入实体时，其业务Id需要取到实际增加的实体Id
            if(request.BusinessId>0)
            {
               // A positive BusinessId overrides any Id inside Data, so the sender's business key
               // decides which row is changed.
               request.Data.Id= request.BusinessId;
            }
            //根据请求数据中的Id判断是否更新实体。
            var isUpdate = request.Data.Id > 0;
            //如果请求数据中的Id大于0则查询数据库中是否存在该Id数据，确认是否更新实体
            if(isUpdate)
            {
              // An Id that is positive but not in the table turns isUpdate off, so the record is
              // inserted instead.
              isUpdate = await _repository.IsAnyAsync(x => x.Id == request.Data.Id, cancellationToken);
            }
            //更新
            if (isUpdate)
            {
                //从请求中赋值给业务Id，防止客户端误传请求Id
                request.BusinessId = request.Data.Id;
                // UpdateAsync returns 0 when no row changed, which produces a failed result.
                result = await UpdateAsync(request.Data, cancellationToken) > 0 ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
            else//添加
            {
                var (isInsert, id) = await AddAsync(request.Data, cancellationToken);
                //从响应中赋值给业务Id，防止客户端误传请求Id
                if (isInsert)
                {
                    // BusinessId is set to the new Id so that the published result carries the key
                    // the sender must store.
                    request.BusinessId = id;
                }
                result = isInsert ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
        }
        //如果实体同步成功并且结果事件Id不为空,发布事件
        if (result != null && result.SyncStatus == Enums.SyncStatus.Success && !string.IsNullOrWhiteSpace(request.ResultEventId))
        {
            // The result is published only on success with a non-blank ResultEventId.
            await CAP.MessageCenter.PublishSyncResultAsync(request.ResultEventId, result, cancellationToken);
            // True here means the result was both successful and published.
            return true;
        }
        // A successful sync without a ResultEventId also returns false, because nothing was
        // published.
        return false;
    }
    /// <summary>
    /// 删除自定义清单
    /// </summary>
    [ApiDescriptionSettings(Name = "Delete")]
    [HttpDelete]
    [DisplayName("删除自定义清单")]
    public virtual async Task<bool> DeleteAsync([FromQuery] KeyCustomManifestRequest request, CancellationToken
cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(Enums.ErrorCode.d1003);
        }
        //判断是否存在
        if (!await _repository.IsAnyAsync(x => x.Id == request.Id,
cancellationToken))
        {
            // d1005 means no row has the given Id, and it is raised before the delete is
            // attempted.
            throw Oops.Oh(Enums.ErrorCode.d1005);
        }
        //删除自定义清单
        return await _repository.DeleteAsync(x => x.Id == request.Id,
cancellationToken);
    }
    /// <summary>
    /// 新增自定义清单
    /// </summary>
    private async Task<(bool,long)> AddAsync(SetCustomManifestRequest request,
CancellationToken cancellationToken = default)
    {
        if(request == null)
        {
            throw Oops.Oh(Enums.ErrorCode.d1003);
        }
        // Mapster builds a new entity from the request, so Id and all other fields come from the
        // caller.
        var entity = request.Adapt<DataEntity.CustomManifest>();
        bool result = false;
        if (entity.HasVal())
        {
            if (await _repository.InsertAsync(entity, cancellationToken))
            {
                // A successful insert counts only if the entity then has a positive Id.
                result = entity.Id > 0;
            }
        }
        // On failure the pair is (false, 0), and callers use the flag before trusting the Id.
        return (result, result?entity.Id:0);
    }
    /// <summary>
    /// 更新自定义清单
    /// </summary>
    private async Task<long> UpdateAsync(SetCustomManifestRequest request,
CancellationToken cancellationToken = default)
    {
        if (request == null)
        {
            throw Oops.Oh(Enums.ErrorCode.d1003);
        }
        var entity = request.Adapt<DataEntity.CustomManifest>();
        if (entity.HasVal())
        {
                // IgnoreColumns(true) leaves out null properties, so fields that are null in the
                // request keep their stored values. The Id is returned only when at least one row
                // changed.
                return (await _repository.AsUpdateable(entity)
                .IgnoreColumns(true)
                .ExecuteCommandAsync(cancellationToken))>0?entity.Id:0;
        }
        // Reached when HasVal rejects the mapped entity, and it reads as a failed update.
        return 0;
    }
}
