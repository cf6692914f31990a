// Stand-in for Furion's dynamic API controllers: every public class that implements
// IDynamicApiController becomes a controller routed api/{Module}/{controller}/{action}, and an
// AppFriendlyException becomes a 400 answer with its code and message.
using System.Reflection;
using System.Text.RegularExpressions;
using Furion;
using Furion.DependencyInjection;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;

namespace Microsoft.AspNetCore.Mvc
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class ApiDescriptionSettingsAttribute(params string[] groups) : Attribute
    {
        public string[] Groups => groups;
        public string? Tag { get; set; }
        public string? Module { get; set; }
        public string? Name { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class FurionInjectExtensions
    {
        /// <summary>Registers the ITransient classes of the assembly and makes its dynamic API controllers.</summary>
        public static IMvcBuilder AddInject(this IMvcBuilder mvc, Assembly assembly)
        {
            mvc.Services.AddHttpContextAccessor();
            // Scans only the assembly passed in, whereas Furion's own AddInject takes no assembly
            // and finds services across the application's assemblies.
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(ITransient).IsAssignableFrom(t)))
            {
                mvc.Services.AddTransient(type);
                foreach (var contract in type.GetInterfaces().Where(i => i != typeof(ITransient) && i != typeof(IDynamicApiController)))
                    mvc.Services.AddTransient(contract, type);
            }
            mvc.ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new DynamicApiControllerFeatureProvider()));
            mvc.Services.Configure<MvcOptions>(o =>
            {
                o.Conventions.Add(new DynamicApiControllerConvention());
                o.Filters.Add(new FriendlyExceptionFilter());
            });
            return mvc;
        }

        /// <summary>
        /// Only stores the root provider for App here, whereas Furion's UseInject also sets up its
        /// Swagger document pages.
        /// </summary>
        public static IApplicationBuilder UseInject(this IApplicationBuilder app)
        {
            App.RootServices = app.ApplicationServices;
            return app;
        }
    }

    internal sealed class DynamicApiControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo type) =>
            type.IsClass && type.IsPublic && !type.IsAbstract && !type.ContainsGenericParameters && typeof(IDynamicApiController).IsAssignableFrom(type);
    }

    internal sealed class FriendlyExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is not AppFriendlyException exception) return;
            context.Result = new ObjectResult(new { code = exception.ErrorCode?.ToString(), message = exception.Message }) { StatusCode = 400 };
            context.ExceptionHandled = true;
        }
    }

    internal sealed class DynamicApiControllerConvention : IApplicationModelConvention
    {
        private static readonly (string Verb, string[] Prefixes)[] Verbs =
        [
            ("GET", ["Get", "Query", "Find", "Fetch"]),
            ("POST", ["Post", "Create", "Add", "Insert", "Submit"]),
            ("PUT", ["Put", "Update"]),
            ("DELETE", ["Delete", "Remove", "Clear"]),
            ("PATCH", ["Patch"]),
        ];

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(c => typeof(IDynamicApiController).IsAssignableFrom(c.ControllerType)))
            {
                var module = controller.ControllerType.GetCustomAttribute<ApiDescriptionSettingsAttribute>()?.Module;
                var controllerName = Kebab(Regex.Replace(controller.ControllerType.Name, "(AppService|Service)$", ""));
                foreach (var action in controller.Actions)
                    Route(action, module, controllerName);
            }
        }

        private static void Route(ActionModel action, string? module, string controllerName)
        {
            var method = action.ActionMethod;
            var name = Regex.Replace(method.Name, "Async$", "");
            var (verb, prefix) = Verbs.SelectMany(v => v.Prefixes.Select(p => (v.Verb, Prefix: p)))
                .FirstOrDefault(v => Regex.IsMatch(name, $"^{v.Prefix}([A-Z0-9]|$)"));
            var httpMethod = method.GetCustomAttributes<HttpMethodAttribute>().SelectMany(a => a.HttpMethods).FirstOrDefault() ?? verb ?? "POST";
            name = method.GetCustomAttribute<ApiDescriptionSettingsAttribute>()?.Name ?? name[(prefix?.Length ?? 0)..];

            var segments = new List<string> { "api" };
            segments.AddRange(new[] { module, controllerName, Kebab(name) }.Where(s => !string.IsNullOrEmpty(s))!);
            foreach (var parameter in action.Parameters)
            {
                var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                if (type == typeof(CancellationToken) || parameter.BindingInfo?.BindingSource is not null) continue;
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid))
                {
                    segments.Add($"{{{parameter.ParameterName}{(parameter.ParameterInfo.HasDefaultValue ? "?" : "")}}}");
                    parameter.BindingInfo = new BindingInfo { BindingSource = BindingSource.Path };
                }
                else
                {
                    parameter.BindingInfo = new BindingInfo
                    {
                        BindingSource = httpMethod is "GET" or "DELETE" or "HEAD" ? BindingSource.Query : BindingSource.Body
                    };
                }
            }

            action.Selectors.Clear();
            action.Selectors.Add(new SelectorModel
            {
                AttributeRouteModel = new AttributeRouteModel { Template = string.Join('/', segments) },
                ActionConstraints = { new HttpMethodActionConstraint([httpMethod]) },
                EndpointMetadata = { new HttpMethodMetadata([httpMethod]) },
            });
        }

        private static string Kebab(string name) =>
            Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "-").ToLowerInvariant();
    }
}
