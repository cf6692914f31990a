/*
 * Connects the RebarLaroutRecord Set, Sync and Delete CAP topics to IRebarLaroutRecordService.
 * Each handler wraps a single service call in BaseCapSubscribe's ExecuteAsync with the message's
 * request and cancellation token. No state is kept, so handlers do not depend on one another or on
 * call order.
 */
using DotNetCore.CAP;
using System.ComponentModel;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service;
/// <summary>
/// 钢筋放样图记录订阅服务类
/// </summary>
[Description("钢筋放样图记录订阅服务类")]
[DisplayName("钢筋放样图记录订阅服务类")]
public class RebarLaroutRecordSubscriberService: BaseCapSubscribe<IRebarLaroutRecordService>, IRebarLaroutRecordSubscriberService
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public RebarLaroutRecordSubscriberService(IServiceScopeFactory scopeFactory):base(scopeFactory)
    {
    }
    /// <summary>
    /// 设置钢筋放样图记录
    /// </summary>
    [Description("设置钢筋放样图记录")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SetRebarLaroutRecordRequest))]
    [CapSubscribe("RenneVik.HardCost.RebarLaroutRecord:Set")]
    public virtual Task SetAsync(SetRebarLaroutRecordRequest request, CancellationToken cancellationToken = default)
    {
        // Set messages reach the service's SetAsync unchanged, and the service's return value is
        // not passed back to CAP.
        return ExecuteAsync(service => service.SetAsync(request, cancellationToken));
    }
    /// <summary>
    /// 同步钢筋放样图记录
    /// </summary>
    [DisplayName("同步钢筋放样图记录")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncRequest<SetRebarLaroutRecordRequest>))]
    [CapSubscribe("RenneVik.HardCost.RebarLaroutRecord:Sync")]
    public virtual Task SyncAsync(SyncRequest<SetRebarLaroutRecordRequest> request, CancellationToken cancellationToken = default)
    {
        // The SyncRequest payload holds SetRebarLaroutRecordRequest data, the same type the Set
        // topic receives.
        return ExecuteAsync(service => service.SyncAsync(request, cancellationToken));
    }
    /// <summary>
    /// 删除钢筋放样图记录
    /// </summary>
    [Description("删除钢筋放样图记录")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(KeyRebarLaroutRecordRequest))]
    [CapSubscribe("RenneVik.HardCost.RebarLaroutRecord:Delete")]
    public virtual Task DeleteAsync(KeyRebarLaroutRecordRequest request, CancellationToken cancellationToken = default)
    {
        // Deletion is left wholly to the service, so failures show up as a faulted task returned
        // to the CAP consumer.
        return ExecuteAsync(service=>service.DeleteAsync(request, cancellationToken));
    }
}
