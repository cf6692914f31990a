/*
 * Manages the draft-and-release life cycle of budget versions together with their budget tree
 * rows, where a draft is a version with IsTemp set. CreateNewBudgetVersionAsync copies a released
 * version into a new draft whose SVId points back at the source and asks IBudgetTreesService to
 * copy its trees. ReleaseAsync turns a draft into a released version, locks its tree rows and
 * publishes section usage counts, while DeleteTempVersionAsync removes a draft along with its
 * trees. BudgetVersionAsync, which is not exposed as an action, either creates a version or
 * overwrites an existing draft.
 */
using Dm.util;
using DotNetCore.CAP;
using Furion;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Mapster;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using SqlSugar;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using RenneVik.Attributes;
using RenneVik.CAP;
using RenneVik.DataAccess.SqlSugar;
using RenneVik.Enums;
using RenneVik.HardCost.DataEntity;
using RenneVik.HardCost.Request;
using RenneVik.HardCost.Response;
using RenneVik.Message.Abstraction;
using RenneVik.Request;

namespace RenneVik.HardCost.Service;

/// <summary>
/// 材料预算版本管理服务类
/// </summary>
[Description("材料预算版本管理服务类")]
[DisplayName("材料预算版本管理服务类")]
[ApiDescriptionSettings(Tag = "HardCost", Module = "hardcost")]
public partial class BudgetVersionService : IBudgetVersionService
{
    private readonly IServiceProvider _provider;
    private readonly ISqlSugarRepository<BudgetVersion> _repository;
    /// <summary>
    /// Tree rows belong to a version through their BVId column.
    /// </summary>
    private readonly ISqlSugarRepository<BudgetTrees> _budgetTreeRepository;
    private readonly ISqlSugarRepository<BudgetMainMapping> _mainMappingRepository;

    /// <summary>
    /// 材料预算版本管理服务类构造函数
    /// </summary>
    public BudgetVersionService(IServiceProvider provider, ISqlSugarRepository<BudgetVersion> repository, ISqlSugarRepository<BudgetTrees> budgetTreeRepository, ISqlSugarRepository<BudgetMainMapping> mainMappingRepository)
    {
        _provider = provider;
        _repository = repository;
        _budgetTreeRepository = budgetTreeRepository;
        _mainMappingRepository = mainMappingRepository;
    }

    #region 
    /// <summary>
    /// 删除临时版本信息
    /// </summary>
    /// <param name="id">预算版本id</param>
    /// <returns></returns>
    [ApiDescriptionSettings(Name = "DeleteTempV")]
    [HttpDelete]
    [DisplayName("删除临时版本信息")]
    [UnitOfWork]
    public async Task<bool> DeleteTempVersionAsync(long id, CancellationToken cancellationToken = default)
    {
        // Deleting an unknown id counts as success, so a repeated call also returns true.
        var _model = await _repository.GetByIdAsync(id, cancellationToken);
        if (!_model.HasVal()) return true;//数据不存在
        // Released versions are refused with a localized message; only drafts may be removed.
        if (!_model!.IsTemp) throw Oops.Oh(L.Get("BudgetVersion_Illegal_Deleted", "非临时版本，无法进行删除"));
        var trees = await _budgetTreeRepository.AsQueryable().Where(g => g.BVId == _model.Id).ToListAsync(cancellationToken);
        // Tree rows are deleted only when the query found some. If that delete reports failure,
        // the version row is left in place and false is returned.
        if (trees.HasVal() && !await _budgetTreeRepository.DeleteAsync(s => s.BVId == _model.Id, cancellationToken)) return false;//根据 树信息时失败
        return await _repository.DeleteAsync(g => g.Id == _model.Id, cancellationToken);
    }
    /// <summary>
    /// 预算版本发布
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    /// <exception cref="Oops"></exception>
    [ApiDescriptionSettings(Name = "Release")]
    [HttpPost]
    [DisplayName("预算版本发布")]
    [UnitOfWork]
    public async Task<bool> ReleaseAsync(BaseBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        if (request is null) throw Oops.Oh(ErrorCode.D0001);
        // Release needs an existing row (D5000 otherwise) that is still a draft, so a second
        // release is refused.
        var _model = await _repository.GetByIdAsync(request.Id, cancellationToken);
        if (!_model.HasVal()) throw Oops.Oh(ErrorCode.D5000);
        if (!_model!.IsTemp) throw Oops.Oh(L.Get("BudgetVersion_Released", "版本已发布，无法再次发布"));
        // Mapster copies the request's values onto the loaded entity, then IsTemp is forced off
        // whatever the request held. Only IsTemp, Theme, Version, ModifyBy and ModifyTime are
        // written.
        _model = request.Adapt(_model);
        _model.IsTemp = false;
        var result = await _repository.AsUpdateable(_model).UpdateColumns(it => new { it.IsTemp, it.Theme, it.Version, it.ModifyBy, it.ModifyTime }).ExecuteCommandAsync(cancellationToken);
        // When no row was updated, the tree rows stay deletable and nothing is published.
        if (result <= 0) return false;
        //修改树信息版本不能删除
        await _budgetTreeRepository.AsUpdateable().SetColumns(it => it.IsCanDeleted == false).Where(it => it.BVId == request.Id).ExecuteCommandAsync(cancellationToken);
        //修改已发布版本 使用数量
        var objIds = await _budgetTreeRepository.AsQueryable().Where(f => f.Type == BudgetTreeType.Department && f.BVId == request.Id).Select(f => f.ObjectId).ToListAsync(cancellationToken);
        // A version with no section nodes has no usage to report, so no message is published.
        if (!objIds.HasVal()) return true;
        // Usage is counted per ObjectId over this version's section nodes. For example, ObjectIds
        // [7, 7, 9] give {7: 2, 9: 1}. IsAdd = true marks these as counts to add.
        var data = new DepartmentUseNumRequest()
        {
            IsAdd = true,
            ProjectId = _model.ProjectId,
            UseNum = objIds.GroupBy(g => g).Select(s => new ValueText<long, int>()
            {
                Value = s.Key,
                Text = s.Count()
            })
        };
        // The counts go out under the PushDepartmentUseNum topic with the version's ProjectId, and
        // the method returns true once published.
        await MessageCenter.PublishAsync("PushDepartmentUseNum", data, cancellationToken);
        return true;
    }
    /// <summary>
    /// 根据指定版本生成新的版本信息
    /// </summary>
    /// <param name="id"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>返回新建立的预算版本</returns>
    /// <exception cref="Oops"></exception>
    [ApiDescriptionSettings(Name = "NewBudgetVersion")]
    [HttpPost]
    [DisplayName("根据指定版本生成新的版本信息")]
    [UnitOfWork]
    public async Task<long> CreateNewBudgetVersionAsync(long id, CancellationToken cancellationToken = default)
    {
        //判断是否存在临时版本 不能创建新版本
        if (await _repository.IsAnyAsync(g => g.IsTemp)) throw Oops.Oh(ErrorCode.D5000);
        // The check above looks for a draft among all versions, not just those tied to this id, so
        // this method refuses to run while any draft exists.
        var _model = await _repository.GetByIdAsync(id, cancellationToken);
        if (!_model.HasVal()) throw Oops.Oh(ErrorCode.D5000);
        if (_model!.IsTemp) return _model.Id;//临时数据返回
        // The source is recorded in SVId before Id is cleared, because the tree copy below reads
        // SVId. For example, copying version 100 gives a draft with SVId 100, Theme 暂存版本 and an
        // empty Version.
        _model.SVId = _model.Id;//记录上个版本
        _model.IsTemp = true;//重新设置临时数据
        _model.Id = 0;//重置id
        _model.Theme = "暂存版本";
        _model.Version = string.Empty;
        // With Id reset to 0, SqlSugar assigns a snowflake key on insert and returns it.
        var _newId = await _repository.InsertReturnSnowflakeIdAsync(_model, cancellationToken);
        // A non-positive key is returned unchanged and no trees are copied.
        if (_newId <= 0) return _newId;//发布失败
        // The tree service is resolved from the application container at call time and copies the
        // source version's trees under the new version id.
        var _budgetTreesService = App.GetRequiredService<IBudgetTreesService>();
        await _budgetTreesService.CreateNewTreeAsync(_model.SVId, _newId, cancellationToken);
        return _newId;//发布成功
    }
    #endregion

