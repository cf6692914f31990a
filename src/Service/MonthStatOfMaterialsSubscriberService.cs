/*
 * Handles CAP topics for monthly material outbound statistics and chains two of them: a successful
 * stat write publishes a message that this same class later consumes to send the excess warning.
 * The ICapPublisher from the constructor is the only state, used only inside
 * WriteMaterialStatAsync. Set, Sync and Delete simply forward to IMonthStatOfMaterialsService
 * through ExecuteAsync.
 */
using DotNetCore.CAP;
using System.ComponentModel;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service;
/// <summary>
/// 物资出库月度明细订阅服务类
/// </summary>
[Description("物资出库月度明细订阅服务类")]
[DisplayName("物资出库月度明细订阅服务类")]
public class MonthStatOfMaterialsSubscriberService: BaseCapSubscribe<IMonthStatOfMaterialsService>, IMonthStatOfMaterialsSubscriberService
{
    /// <summary>
    /// Set once in the constructor, it is used only to publish the excess warning topic after a
    /// stat write.
    /// </summary>
    private readonly ICapPublisher _capPublisher;
    /// <summary>
    /// 统计指定物料信息
    /// </summary>
    [DisplayName("统计指定物料信息")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncMaterialRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.MonthStatOfMaterials:WriteMaterialStat")]
    public virtual Task WriteMaterialStatAsync(SyncMaterialRequest request, CancellationToken cancellationToken = default)
    {
        // The delegate is async so that the publish waits for the write and runs inside the same
        // ExecuteAsync call.
        return ExecuteAsync(async service =>
        {
            // The boolean from the service decides whether a warning message follows.
            var result = await service.WriteMaterialStatAsync(request, cancellationToken);
            // Example: when the write returns false, or throws, nothing is published and no
            // warning step runs.
            if(result)
           {
                // The original SyncMaterialRequest is published with no callback name. Its topic
                // is the one SendExcessWarningAsync subscribes to, where it is read as a
                // BaseSyncMaterialRequest.
                await _capPublisher.PublishAsync("RenneVik.HardCost.MonthStatOfMaterials:SendExcessWarningMsg", request, (string?)null,  cancellationToken);
           }
        });
    }
    /// <summary>
    /// 发送物资超量消息
    /// </summary>
    [DisplayName("发送物资超量消息")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(BaseSyncMaterialRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.MonthStatOfMaterials:SendExcessWarningMsg")]
    public virtual Task SendExcessWarningAsync(BaseSyncMaterialRequest request, CancellationToken cancellationToken = default)
    {
        // Runs only for messages on the warning topic, which include those published by
        // WriteMaterialStatAsync, and sends them to the service unchanged.
        return ExecuteAsync(service => service.SendExcessWarningAsync(request, cancellationToken));
    }
    /// <summary>
    /// 构造函数
    /// </summary>
    public MonthStatOfMaterialsSubscriberService(IServiceScopeFactory scopeFactory, ICapPublisher capPublisher) : base(scopeFactory)
    {
        // The publisher is kept for the chained publish, and the scope factory goes to the base
        // for ExecuteAsync.
        this._capPublisher = capPublisher;
    }
    /// <summary>
    /// 设置物资出库月度明细
    /// </summary>
    [Description("设置物资出库月度明细")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SetMonthStatOfMaterialsRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.MonthStatOfMaterials:Set")]
    public virtual Task SetAsync(SetMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        // Set needs no follow-up message, unlike the stat write.
        return ExecuteAsync(service => service.SetAsync(request, cancellationToken));
    }
    /// <summary>
    /// 同步物资出库月度明细
    /// </summary>
    [DisplayName("同步物资出库月度明细")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncRequest<SetMonthStatOfMaterialsRequest>))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.MonthStatOfMaterials:Sync")]
    public virtual Task SyncAsync(SyncRequest<SetMonthStatOfMaterialsRequest> request, CancellationToken cancellationToken = default)
    {
        // Sync goes straight to the service without the stat and warning chain.
        return ExecuteAsync(service => service.SyncAsync(request, cancellationToken));
    }
    /// <summary>
    /// 删除物资出库月度明细
    /// </summary>
    [Description("删除物资出库月度明细")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(KeyMonthStatOfMaterialsRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.MonthStatOfMaterials:Delete")]
    public virtual Task DeleteAsync(KeyMonthStatOfMaterialsRequest request, CancellationToken cancellationToken = default)
    {
        // Delete forwards the key request, and the outcome depends on the service.
        return ExecuteAsync(service=>service.DeleteAsync(request, cancellationToken));
    }
}
