// Stand-in for the host shop (nopCommerce is a whole host program): the example host. It registers the stand-in
// services and settings, loads the plug-in from Plugins/Payments.Przelewy24/plugin.json, runs its INopStartup, maps
// its routes, registers its event consumers, maps the Przelewy24 server stand-in under /p24sandbox and serves the
// few host pages the plug-in's jobs need.
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;
using Przelewy24Sandbox;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var configuration = builder.Configuration;

//plug-ins as the shop lays them out: <bin>/Plugins/<folder>/plugin.json
var descriptors = new List<PluginDescriptor>();
foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Plugins"), "plugin.json", SearchOption.AllDirectories))
{
    var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file));
    // The assembly is loaded by name through the default load context, so it has to be resolvable
    // from the host's own output, whereas nopCommerce loads each plug-in's assemblies from that
    // plug-in's own folder.
    var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
    descriptor.PluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
    descriptors.Add(descriptor);
}
var pluginAssemblies = descriptors.Select(d => d.PluginType.Assembly).Distinct().ToList();
IEnumerable<Type> PluginTypes() => pluginAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract);

services.AddSingleton<IList<PluginDescriptor>>(descriptors);
services.AddSingleton<IPluginService, PluginService>();

//the host's own data in memory, the plug-in's tables in SQLite
var hostData = new HostData();
NopHost.HostSeed.Seed(hostData);
services.AddSingleton(hostData);
var connectionString = configuration["PluginData:ConnectionString"];
if (string.IsNullOrEmpty(connectionString))
{
    var file = Path.Combine(builder.Environment.ContentRootPath, "App_Data", "plugins.db");
    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
    if (configuration.GetValue<bool>("PluginData:ResetOnStart") && File.Exists(file))
        File.Delete(file);
    connectionString = $"Data Source={file}";
}
services.AddSingleton(new DataSettings { ConnectionString = connectionString });
services.AddScoped<NopDataConnection>();
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
services.AddSingleton<MigrationManager>();
services.AddSingleton<INopFileProvider>(new NopFileProvider(AppContext.BaseDirectory));

services.AddMemoryCache();
services.AddSingleton<MemoryCacheManager>();
services.AddSingleton<IStaticCacheManager>(sp => sp.GetRequiredService<MemoryCacheManager>());
services.AddSingleton<ILocker>(sp => sp.GetRequiredService<MemoryCacheManager>());
services.AddHttpContextAccessor();

services.AddScoped<IWorkContext, WebWorkContext>();
services.AddScoped<IStoreContext, WebStoreContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<ILanguageService, LanguageService>();
services.AddScoped<ICurrencyService, CurrencyService>();
services.AddScoped<ICountryService, CountryService>();
services.AddScoped<ICustomerService, CustomerService>();
services.AddScoped<IAddressService, AddressService>();
services.AddScoped<IGenericAttributeService, GenericAttributeService>();
services.AddScoped<IProductService, ProductService>();
services.AddScoped<IPriceCalculationService, PriceCalculationService>();
services.AddScoped<IPriceFormatter, PriceFormatter>();
services.AddScoped<ITaxService, TaxService>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IShoppingCartService, ShoppingCartService>();
services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
services.AddScoped<IOrderService, OrderService>();
services.AddScoped<IOrderProcessingService, OrderProcessingService>();
services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
services.AddScoped<IThemeContext, ThemeContext>();
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<INopUrlHelper, NopUrlHelper>();

//settings classes of the host and of the plug-ins, loaded for the current store
foreach (var type in typeof(ISettings).Assembly.GetTypes().Concat(PluginTypes()).Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass))
    services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>()
        .LoadSettingAsync(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult().Id).GetAwaiter().GetResult());

//event consumers of the plug-ins
foreach (var type in PluginTypes())
    foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);

var mvc = services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
foreach (var assembly in pluginAssemblies)
    mvc.AddApplicationPart(assembly);
mvc.AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
services.AddDistributedMemoryCache();
services.AddSession();
//sign-in is not rebuilt: a challenge leads to a page that says so
services.AddAuthentication("NopHost").AddCookie("NopHost", options => options.LoginPath = "/Shop/Login");

//the plug-in's HTTP client reaches the Przelewy24 hosts; a setting points it at the server stand-in
services.AddHttpClient(NopHttpDefaults.DefaultHttpClient)
    .AddHttpMessageHandler(() => new NopHost.GatewayRewriteHandler(configuration["Przelewy24:GatewayUrl"]));
services.AddPrzelewy24Sandbox(configuration.GetSection("Przelewy24Sandbox"));

var startups = PluginTypes().Where(t => typeof(INopStartup).IsAssignableFrom(t))
    .Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, configuration);

var app = builder.Build();

EngineContext.Create(app.Services);
foreach (var assembly in pluginAssemblies)
    NameCompatibilityManager.Register(assembly);

//behind a proxy (setting Hosting:UseProxy) the client address comes from X-Forwarded-For, as the shop's hosting option does
if (configuration.GetValue<bool>("Hosting:UseProxy"))
    app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor });
app.UseRouting();
app.UseSession();
foreach (var startup in startups)
    startup.Configure(app);

app.MapPrzelewy24Sandbox("/p24sandbox");
foreach (var routeProvider in PluginTypes().Where(t => typeof(IRouteProvider).IsAssignableFrom(t))
             .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
    routeProvider.RegisterRoutes(app);

// Only these few host routes exist here, while nopCommerce maps many more; any other shop URL
// falls through to the areaRoute or default route patterns below.
app.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Shop", action = "OrderDetails" });
app.MapControllerRoute("OrderConfirmedRedirection", "checkout/completed/{orderId:int}", new { controller = "Shop", action = "Completed" });
app.MapControllerRoute("ShoppingCart", "cart", new { controller = "Shop", action = "Cart" });
app.MapControllerRoute("GeneralError", "error", new { controller = "Shop", action = "Error" });
app.MapControllerRoute("Topic", "t/{SeName}", new { controller = "Shop", action = "Topic" });
app.MapControllerRoute("TopicPopup", "t-popup/{SystemName}", new { controller = "Shop", action = "Topic" });
app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=Shop}/{action=Index}/{id?}");

app.Run();

public partial class Program
{
}
