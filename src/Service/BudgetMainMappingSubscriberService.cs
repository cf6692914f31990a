/*
 * Receives CAP messages on the BudgetMainMapping Set, Sync and Delete topics and forwards each
 * payload unchanged to the matching IBudgetMainMappingService method. The constructor only hands
 * the scope factory to BaseCapSubscribe, and every handler runs through the base class's
 * ExecuteAsync, which gives the delegate the service instance. The class keeps no state, so its
 * handlers need no call order.
 */
using System.ComponentModel;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service;
/// <summary>
/// BudgetMainMapping订阅服务类
/// </summary>
[Description("BudgetMainMapping订阅服务类")]
[DisplayName("BudgetMainMapping订阅服务类")]
public class BudgetMainMappingSubscriberService: BaseCapSubscribe<IBudgetMainMappingService>, IBudgetMainMappingSubscriberService
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public BudgetMainMappingSubscriberService(IServiceScopeFactory scopeFactory):base(scopeFactory)
    {
    }
    /// <summary>
    /// 设置BudgetMainMapping
    /// </summary>
    [Description("设置BudgetMainMapping")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SetBudgetMainMappingRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.BudgetMainMapping:Set")]
    public virtual Task SetAsync(SetBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        // The ExecuteAsync task is returned, not awaited, so the CAP consumer sees both the
        // completion and any exception from the service's SetAsync.
        return ExecuteAsync(service => service.SetAsync(request, cancellationToken));
    }
    /// <summary>
    /// 同步BudgetMainMapping
    /// </summary>
    [DisplayName("同步BudgetMainMapping")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncRequest<SetBudgetMainMappingRequest>))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.BudgetMainMapping:Sync")]
    public virtual Task SyncAsync(SyncRequest<SetBudgetMainMappingRequest> request, CancellationToken cancellationToken = default)
    {
        // The SyncRequest wrapper reaches the service as received, and any reply to the sender is
        // left to the service's SyncAsync.
        return ExecuteAsync(service => service.SyncAsync(request, cancellationToken));
    }
    /// <summary>
    /// 删除BudgetMainMapping
    /// </summary>
    [Description("删除BudgetMainMapping")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(KeyBudgetMainMappingRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.BudgetMainMapping:Delete")]
    public virtual Task DeleteAsync(KeyBudgetMainMappingRequest request, CancellationToken cancellationToken = default)
    {
        // The key request is passed through with no null or existence check here, so any such
        // check belongs to the service's DeleteAsync.
        return ExecuteAsync(service=>service.DeleteAsync(request, cancellationToken));
    }
}
