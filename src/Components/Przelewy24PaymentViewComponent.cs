/*
 * Builds the Przelewy24 payment-info panel shown at checkout for the current store. InvokeAsync
 * loads store settings, fills a PaymentInfoModel, and then runs a series of gates: license status,
 * configured credentials, a chargeable currency and, in after-payment mode, cart warnings. Any
 * failing gate adds a warning and renders the view early. Otherwise it optionally loads the
 * gateway's payment methods for the cart total via LoadPaymentMethodsAsync, adds start-payment and
 * terms-of-service links in after-payment mode, and renders the resolved view. Debug output goes
 * through LogAsync only when the debug setting is on.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using MelveVo.Plugin.Payments.Przelewy24Payment.Models;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;
using System.Net;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Components;

[ViewComponent(Name = "Przelewy24Payment")]
public class Przelewy24PaymentViewComponent : NopViewComponent
{
    #region Fields

    private readonly IPrzelewy24PaymentManager _przelewy24PaymentManager;
    private readonly ICurrencyService _currencyService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ILocalizationService _localizationService;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _nopLogger;
    private readonly CommonSettings _commonSettings;
    private readonly OrderSettings _orderSettings;
    private readonly TestDataPlugin _testDataPlugin;

    /// <summary>
    /// Read once in the constructor from the injected settings, not from the per-store settings
    /// that InvokeAsync loads, so it gates debug logging independently of the current store.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public Przelewy24PaymentViewComponent(IPrzelewy24PaymentManager przelewy24PaymentManager,
        ICurrencyService currencyService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ILocalizationService localizationService,
        INopUrlHelper nopUrlHelper,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CommonSettings commonSettings,
        OrderSettings orderSettings,
        Przelewy24PaymentSettings przelewy24PaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _przelewy24PaymentManager = przelewy24PaymentManager;
        _currencyService = currencyService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _localizationService = localizationService;
        _nopUrlHelper = nopUrlHelper;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _nopLogger = logger;
        _commonSettings = commonSettings;
        _orderSettings = orderSettings;
        _testDataPlugin = vsn;

        _showDebugInfo = przelewy24PaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes only when debug info is enabled and a logger was injected, so callers need no checks
    /// of their own.
    /// </summary>
    async Task LogAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Prefers the localized RedirectionTip setting for the working language and store, which is
    /// returned as stored. Otherwise it falls back to a resource string that is HTML-encoded and
    /// wrapped in a centered bold paragraph. If both are blank, it returns an empty string.
    /// </summary>
    private async Task<string> GetRedirectionTipAsync(Przelewy24PaymentSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var text = await _localizationService.GetLocalizedSettingAsync(settings, s => s.RedirectionTip, language.Id, storeId, true, true);

        if (!string.IsNullOrWhiteSpace(text))
            return text;

        text = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Przelewy24.Redirection");

        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : "<p style=\"text-align: center; font-weight: bold;\">" + WebUtility.HtmlEncode(text) + "</p>";
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _przelewy24PaymentManager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            ShowPaymentMethods = settings.ShowPaymentMethods,
            ShowP24Terms = settings.AcceptP24TermsInStore,
            RedirectionTip = await GetRedirectionTipAsync(settings, store.Id)
        };

        // The view path is resolved before the gates so every early return renders the same view.
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync(Przelewy24Defaults.ViewName);

        LicenseStatus status;
        try
        {
            status = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            try
            {
                await _nopLogger.ErrorAsync(ex.Message, ex);
            }
            catch { }
            // A failed license lookup is logged, with logging errors swallowed, and treated as
            // Registered so the panel still renders instead of throwing.
            status = LicenseStatus.Registered;
        }

        // Expired or trial-expired licenses stop here with only the license message, before any
        // credentials, currency or cart work.
        if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return await ViewAsync(viewPath, model);
        }

        if (!_przelewy24PaymentManager.HasCredentials(settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Przelewy24.PleaseEnterPosIdCrcAndApiKey"));
            return await ViewAsync(viewPath, model);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // No chargeable currency for the working currency means payment cannot proceed, so a
        // warning naming the currency code is shown; the null-safe access leaves the code blank if
        // no working currency exists.
        if (await _przelewy24PaymentManager.GetChargeCurrencyAsync(settings, workingCurrency) == null)
        {
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Przelewy24.CurrencyNo"), workingCurrency?.CurrencyCode));
            return await ViewAsync(viewPath, model);
        }

        var afterPayment = settings.CreateOrderMode == CreateOrderMode.AfterPayment;
        // When the order is created before payment and no method list is wanted, nothing below is
        // needed, so the cart is never loaded.
        if (!afterPayment && !settings.ShowPaymentMethods)
            return await ViewAsync(viewPath, model);

        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        // Only after-payment mode validates the cart here. Any warning from the manager stops
        // rendering before methods or links are added.
        if (afterPayment)
        {
            foreach (var warning in await _przelewy24PaymentManager.GetCartWarningsAsync(cart, customer, store, settings))
            {
                model.Warnings.Add(warning);
            }

            if (model.Warnings.Any())
                return await ViewAsync(viewPath, model);
        }

        // An empty cart yields a null total, which skips the method list below; a zero total also
        // skips it.
        var orderTotal = cart.Any() ? (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal : null;

        if (settings.ShowPaymentMethods && orderTotal.HasValue && orderTotal.Value > 0)
        {
            await LoadPaymentMethodsAsync(model, settings, orderTotal.Value);
        }

        if (afterPayment)
        {
            // The start URL uses the current request's protocol so the generated link matches http
            // or https.
            model.StartPaymentUrl = Url.RouteUrl(Przelewy24Defaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
            model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
            if (model.TermsOfServiceRequired)
            {
                model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync(Przelewy24Defaults.TermsOfServiceSystemName);
                model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = Przelewy24Defaults.TermsOfServiceSystemName });
            }
        }

        string hookName = "";
        try
        {
            // A missing route value becomes an empty string; a non-string value makes the cast
            // throw, which the catch also turns into an empty string.
            hookName = ((string)RouteData.Values[Przelewy24Defaults.ExternalCheckoutRouteDataName]) ?? "";
        }
        catch
        {
            hookName = "";
        }
        // The flag is set whenever the route value differs from the configured value, ignoring
        // case, including when the route value is absent.
        if (!hookName.Equals(Przelewy24Defaults.ExternalCheckoutRouteDataValue, StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }

        // Checked here as well as inside LogAsync, so the interpolated message is not built when
        // debugging is off.
        if (_showDebugInfo)
        {
            await LogAsync($"{Przelewy24Defaults.LogPrefix} InvokeAsync: hookName={hookName}, mode={settings.CreateOrderMode}, startUrl={model.StartPaymentUrl}, orderTotal={orderTotal}, methods={model.Methods.Count}, acceptTerms={model.ShowP24Terms}, tos={model.TermsOfServiceRequired}");
        }

        return await ViewAsync(viewPath, model);
    }

    /// <summary>
    /// Fills model.Methods with the gateway's methods for the cart total. Any exception is logged
    /// and swallowed, so the view still renders with whatever methods were added.
    /// </summary>
    private async Task LoadPaymentMethodsAsync(PaymentInfoModel model, Przelewy24PaymentSettings settings, decimal orderTotal)
    {
        try
        {
            // The charge currency is resolved again because InvokeAsync does not pass it; a null
            // result leaves the list empty.
            var chargeCurrency = await _przelewy24PaymentManager.GetChargeCurrencyAsync(settings, await _workContext.GetWorkingCurrencyAsync());
            if (chargeCurrency == null)
                return;

            // The cart total is in the primary store currency and is converted into the charge
            // currency before querying the gateway.
            var totalInCharge = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal, chargeCurrency);

            var language = await _workContext.GetWorkingLanguageAsync();
            var methodsLanguage = Przelewy24LanguageHelper.MethodsLanguage(language?.LanguageCulture);

            // The amount is rounded to two decimals away from zero before ToMinor, e.g. 12.345
            // becomes 12.35. The list is requested in a language derived from the working
            // language's culture.
            var methods = await _przelewy24PaymentManager.GetCheckoutMethodsAsync(settings, Przelewy24Amount.ToMinor(Math.Round(totalInCharge, 2, MidpointRounding.AwayFromZero)), chargeCurrency.CurrencyCode, methodsLanguage);
            foreach (var method in methods)
            {
                model.Methods.Add(new Przelewy24MethodModel
                {
                    Id = method.Id,
                    Name = !string.IsNullOrWhiteSpace(method.Name) ? method.Name : method.Id.ToString(),
                    ImageUrl = string.IsNullOrWhiteSpace(method.ImgUrl) ? method.MobileImgUrl : method.ImgUrl,
                    Group = method.Group
                });
            }
        }
        catch (Exception ex)
        {
            await _nopLogger.ErrorAsync("Przelewy24: payment methods list failed: " + ex.Message, ex);
        }
    }


    #endregion
}
