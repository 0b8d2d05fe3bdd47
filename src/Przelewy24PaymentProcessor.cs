/*
 * Connects the Przelewy24 gateway to the host's checkout as a redirection payment method. At
 * checkout, GetPaymentInfoAsync reads the form into custom values, ProcessPaymentAsync checks them
 * against the order store's settings and leaves the payment pending, and PostProcessPaymentAsync
 * redirects the customer to the plugin's redirect handler route when the order is created before
 * payment. Settings loading, method checks and refunds are delegated to the payment manager.
 * Install and uninstall create and remove the settings, locale resources and the scheduled
 * reconciliation task.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Components;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.Przelewy24Payment;

/// <summary>
/// Przelewy24 payment processor
/// </summary>
public class Przelewy24PaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    private readonly IPrzelewy24PaymentManager _przelewy24PaymentManager;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;
    private readonly Przelewy24PaymentSettings _przelewy24PaymentSettings;

    #endregion

    #region Ctor

    public Przelewy24PaymentProcessor(IPrzelewy24PaymentManager przelewy24PaymentManager,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        IHttpContextAccessor httpContextAccessor,
        LinkGenerator linkGenerator,
        Przelewy24PaymentSettings przelewy24PaymentSettings)
    {
        _przelewy24PaymentManager = przelewy24PaymentManager;
        _orderTotalCalculationService = orderTotalCalculationService;
        _settingService = settingService;
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
        _przelewy24PaymentSettings = przelewy24PaymentSettings;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the plugin version sent in the user agent of API requests.
    /// </summary>
    public static string PluginVersion => typeof(Przelewy24PaymentProcessor).Assembly.GetName().Version?.ToString(3);

    public bool SupportRefund => true;

    public bool SupportPartiallyRefund => true;

    public PaymentMethodType PaymentMethodType => PaymentMethodType.Redirection;

    public bool SkipPaymentInfo => _przelewy24PaymentSettings.SkipPaymentInfo;

    #endregion

    #region Methods

    /// <summary>
    /// Keeps the chosen method (when enabled) and the regulation acceptance; the payment itself is pending.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Settings are loaded for the request's store. The injected settings instance is only read
        // by SkipPaymentInfo.
        var settings = await _przelewy24PaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);
        var values = processPaymentRequest.CustomValues;

        // The chosen method survives only if it parses as an integer and the manager reports it
        // enabled. A value of "abc" or a disabled method id removes the entry completely, so later
        // code sees no method choice.
        if (values[Przelewy24Defaults.MethodCustomValue] is { } method &&
            (!int.TryParse(method.ToString(), out var methodId) || !_przelewy24PaymentManager.IsMethodEnabled(settings, methodId)))
            values.RemoveAll(value => value.Name == Przelewy24Defaults.MethodCustomValue);

        // The acceptance becomes "true" only when in-store acceptance is switched on and the
        // submitted text is "true", ignoring case. Otherwise it becomes "false", so a ticked box
        // counts for nothing when in-store acceptance is off.
        if (values[Przelewy24Defaults.RegulationCustomValue] is { } accepted)
            values[Przelewy24Defaults.RegulationCustomValue] = settings.AcceptP24TermsInStore && string.Equals(accepted.ToString(), "true", StringComparison.OrdinalIgnoreCase) ? "true" : "false";

        // The result is pending in every case, because the gateway has not taken any money at this
        // point.
        return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
    }

    /// <summary>
    /// Order created before the payment: the customer goes on to the redirect handler that registers the payment.
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var settings = await _przelewy24PaymentManager.LoadSettingsAsync(postProcessPaymentRequest.Order.StoreId);
        // In after-payment mode this method does nothing.
        if (settings.CreateOrderMode != CreateOrderMode.BeforePayment)
            return;

        var httpContext = _httpContextAccessor.HttpContext;
        // Builds a path from the route name with the new order's id, then redirects the current
        // response to it.
        var url = _linkGenerator.GetPathByRouteValues(httpContext, Przelewy24Defaults.RedirectHandlerRoute,
            new { orderId = postProcessPaymentRequest.Order.Id });
        httpContext.Response.Redirect(url);
    }

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // The store comes from the first cart item. An empty cart falls back to the current store.
        var storeId = cart.FirstOrDefault()?.StoreId ?? (await _storeContext.GetCurrentStoreAsync()).Id;
        var settings = await _przelewy24PaymentManager.LoadSettingsAsync(storeId);
        // The host computes the fee from the store's fixed amount or percentage, depending on the
        // percentage flag.
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart, settings.AdditionalFee, settings.AdditionalFeePercentage);
    }

    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest) =>
        _przelewy24PaymentManager.RefundAsync(refundPaymentRequest);

    /// <summary>
    /// Only a pending order that is not deleted offers the customer another payment attempt.
    /// </summary>
    public Task<bool> CanRePostProcessPaymentAsync(Order order) =>
        Task.FromResult(!order.Deleted && order.PaymentStatus == PaymentStatus.Pending);

    /// <summary>
    /// Reads the chosen method and the regulation checkbox of the payment info form.
    /// </summary>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();

        // Only a positive integer is kept. A missing field, 0 or a negative number adds no method
        // value.
        if (int.TryParse(form[Przelewy24Defaults.MethodFieldName].FirstOrDefault(), out var methodId) && methodId > 0)
            request.CustomValues[Przelewy24Defaults.MethodCustomValue] = methodId.ToString();

        // If the field is present, the value becomes "true" when any posted value is "true" or
        // "on" (a plain checkbox posts "on"), and "false" otherwise. If the field is absent, no
        // value is added, so ProcessPaymentAsync leaves the regulation untouched.
        if (form.ContainsKey(Przelewy24Defaults.RegulationAcceptFieldName))
            request.CustomValues[Przelewy24Defaults.RegulationCustomValue] =
                form[Przelewy24Defaults.RegulationAcceptFieldName].Any(value => value is "true" or "on") ? "true" : "false";

        return Task.FromResult(request);
    }

    public Type GetPublicViewComponent() => typeof(Przelewy24PaymentViewComponent);

    public Task<string> GetPaymentMethodDescriptionAsync() =>
        _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.PaymentMethodDescription");

    /// <summary>
    /// Builds an absolute URL from the store location, which ends with a slash.
    /// </summary>
    public override string GetConfigurationPageUrl() =>
        $"{_webHelper.GetStoreLocation()}Admin/Przelewy24PaymentSettings/Configure";

    /// <summary>
    /// Install the plugin: default settings, locale resources and the reconciliation task
    /// </summary>
    public override async Task InstallAsync()
    {
        // Default settings: sandbox on, order created before payment, method list shown.
        // Description and currencies take the plugin defaults.
        await _settingService.SaveSettingAsync(new Przelewy24PaymentSettings
        {
            UseSandbox = true,
            CreateOrderMode = CreateOrderMode.BeforePayment,
            ShowPaymentMethods = true,
            EnabledMethods = "",
            Description = Przelewy24Defaults.DefaultDescription,
            SupportedCurrencies = Przelewy24Defaults.DefaultSupportedCurrencies,
            RedirectionTip = "",
            SerialNumber = ""
        });

        await InstallLocaleResources.UpdateAsync();

        // The task is inserted only when no task of this type exists, so reinstalling does not
        // create a duplicate.
        if (await _scheduleTaskService.GetTaskByTypeAsync(Przelewy24Defaults.TaskType) == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = Przelewy24Defaults.TaskName,
                Seconds = Przelewy24Defaults.TaskSeconds,
                Type = Przelewy24Defaults.TaskType,
                Enabled = true,
                StopOnError = false
            });
        }

        // Runs after the plugin's own setup.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin: settings, locale resources and the task go
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Removes every stored setting of the settings class.
        await _settingService.DeleteSettingAsync<Przelewy24PaymentSettings>();

        // Each delete removes all resources whose key starts with that prefix.
        foreach (var prefix in InstallLocaleResources.Prefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        // The task is found by type, so a task named differently is still removed.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(Przelewy24Defaults.TaskType);
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    #endregion
}
