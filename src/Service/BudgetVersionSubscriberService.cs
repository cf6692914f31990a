/*
 * Turns CAP messages on the BudgetVersion Set, Sync and Delete topics into calls on
 * IBudgetVersionService. BaseCapSubscribe receives the scope factory from the constructor, and its
 * ExecuteAsync supplies the service to each one-line delegate. The handler has no other logic, so
 * payload checks and errors come from the service methods.
 */
using System.ComponentModel;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service;
/// <summary>
/// 材料预算版本管理订阅服务类
/// </summary>
[Description("材料预算版本管理订阅服务类")]
[DisplayName("材料预算版本管理订阅服务类")]
public class BudgetVersionSubscriberService: BaseCapSubscribe<IBudgetVersionService>, IBudgetVersionSubscriberService
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public BudgetVersionSubscriberService(IServiceScopeFactory scopeFactory):base(scopeFactory)
    {
    }
    /// <summary>
    /// 设置材料预算版本管理
    /// </summary>
    [Description("设置材料预算版本管理")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SetBudgetVersionRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.BudgetVersion:Set")]
    public virtual Task SetAsync(SetBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        // The payload type on this topic is SetBudgetVersionRequest, as the Produces attribute
        // declares, and the cancellation token is passed along.
        return ExecuteAsync(service => service.SetAsync(request, cancellationToken));
    }
    /// <summary>
    /// 同步材料预算版本管理
    /// </summary>
    [DisplayName("同步材料预算版本管理")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncRequest<SetBudgetVersionRequest>))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.BudgetVersion:Sync")]
    public virtual Task SyncAsync(SyncRequest<SetBudgetVersionRequest> request, CancellationToken cancellationToken = default)
    {
        // The topic name differs from the Set topic only in its suffix, so a publisher must pick
        // Sync to get the SyncRequest wrapper handled here.
        return ExecuteAsync(service => service.SyncAsync(request, cancellationToken));
    }
    /// <summary>
    /// 删除材料预算版本管理
    /// </summary>
    [Description("删除材料预算版本管理")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(KeyBudgetVersionRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.BudgetVersion:Delete")]
    public virtual Task DeleteAsync(KeyBudgetVersionRequest request, CancellationToken cancellationToken = default)
    {
        // The returned task completes when the service's DeleteAsync does, and a fault in that
        // call stays on the task.
        return ExecuteAsync(service=>service.DeleteAsync(request, cancellationToken));
    }
}
