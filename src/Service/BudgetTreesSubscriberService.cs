/*
 * Binds the BudgetTrees Set, Sync and Delete CAP topics to IBudgetTreesService through
 * BaseCapSubscribe's ExecuteAsync. Each handler adds nothing but the delegate call, and the
 * Produces attribute on each one names the payload type expected on its topic. No fields are
 * shared between handlers, so they can run in any order.
 */
using DotNetCore.CAP;
using System.ComponentModel;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service;
/// <summary>
/// 预算清单订阅服务类
/// </summary>
[Description("预算清单订阅服务类")]
[DisplayName("预算清单订阅服务类")]
public class BudgetTreesSubscriberService: BaseCapSubscribe<IBudgetTreesService>, IBudgetTreesSubscriberService
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public BudgetTreesSubscriberService(IServiceScopeFactory scopeFactory):base(scopeFactory)
    {
    }
    /// <summary>
    /// 设置预算清单
    /// </summary>
    [Description("设置预算清单")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SetBudgetTreesRequest))]
    [CapSubscribe("RenneVik.HardCost.BudgetTrees:Set")]
    public virtual Task SetAsync(SetBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        // A message on the Set topic reaches the service's SetAsync along with the handler's
        // cancellation token.
        return ExecuteAsync(service => service.SetAsync(request, cancellationToken));
    }
    /// <summary>
    /// 同步预算清单
    /// </summary>
    [DisplayName("同步预算清单")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncRequest<SetBudgetTreesRequest>))]
    [CapSubscribe("RenneVik.HardCost.BudgetTrees:Sync")]
    public virtual Task SyncAsync(SyncRequest<SetBudgetTreesRequest> request, CancellationToken cancellationToken = default)
    {
        // The generic SyncRequest keeps the same SetBudgetTreesRequest payload type that the Set
        // topic uses.
        return ExecuteAsync(service => service.SyncAsync(request, cancellationToken));
    }
    /// <summary>
    /// 删除预算清单
    /// </summary>
    [Description("删除预算清单")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(KeyBudgetTreesRequest))]
    [CapSubscribe("RenneVik.HardCost.BudgetTrees:Delete")]
    public virtual Task DeleteAsync(KeyBudgetTreesRequest request, CancellationToken cancellationToken = default)
    {
        // Exceptions from the service flow back through the returned task to the CAP consumer.
        return ExecuteAsync(service=>service.DeleteAsync(request, cancellationToken));
    }
}
