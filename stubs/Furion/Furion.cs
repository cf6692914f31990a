// Stand-in for Furion, which no registry serves: the markers, App, Oops and the dynamic API
// controllers that the services use, with only the members they call.
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Furion
{
    /// <summary>Resolves services from the current message scope, else the current request, else the root.</summary>
    public static class App
    {
        private static readonly AsyncLocal<IServiceProvider?> Scope = new();

        public static IServiceProvider RootServices { get; set; } = default!;

        public static IConfiguration Configuration => RootServices.GetRequiredService<IConfiguration>();

        /// <summary>The scope of the message being handled; flows with the async call that sets it.</summary>
        public static IServiceProvider? ScopedServices { get => Scope.Value; set => Scope.Value = value; }

        public static T GetRequiredService<T>() where T : notnull =>
            (Scope.Value ?? RootServices.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? RootServices)
            .GetRequiredService<T>();
    }
}

namespace Furion.DependencyInjection
{
    /// <summary>Classes that implement it are registered as transient, as themselves and their interfaces.</summary>
    public interface ITransient { }
}

namespace Furion.DynamicApiController
{
    /// <summary>Classes that implement it are web API controllers.</summary>
    public interface IDynamicApiController { }
}

namespace Furion.DatabaseAccessor
{
    public interface IEntity { }
    public interface IEntity<TDbContextLocator> : IEntity { }
    public interface IPrivateEntity { }
    public sealed class MasterDbContextLocator { }
}

namespace Furion.FriendlyException
{
    /// <summary>The message of an error code.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ErrorCodeItemMetadataAttribute(string errorMessage) : Attribute
    {
        public string ErrorMessage => errorMessage;
    }

    /// <summary>An error meant for the caller: answered as a 400 with its code and message.</summary>
    public class AppFriendlyException(string message, object? errorCode) : Exception(message)
    {
        public object? ErrorCode => errorCode;
    }

    public static class Oops
    {
        public static AppFriendlyException Oh(string errorMessage) => new(errorMessage, null);

        public static AppFriendlyException Oh(object errorCode) =>
            new(errorCode is Enum code && code.GetType().GetField(code.ToString())?.GetCustomAttribute<ErrorCodeItemMetadataAttribute>() is { } metadata
                ? metadata.ErrorMessage : errorCode.ToString()!, errorCode);
    }
}
