/*
 * Exposes ICustomManifestService to CAP: messages on the CustomManifest Set, Sync and Delete
 * topics each become one service call run by BaseCapSubscribe's ExecuteAsync. The class has no
 * fields, so all of its behaviour comes from the service it is given.
 */
using System.ComponentModel;
using RenneVik.HardCost.Request;

namespace RenneVik.HardCost.Service;
/// <summary>
/// 自定义清单订阅服务类
/// </summary>
[Description("自定义清单订阅服务类")]
[DisplayName("自定义清单订阅服务类")]
public class CustomManifestSubscriberService: BaseCapSubscribe<ICustomManifestService>, ICustomManifestSubscriberService
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public CustomManifestSubscriberService(IServiceScopeFactory scopeFactory):base(scopeFactory)
    {
    }
    /// <summary>
    /// 设置自定义清单
    /// </summary>
    [Description("设置自定义清单")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SetCustomManifestRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.CustomManifest:Set")]
    public virtual Task SetAsync(SetCustomManifestRequest request, CancellationToken cancellationToken = default)
    {
        // In CustomManifestService, a Set whose Name matches an existing row and whose Id is not
        // positive returns the existing Id and writes nothing. The return value does not reach
        // this handler.
        return ExecuteAsync(service => service.SetAsync(request, cancellationToken));
    }
    /// <summary>
    /// 同步自定义清单
    /// </summary>
    [DisplayName("同步自定义清单")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(SyncRequest<SetCustomManifestRequest>))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.CustomManifest:Sync")]
    public virtual Task SyncAsync(SyncRequest<SetCustomManifestRequest> request, CancellationToken cancellationToken = default)
    {
        // In CustomManifestService, a successful sync also publishes a result to the ResultEventId
        // that the message carries.
        return ExecuteAsync(service => service.SyncAsync(request, cancellationToken));
    }
    /// <summary>
    /// 删除自定义清单
    /// </summary>
    [Description("删除自定义清单")]
    [Microsoft.AspNetCore.Mvc.Produces(typeof(KeyCustomManifestRequest))]
    [DotNetCore.CAP.CapSubscribe("RenneVik.HardCost.CustomManifest:Delete")]
    public virtual Task DeleteAsync(KeyCustomManifestRequest request, CancellationToken cancellationToken = default)
    {
        // In CustomManifestService a missing Id throws d1005, which leaves this task faulted.
        return ExecuteAsync(service=>service.DeleteAsync(request, cancellationToken));
    }
}