    #region 
    /// <summary>
    /// 处理版本信息
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>(新版本Id,是否覆盖)</returns>
    /// <exception cref="Oops"></exception>
    [NonAction]
    [DisplayName("处理版本信息")]
    public async Task<(long, bool)> BudgetVersionAsync(BaseAppendBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        // Without a source id, a version is created only when the table is empty. Any existing row
        // makes the call return (0, false).
        if (request.Id <= 0 && await _repository.IsAnyAsync(g => g.Id > 0, cancellationToken)) return (0, false);//返回该版本暂存版本已经存在
        // The new Id comes back with false, meaning nothing was overwritten.
        if (request.Id <= 0) return (await AddAsync(request, cancellationToken), false);//新建 返回新建Id
        // Matches either the version itself or one derived from it through SVId; a draft among
        // them is taken first.
        var vers = await _repository.AsQueryable().OrderByDescending(g => g.IsTemp).FirstAsync(g => g.SVId == request.Id || g.Id == request.Id, cancellationToken);
        // Raises D5000 when neither the version nor any version derived from it exists.
        if (!vers.HasVal()) throw Oops.Oh(ErrorCode.D5000);
        // When the match is released, a new row is added with SVId set to the request's Id. For
        // example, request Id 100 with only released version 100 yields a new row whose SVId is
        // 100.
        if (!vers!.IsTemp) return (await AddAsync(request, cancellationToken), false);
        // The draft keeps its own key; the request's Id may name its source version.
        var _id = vers.Id;
        vers = request.Adapt(vers);
        vers.Id = _id;
        // The draft stays a draft while the request's Version is empty and becomes released once a
        // Version is supplied.
        vers.IsTemp = request.Version.isEmpty();
        //修改原有数据//暂存版本状态直接覆盖 更新版本号
        return (await _repository.AsUpdateable(vers).UpdateColumns(it => new { it.IsTemp, it.Theme, it.Version }).ExecuteCommandAsync(cancellationToken) > 0) ? (vers.Id, true) : (0, false);
    }
    /// <summary>
    /// 新增材料预算版本
    /// </summary>
    /// <param name="request"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<long> AddAsync(BaseAppendBudgetTreesRequest request, CancellationToken cancellationToken = default) => await _repository.InsertReturnSnowflakeIdAsync(new BudgetVersion()
    {
        SVId = request.Id,//保存上一版本id
        Theme = "暂存版本",
        Version = request.Version,
        IsTemp = request.Version.isEmpty(),
    }, cancellationToken);
    #endregion
}
