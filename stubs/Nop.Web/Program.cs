// Stand-in of the nopCommerce web host: start-up (configuration, services, plugins, database, routes).
using FluentValidation.AspNetCore;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Themes;
using Nop.Web.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseDefaultServiceProvider(options =>
{
    options.ValidateScopes = false;
    options.ValidateOnBuild = false;
});
var services = builder.Services;

//plugins: every plugin.json under Plugins/, loaded whether installed or not (installed ones count for menus, widgets and events)
var pluginManager = PluginManager.Load(Path.Combine(builder.Environment.ContentRootPath, "Plugins"));
services.AddSingleton(pluginManager);

//the host library's services
services.AddHttpContextAccessor();
services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
var dataSettings = new HostDataSettings();
services.AddSingleton(dataSettings);
services.AddScoped(_ => new NopDataContext(dataSettings.ConnectionString));
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<INopFileProvider, NopFileProvider>();
services.AddScoped<IThemeContext, ThemeContext>();
services.AddScoped<IWorkContext, WebWorkContext>();
services.AddScoped<IStoreContext, WebStoreContext>();
services.AddScoped<AdminMenu>();
foreach (var implementation in typeof(NopDataContext).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && t.IsPublic
    && (t.Namespace?.StartsWith("Nop.Services.") == true || t.Namespace?.EndsWith(".Factories") == true)))
    foreach (var service in implementation.GetInterfaces().Where(i => !i.IsGenericType && i.Assembly == implementation.Assembly))
        services.AddScoped(service, implementation);
//events reach the host's consumers and those of installed plugins only (registered after the library's EventPublisher, so it is the one used)
services.AddScoped<IEventPublisher, InstalledPluginsEventPublisher>();

//settings of the host library, the host and the plugins, loaded for the current store
foreach (var settingsType in pluginManager.FindSettingsTypes())
    services.AddScoped(settingsType, provider => provider.GetRequiredService<ISettingService>()
        .LoadSettingAsync(settingsType, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0)
        .GetAwaiter().GetResult());

//the plugins' classes, event consumers and start-up classes
var startups = pluginManager.ConfigureServices(services, builder.Configuration);

//MVC with the plugins as application parts; their views are compiled at run time from ~/Plugins/…
services.AddControllersWithViews()
    .ConfigureApplicationPartManager(manager =>
    {
        foreach (var plugin in pluginManager.Plugins)
            if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == plugin.Assembly))
                manager.ApplicationParts.Add(new AssemblyPart(plugin.Assembly));
    })
    .AddRazorRuntimeCompilation();
services.Configure<MvcRazorRuntimeCompilationOptions>(options =>
{
    foreach (var plugin in pluginManager.Plugins)
        options.AdditionalReferencePaths.Add(plugin.Assembly.Location);
});
services.AddFluentValidationAutoValidation();

var app = builder.Build();
EngineContext.Create(app.Services);

//the database: setting DataFile (default App_Data/nop.db under the content root), its foreign keys in force; plugins.json beside it lists the installed plugins
var dataFile = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFile"] ?? Path.Combine("App_Data", "nop.db")));
Directory.CreateDirectory(Path.GetDirectoryName(dataFile));
var newDatabase = !File.Exists(dataFile);
dataSettings.ConnectionString = NopDataSettings.ConnectionString = $"Data Source={dataFile};Foreign Keys=True";
pluginManager.UseInstalledPluginsFile(Path.Combine(Path.GetDirectoryName(dataFile), "plugins.json"), reset: newDatabase);
if (newDatabase)
    await HostDatabase.CreateAsync(app.Services);
await pluginManager.UpdatePluginsAsync(app.Services);

//pipeline
if (app.Environment.IsDevelopment())
    app.UseDeveloperExceptionPage();
else
    app.UseExceptionHandler(error => error.Run(context =>
    {
        context.Response.ContentType = "text/plain";
        return context.Response.WriteAsync("An error occurred: see Admin/Log/List.");
    }));
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception exception)
    {
        //errors go to the host's log, as nopCommerce does, then to the error page
        try
        {
            await context.RequestServices.GetRequiredService<Nop.Services.Logging.ILogger>().ErrorAsync(exception.Message, exception);
        }
        catch
        {
            //the log itself failed (no database): the error page still shows the first error
        }
        throw;
    }
});
//the browser's icon request is answered here (not found), before the plugins and routes: a plugin's slug route would take it
app.Map("/favicon.ico", icon => icon.Run(context => Task.FromResult(context.Response.StatusCode = StatusCodes.Status404NotFound)));
foreach (var startup in startups)
    startup.Configure(app);
app.UseRouting();

//routes: the host's, then every route provider's by priority
//(the area route comes first: otherwise links to admin actions are made by the default route, with ?area=Admin)
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
foreach (var routeProvider in new[] { typeof(Program).Assembly, typeof(NopDataContext).Assembly }.Concat(pluginManager.Plugins.Select(p => p.Assembly))
    .SelectMany(a => a.GetTypes()).Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
    .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
    routeProvider.RegisterRoutes(app);

app.Run();

/// <summary>The host's entry point, also used by WebApplicationFactory in tests</summary>
public partial class Program
{
}
