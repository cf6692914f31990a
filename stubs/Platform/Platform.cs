// Stand-ins for the platform's other services, which can't be had here: auth (users with menus in
// projects, from settings), notifications (logged and kept), the signed-in user (from request
// headers, defaulting to settings) and the warehouse clients.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenneVik.IDS;
using RenneVik.Message.Abstraction;
using RenneVik.Warehouse.Client;

namespace RenneVik
{
    /// <summary>The signed-in user.</summary>
    public interface IUserManager
    {
        long UserId { get; }
        long OwnerId { get; }
        long ProjectId { get; }
    }

    /// <summary>The user from the X-User-Id, X-Owner-Id and X-Project-Id headers, else from the UserManager settings.</summary>
    internal sealed class UserManager(IHttpContextAccessor accessor, IConfiguration configuration) : IUserManager
    {
        public long UserId => Read("X-User-Id", "UserId");
        public long OwnerId => Read("X-Owner-Id", "OwnerId");
        public long ProjectId => Read("X-Project-Id", "ProjectId");

        private long Read(string header, string setting) =>
            long.TryParse(accessor.HttpContext?.Request.Headers[header].FirstOrDefault(), out var value) ? value : configuration.GetValue<long>($"UserManager:{setting}");
    }

    public static class PlatformServiceCollectionExtensions
    {
        public static IServiceCollection AddPlatformClients(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddScoped<IUserManager, UserManager>();
            services.AddSingleton<WarehouseClient>();
            services.AddSingleton<IRebarsClient>(p => p.GetRequiredService<WarehouseClient>());
            services.AddSingleton<IConcretesClient>(p => p.GetRequiredService<WarehouseClient>());
            services.AddSingleton<IMaterialNameListClient>(p => p.GetRequiredService<WarehouseClient>());
            services.AddSingleton<IAuthClient, AuthClient>();
            services.AddSingleton<INotificationClient, NotificationClient>();
            return services;
        }
    }
}

namespace RenneVik.IDS
{
    public interface IAuthClient
    {
        /// <summary>The ids of the users who have any of the menus in the project.</summary>
        Task<IEnumerable<long>> GetUserIdsWithMenusAsync(long[] menuIds, long projectId, CancellationToken cancellationToken = default);
    }

    /// <summary>Answers from the Auth:Users settings: each user with its UserId, Menus and Projects.</summary>
    internal sealed class AuthClient(IConfiguration configuration) : IAuthClient
    {
        private sealed record User(long UserId, long[] Menus, long[] Projects);

        public Task<IEnumerable<long>> GetUserIdsWithMenusAsync(long[] menuIds, long projectId, CancellationToken cancellationToken = default) =>
            Task.FromResult((configuration.GetSection("Auth:Users").Get<List<User>>() ?? [])
                .Where(u => u.Projects.Contains(projectId) && u.Menus.Intersect(menuIds).Any())
                .Select(u => u.UserId));
    }
}

namespace RenneVik.Message.Abstraction
{
    public class SendTypeNotificationRequest
    {
        public int Type { get; set; }
        public long UserId { get; set; }
        public long ProjectId { get; set; }
        public DateTime SendDate { get; set; }
        public Dictionary<string, string> Params { get; set; } = [];
    }

    public interface INotificationClient
    {
        Task SendAsync(SendTypeNotificationRequest request, CancellationToken cancellationToken = default);
    }

    /// <summary>Logs each notification and keeps it in Sent.</summary>
    public sealed class NotificationClient(ILogger<NotificationClient> logger) : INotificationClient
    {
        public ConcurrentQueue<SendTypeNotificationRequest> Sent { get; } = new();

        public Task SendAsync(SendTypeNotificationRequest request, CancellationToken cancellationToken = default)
        {
            logger.LogInformation("Notification {Type} to user {UserId} in project {ProjectId}: {Params}",
                request.Type, request.UserId, request.ProjectId, string.Join(", ", request.Params.Select(p => $"{p.Key}={p.Value}")));
            Sent.Enqueue(request);
            return Task.CompletedTask;
        }
    }
}
