// Stand-in host part: the admin pages of the demo shop that the plug-in's jobs need - install and uninstall
// plug-ins, store scope, order page with refunds, run a schedule task now, system warnings, settings and log.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Controllers;

[Area("Admin")]
public class PluginController : Controller
{
    private readonly IPluginService _pluginService;
    private readonly MigrationManager _migrationManager;
    private readonly ISettingService _settingService;

    public PluginController(IPluginService pluginService, MigrationManager migrationManager, ISettingService settingService)
    {
        _pluginService = pluginService;
        _migrationManager = migrationManager;
        _settingService = settingService;
    }

    public async Task<IActionResult> Index() => View(await _pluginService.GetPluginDescriptorsAsync());

    private async Task SetActiveAsync(PluginDescriptor descriptor, bool active)
    {
        if (!typeof(IPaymentMethod).IsAssignableFrom(descriptor.PluginType))
            return;
        var settings = await _settingService.LoadSettingAsync<PaymentSettings>();
        settings.ActivePaymentMethodSystemNames.RemoveAll(name => name.Equals(descriptor.SystemName, StringComparison.OrdinalIgnoreCase));
        if (active)
            settings.ActivePaymentMethodSystemNames.Add(descriptor.SystemName);
        await _settingService.SaveSettingAsync(settings, s => s.ActivePaymentMethodSystemNames);
    }

    /// <summary>Runs the plug-in's migrations, then its InstallAsync; a payment method becomes active.</summary>
    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);
        if (descriptor == null)
            return NotFound();
        if (!descriptor.Installed)
        {
            // Migrations and InstallAsync run at once inside this request, unlike nopCommerce,
            // which only marks the plug-in for install and applies it when the application
            // restarts.
            _migrationManager.ApplyUpMigrations(descriptor.PluginType.Assembly);
            await descriptor.Instance<IPlugin>().InstallAsync();
            descriptor.Installed = true;
            await SetActiveAsync(descriptor, true);
        }
        return RedirectToAction(nameof(Index));
    }

    /// <summary>Runs the plug-in's UninstallAsync, then its down migrations.</summary>
    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);
        if (descriptor == null)
            return NotFound();
        if (descriptor.Installed)
        {
            // UninstallAsync and the down migrations run at once here, unlike nopCommerce, which
            // only marks the plug-in for uninstall and applies it when the application restarts.
            await descriptor.Instance<IPlugin>().UninstallAsync();
            _migrationManager.ApplyDownMigrations(descriptor.PluginType.Assembly);
            descriptor.Installed = false;
            await SetActiveAsync(descriptor, false);
        }
        return RedirectToAction(nameof(Index));
    }
}

[Area("Admin")]
public class StoreController : Controller
{
    private readonly IWorkContext _workContext;
    private readonly IGenericAttributeService _genericAttributeService;

    public StoreController(IWorkContext workContext, IGenericAttributeService genericAttributeService)
    {
        _workContext = workContext;
        _genericAttributeService = genericAttributeService;
    }

    /// <summary>The store whose settings the admin pages edit (0: all stores).</summary>
    public async Task<IActionResult> ChangeScope(int id, string returnUrl = null)
    {
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, id);
        return Redirect(string.IsNullOrEmpty(returnUrl) ? "/Admin/Plugin" : returnUrl);
    }
}

[Area("Admin")]
public class OrderController : Controller
{
    private readonly IOrderService _orderService;
    private readonly IOrderProcessingService _orderProcessingService;

    public OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService)
    {
        _orderService = orderService;
        _orderProcessingService = orderProcessingService;
    }

    public IActionResult Index([FromServices] HostData data) => View(data.Orders.All());

    public async Task<IActionResult> Edit(int id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        ViewBag.Notes = await _orderService.GetOrderNotesByOrderIdAsync(id);
        ViewBag.Errors = TempData["RefundErrors"] as string;
        return View(order);
    }

    /// <summary>Full refund (amount empty) or partial refund through the payment method.</summary>
    [HttpPost]
    public async Task<IActionResult> Refund(int id, decimal? amount)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        var errors = amount.HasValue
            ? await _orderProcessingService.PartiallyRefundAsync(order, amount.Value)
            : await _orderProcessingService.RefundAsync(order);
        TempData["RefundErrors"] = string.Join(" | ", errors);
        return RedirectToAction(nameof(Edit), new { id });
    }
}

[Area("Admin")]
public class ScheduleTaskController : Controller
{
    private readonly IScheduleTaskService _scheduleTaskService;

    public ScheduleTaskController(IScheduleTaskService scheduleTaskService) => _scheduleTaskService = scheduleTaskService;

    public async Task<IActionResult> Index() => View(await _scheduleTaskService.GetAllTasksAsync(true));

    /// <summary>Runs the task inside this request, as the shop's "run now" does.</summary>
    [HttpPost]
    public async Task<IActionResult> RunNow(int id, [FromServices] HostData data)
    {
        var task = data.ScheduleTasks.GetById(id);
        if (task == null)
            return NotFound();
        task.LastStartUtc = DateTime.UtcNow;
        var type = Type.GetType(task.Type);
        if (type == null || EngineContext.Current.ResolveUnregistered(type) is not IScheduleTask instance)
            return View("Message", $"Task \"{task.Name}\": the type {task.Type} was not found.");
        // An exception from the task escapes this action and leaves the end and success times
        // unset, unlike nopCommerce's task runner, which writes the error to the log and shows it
        // as an error notification.
        await instance.ExecuteAsync();
        task.LastEndUtc = task.LastSuccessUtc = DateTime.UtcNow;
        return View("Message", $"Task \"{task.Name}\" has run.");
    }
}

[Area("Admin")]
public class CommonController : Controller
{
    public async Task<IActionResult> SystemWarnings([FromServices] IEventPublisher eventPublisher)
    {
        // Only warnings that event consumers add to this list appear, unlike nopCommerce, whose
        // system warnings page also runs its own checks before publishing the event.
        var warnings = new List<SystemWarningModel>();
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View(warnings);
    }

    public IActionResult Settings([FromServices] HostData data, string prefix = "") =>
        View(data.Settings.Where(s => s.Name.StartsWith(prefix.ToLowerInvariant(), StringComparison.Ordinal)));

    public IActionResult Resources([FromServices] HostData data, string prefix = "") =>
        View(data.Resources.Where(r => r.ResourceName.StartsWith(prefix.ToLowerInvariant(), StringComparison.Ordinal)));

    public IActionResult Log([FromServices] HostData data) => View(data.Logs.All());
}
