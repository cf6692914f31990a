/*
 * Configures and starts the web host: controllers, SqlSugar over the HardCost connection string
 * with every SysTable-marked type of this assembly, an open generic scoped repository, each
 * non-abstract ICapSubscribe type as transient, CAP on PostgreSQL with an in-memory queue, and
 * Mapster mappings found by scanning. Before serving, one scope creates the tables and then runs
 * the embedded views.sql script.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using RenneVik.HardCost.Mapper;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("HardCost")!;
var assembly = typeof(Program).Assembly;

builder.Services.AddControllers().AddInject(assembly);
builder.Services.AddSqlSugar(connectionString, assembly.GetTypes().Where(t => t.IsDefined(typeof(SysTableAttribute))));
builder.Services.AddScoped(typeof(ISqlSugarRepository<>), typeof(SqlSugarRepository<>));
builder.Services.AddPlatformClients();
foreach (var subscriber in assembly.GetTypes().Where(t => !t.IsAbstract && typeof(ICapSubscribe).IsAssignableFrom(t)))
    builder.Services.AddTransient(subscriber);
builder.Services.AddCap(options =>
{
    options.UsePostgreSql(connectionString);
    options.UseInMemoryQueue();
});
TypeAdapterConfig.GlobalSettings.Scan(assembly);

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    var client = scope.ServiceProvider.GetRequiredService<SqlSugarClient>();
    client.InitTables();
    using var views = new StreamReader(assembly.GetManifestResourceStream("views.sql")!);
    client.Ado.ExecuteCommand(views.ReadToEnd());
}
app.UseInject();
app.MapControllers();
app.Run();

public partial class Program;
