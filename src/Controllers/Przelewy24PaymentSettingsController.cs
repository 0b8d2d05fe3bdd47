/*
 * Serves the admin configuration page of the Przelewy24 payment plugin. The GET Configure action
 * loads the settings for the active store scope and builds the view model, showing secrets only in
 * masked form. It also asks the gateway for the payment-method list, builds channel checkboxes
 * from a bitmask, and reads the license state, the per-store override flags and several warnings.
 * The save and test-connection posts share the Configure action name and are told apart by the
 * submit button. Both end by calling the GET action again, so the page is always rebuilt from
 * stored settings. The debug flag is read once at construction and gates LogDebugAsync.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using MelveVo.Plugin.Payments.Przelewy24Payment.Models;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Controllers;

/// <summary>
/// Admin-area controller. Every public action checks the MANAGE_PAYMENT_METHODS permission through
/// its attribute.
/// </summary>
public class Przelewy24PaymentSettingsController : BaseAdminController
{
    private readonly IPrzelewy24PaymentManager _przelewy24PaymentManager;
    private readonly IPrzelewy24ApiClient _apiClient;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ICurrencyService _currencyService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    /// <summary>
    /// Copied from the injected settings in the constructor and never refreshed, so a change saved
    /// during this request only takes effect on a later request.
    /// </summary>
    private bool _showDebugInfo = false;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ZENDATRALogger _zendatraLogger;

    public Przelewy24PaymentSettingsController(
        IPrzelewy24PaymentManager przelewy24PaymentManager,
        IPrzelewy24ApiClient apiClient,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        ICurrencyService currencyService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IWorkContext workContext,
        ILogger logger,
        CurrencySettings currencySettings,
        Przelewy24PaymentSettings przelewy24PaymentSettings,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger
        )
    {
        _przelewy24PaymentManager = przelewy24PaymentManager;
        _apiClient = apiClient;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _currencyService = currencyService;
        _languageService = languageService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _workContext = workContext;
        _logger = logger;
        _currencySettings = currencySettings;
        _testDataPlugin = testDataPlugin;
        // Reads the flag from the injected settings object, not from the store-scoped load that
        // the actions do, so it can differ from the value shown for a specific store.
        _showDebugInfo = przelewy24PaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Writes to the plugin's own logger only while the debug flag is on; otherwise it returns at
    /// once and the message is dropped.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (!_showDebugInfo) return;
        await _zendatraLogger.LogMessageAsync(message);
    }

    private string LogFilePath(string file)
    {
        return PluginLog.Folder + "/" + file + ".ExtendedLog.log";
    }

    /// <summary>
    /// Shows the license text as an error notification when the helper returns any non-empty
    /// message; with no message it shows nothing.
    /// </summary>
    private async Task ShowLicenseMessageAsync()
    {
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(message))
            ErrorNotification(message, true);
    }

    /// <summary>
    /// The working language may be null; the null-conditional then passes a null culture to the
    /// helper, which picks the language used for method names from the gateway.
    /// </summary>
    private async Task<string> GetLanguageAsync() => Przelewy24LanguageHelper.MethodsLanguage((await _workContext.GetWorkingLanguageAsync())?.LanguageCulture);

    /// <summary>
    /// These wrappers default to HTML-encoding, so resource strings holding markup appear as text
    /// unless encode is false.
    /// </summary>
    private void ErrorNotification(string message, bool encode = true) => _notificationService.ErrorNotification(message, encode);
    private void WarningNotification(string message, bool encode = true) => _notificationService.WarningNotification(message, encode);
    private void SuccessNotification(string message, bool encode = true) => _notificationService.SuccessNotification(message, encode);

    /// <summary>
    /// Fills model.AvailableMethods for the stored settings. MethodListLoaded starts false and
    /// turns true only after a successful non-empty load, so every early exit leaves it false with
    /// MethodListError set.
    /// </summary>
    private async Task LoadAsync(ConfigurationModel model, Przelewy24PaymentSettings settings)
    {
        model.MethodListLoaded = false;

        // Without stored credentials no gateway call is made, and the page shows the empty-list
        // resource instead.
        if (!_przelewy24PaymentManager.HasCredentials(settings))
        {
            model.MethodListError = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MethodListEmpty");
            return;
        }

        IList<Domain.Api.P24PaymentMethod> methods;

        // Any exception from the gateway call is caught here, logged as a warning and shown inside
        // the localized error text, so a gateway failure never breaks the page.
        try
        {
            methods = await _przelewy24PaymentManager.GetAllMethodsAsync(settings, await GetLanguageAsync());
        }
        catch (Exception ex)
        {
            await _logger.WarningAsync($"{Przelewy24Defaults.PluginSystemName} method-list load failed: {ex.Message}", ex);
            model.MethodListError = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MethodListError"), ex.Message);
            return;
        }

        // The property pattern skips null entries and any method whose Id is zero or negative. A
        // missing name falls back to the Id text, and a missing image falls back to the mobile
        // image. A method is pre-checked only when EnabledMethods is non-blank, so an empty stored
        // list shows every box unchecked.
        foreach (var m in methods.Where(m => m is { Id: > 0 }))
        {
            model.AvailableMethods.Add(new ConfigurationModel.MethodListModel
            {
                Id = m.Id,
                Name = !string.IsNullOrWhiteSpace(m.Name) ? m.Name : m.Id.ToString(),
                ImageUrl = string.IsNullOrWhiteSpace(m.ImgUrl) ? m.MobileImgUrl : m.ImgUrl,
                Group = m.Group,
                Status = m.Status,
                Selected = !string.IsNullOrWhiteSpace(settings.EnabledMethods) &&
                           _przelewy24PaymentManager.IsMethodEnabled(settings, m.Id)
            });
        }

        // This flag is posted back with the form; the save action writes EnabledMethods only when
        // it is true, so a failed load cannot wipe the stored selection.
        model.MethodListLoaded = model.AvailableMethods.Any();
        if (!model.MethodListLoaded)
            model.MethodListError = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MethodListEmptyResponse");
    }

    /// <summary>
    /// Treats channel as a bitmask and adds one checkbox per entry in Przelewy24Codes.Channels. The
    /// resource key is built from the bit value itself. For example, if Channels held 1, 2 and 4, a
    /// stored channel of 5 would check 1 and 4 and leave 2 unchecked.
    /// </summary>
    private async Task LoadChannelsAsync(ConfigurationModel model, int channel)
    {
        foreach (var bit in Przelewy24Codes.Channels)
        {
            var item = new ConfigurationModel.ChannelModel { Value = bit };

            item.Name = await _localizationService.GetResourceAsync($"ZENDATRA.Przelewy24Payment.Configuration.Channel{bit}");
            item.Selected = (channel & bit) == bit;

            model.AvailableChannels.Add(item);
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, upper-cases each code, and keeps only three-letter
    /// alphabetic codes without duplicates. For example, " pln; eur,EUR x1" gives "PLN,EUR",
    /// because "x1" is dropped for length. Null input, or input with no valid code, falls back to
    /// the plugin's default currency list.
    /// </summary>
    private static string NormalizeCurrencyList(string value)
    {
        var normalized = (value ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim().ToUpperInvariant())
            .Where(code => code.Length == 3 && code.All(char.IsLetter))
            .Distinct()
            .ToList();

        return normalized.Any() ? string.Join(",", normalized) : Przelewy24Defaults.DefaultSupportedCurrencies;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure()
    {
        // Awaited first, so it completes before any resource string is read below.
        await InstallLocaleResources.UpdateAsync();

        // A scope of 0 is the all-stores configuration; the override flags further down are read
        // only for a specific store.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<Przelewy24PaymentSettings>(storeId);

        // CrcKey and ApiKey are never put into the model in clear; only their masked forms are.
        // The save action keeps a stored secret whenever its posted field is blank.
        var model = new ConfigurationModel
        {
            UseSandbox = settings.UseSandbox,
            MerchantId = settings.MerchantId,
            PosId = settings.PosId,
            CrcKeyMasked = Przelewy24TextHelper.Mask(settings.CrcKey),
            ApiKeyMasked = Przelewy24TextHelper.Mask(settings.ApiKey),
            NotificationUrl = _przelewy24PaymentManager.GetNotificationUrl(),
            RefundNotificationUrl = _przelewy24PaymentManager.GetRefundNotificationUrl(),
            CreateOrderModeId = (int)settings.CreateOrderMode,
            CreateOrderModeValues = await settings.CreateOrderMode.ToSelectListAsync(),
            SkipPaymentInfo = settings.SkipPaymentInfo,
            ShowPaymentMethods = settings.ShowPaymentMethods,
            AcceptP24TermsInStore = settings.AcceptP24TermsInStore,
            RedirectionTip = settings.RedirectionTip,
            Description = settings.Description,
            WaitForResult = settings.WaitForResult,
            TimeLimit = settings.TimeLimit,
            SupportMultiCurrency = settings.SupportMultiCurrency,
            SupportedCurrencies = settings.SupportedCurrencies,
            SendCart = settings.SendCart,
            CheckNotificationIp = settings.CheckNotificationIp,
            AdditionalFee = settings.AdditionalFee,
            AdditionalFeePercentage = settings.AdditionalFeePercentage,
            showDebugInfo = settings.showDebugInfo,
            SerialNumber = settings.SerialNumber,
            ActiveStoreScopeConfiguration = storeId
        };

        // Fills the per-language RedirectionTip values for the locale tabs from the localized
        // settings.
        await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
        {
            locale.RedirectionTip = await _localizationService
                .GetLocalizedSettingAsync(settings, s => s.RedirectionTip, languageId, 0, false, false);
        });

        // This calls the gateway on every page render when credentials are stored, including the
        // re-render after each save or test.
        await LoadAsync(model, settings);
        await LoadChannelsAsync(model, settings.Channel);

        // The sandbox/production label appears only once a merchant id is set.
        if (settings.MerchantId > 0)
        {
            model.ApiMode = await _localizationService.GetResourceAsync(settings.UseSandbox
                ? "ZENDATRA.Przelewy24Payment.Fields.UseSandbox.Sandbox"
                : "ZENDATRA.Przelewy24Payment.Fields.UseSandbox.Production");
        }

        model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

        // Each flag records whether the selected store has its own value for that setting, which
        // the view uses for its override checkboxes.
        if (storeId > 0)
        {
            model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseSandbox, storeId);
            model.MerchantId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MerchantId, storeId);
            model.PosId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PosId, storeId);
            model.CrcKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CrcKey, storeId);
            model.ApiKey_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiKey, storeId);
            model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateOrderMode, storeId);
            model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipPaymentInfo, storeId);
            model.ShowPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShowPaymentMethods, storeId);
            model.EnabledMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EnabledMethods, storeId);
            model.AcceptP24TermsInStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AcceptP24TermsInStore, storeId);
            model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectionTip, storeId);
            model.Description_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Description, storeId);
            model.WaitForResult_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaitForResult, storeId);
            model.TimeLimit_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TimeLimit, storeId);
            model.Channel_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Channel, storeId);
            model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SupportMultiCurrency, storeId);
            model.SupportedCurrencies_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SupportedCurrencies, storeId);
            model.SendCart_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendCart, storeId);
            model.CheckNotificationIp_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CheckNotificationIp, storeId);
            model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdditionalFee, storeId);
            model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdditionalFeePercentage, storeId);
        }

        // License errors from the helper are each shown as a separate error notification.
        if (_testDataPlugin.HasErrors())
        {
            foreach (var err in _testDataPlugin.GetErrors())
                ErrorNotification(err, true);
        }

        await ShowLicenseMessageAsync();

        var notificationUrl = model.NotificationUrl ?? "";

        if (notificationUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
            notificationUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            var localhostMsg = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.LocalhostNotification");
            WarningNotification(localhostMsg);
        }

        // If the primary currency id does not resolve, the check is skipped silently. Otherwise
        // the store currency code is tested against the configured supported list.
        var storeCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        if (storeCurrency != null && !_przelewy24PaymentManager.IsCurrencySupported(settings, storeCurrency.CurrencyCode))
        {
            var warning = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.StoreCurrencyNotSupported");

            WarningNotification(string.Format(warning, storeCurrency.CurrencyCode));
        }

        // The view path is built from the plugin folder rather than resolved by convention.
        return View($"{PluginLog.Folder}/Views/Configure.cshtml", model);
    }

    /// <summary>
    /// The save handler, chosen when the form was submitted with the "save" button. An invalid
    /// model state re-renders the page without saving anything.
    /// </summary>
    [HttpPost]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid) return await Configure();

        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<Przelewy24PaymentSettings>(storeId);

        settings.UseSandbox = model.UseSandbox;
        // Negative ids are clamped to 0. A merchant id of 0 then triggers the MerchantIdMissing
        // warning further down after the save.
        settings.MerchantId = Math.Max(0, model.MerchantId);
        settings.PosId = Math.Max(0, model.PosId);

        // Blank secret fields keep the stored value, because the page only ever shows masked text.
        // As a result, this form cannot clear a stored key.
        if (!string.IsNullOrWhiteSpace(model.CrcKey))
            settings.CrcKey = model.CrcKey.Trim();

        if (!string.IsNullOrWhiteSpace(model.ApiKey))
            settings.ApiKey = model.ApiKey.Trim();

        // An id that is not a defined CreateOrderMode member keeps the previous mode, so tampered
        // or stale form values are ignored.
        settings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId) ? (CreateOrderMode)model.CreateOrderModeId : settings.CreateOrderMode;

        settings.SkipPaymentInfo = model.SkipPaymentInfo;
        settings.ShowPaymentMethods = model.ShowPaymentMethods;

        // Save only when the admin page had methods loaded.
        if (model.MethodListLoaded)
        {
            // Non-positive and repeated ids are dropped. For example, [3, 0, 3, 7] is stored as
            // "3,7", and an empty selection is stored as an empty string.
            var enabled = (model.SelectedMethodIds ?? new List<int>()).Where(id => id > 0).Distinct().ToList();

            settings.EnabledMethods = enabled.Any() ? string.Join(",", enabled) : "";
        }

        settings.AcceptP24TermsInStore = model.AcceptP24TermsInStore;
        settings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
        // Angle brackets become spaces before trimming. A blank result gets the default
        // description, and a long one is cut to DescriptionMaxLength characters.
        settings.Description = (model.Description ?? "").Replace('<', ' ').Replace('>', ' ').Trim();

        if (string.IsNullOrWhiteSpace(settings.Description))
        {
            settings.Description = Przelewy24Defaults.DefaultDescription;
        }

        if (settings.Description.Length > Przelewy24Defaults.DescriptionMaxLength)
        {
            settings.Description = settings.Description.Substring(0, Przelewy24Defaults.DescriptionMaxLength);
        }

        settings.WaitForResult = model.WaitForResult;

        // Limited to 0 through 99; for example, 150 becomes 99 and -5 becomes 0. The warning
        // reports the value actually stored.
        settings.TimeLimit = Math.Clamp(model.TimeLimit, 0, 99);
        if (settings.TimeLimit != model.TimeLimit)
        {
            var timeLimitWarning = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.TimeLimitInvalid");

            WarningNotification(string.Format(timeLimitWarning, settings.TimeLimit));
        }

        // Values not in Przelewy24Codes.Channels are discarded and the rest are ORed together. For
        // example, if Channels held 1, 2 and 4, a posting of [1, 4, 4, 8] would store 5.
        settings.Channel = (model.SelectedChannels ?? new List<int>())
            .Where(bit => Przelewy24Codes.Channels.Contains(bit))
            .Distinct()
            .Aggregate(0, (sum, bit) => sum | bit);

        settings.SupportMultiCurrency = model.SupportMultiCurrency;
        settings.SupportedCurrencies = NormalizeCurrencyList(model.SupportedCurrencies);
        settings.SendCart = model.SendCart;
        settings.CheckNotificationIp = model.CheckNotificationIp;
        settings.AdditionalFee = model.AdditionalFee;
        settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
        settings.showDebugInfo = model.showDebugInfo;
        settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

        // These two are always written at the all-stores scope, whatever store is selected, so
        // they act globally.
        await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
        await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);

        // Each setting is saved for the selected scope according to its override checkbox. Every
        // call passes clearCache false, so the cache is cleared once after the whole batch.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MerchantId, model.MerchantId_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PosId, model.PosId_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CrcKey, model.CrcKey_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, model.ApiKey_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShowPaymentMethods, model.ShowPaymentMethods_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnabledMethods, model.EnabledMethods_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AcceptP24TermsInStore, model.AcceptP24TermsInStore_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Description, model.Description_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaitForResult, model.WaitForResult_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TimeLimit, model.TimeLimit_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Channel, model.Channel_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupportedCurrencies, model.SupportedCurrencies_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendCart, model.SendCart_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CheckNotificationIp, model.CheckNotificationIp_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);

        // Clears the setting cache once, after the batch of saves with caching disabled.
        await _settingService.ClearCacheAsync();

        // Runs before the locale loop so that a default-scope RedirectionTip setting exists when
        // the localized values are written.
        if (!await _settingService.SettingExistsAsync(settings, x => x.RedirectionTip, 0))
        {
            await _settingService.SaveSettingAsync(settings, x => x.RedirectionTip, 0, true);
        }

        // Also drops the all-settings dictionary from the static cache, so later reads in this
        // request see the new values.
        await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

        // Each locale's tip is trimmed and saved; a null tip is stored as an empty string.
        foreach (var locale in model.Locales)
            await _localizationService.SaveLocalizedSettingAsync(settings, x => x.RedirectionTip, locale.LanguageId, (locale.RedirectionTip ?? "").Trim());

        // Awaited only after every setting, including SerialNumber, has been saved.
        await _testDataPlugin.RefreshRegisterAsync();

        if (settings.MerchantId <= 0)
        {
            var warning = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MerchantIdMissing");
            WarningNotification(warning, true);
        }

        // Logs when either the flag read at construction or the newly submitted flag is on, so
        // switching debugging on logs this very save. Secrets appear only masked.
        if (_showDebugInfo || model.showDebugInfo)
        {
            await _zendatraLogger.LogMessageAsync(
            $"Update configure settings: storeId={storeId}, sandbox={settings.UseSandbox}, " +
            $"merchant={settings.MerchantId}, pos={settings.PosId}, " +
            $"crc={Przelewy24TextHelper.Mask(settings.CrcKey)}, key={Przelewy24TextHelper.Mask(settings.ApiKey)}, " +
            $"mode={settings.CreateOrderMode}, showMethods={settings.ShowPaymentMethods}, enabledMethods={settings.EnabledMethods}, " +
            $"timeLimit={settings.TimeLimit}, channel={settings.Channel}, currencies={settings.SupportedCurrencies}");
        }

        var message = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.SettingsSaved");

        SuccessNotification(message, true);
        // Clears the posted state so the re-rendered view takes its values from the freshly loaded
        // settings rather than the submitted form.
        ModelState.Clear();

        return await Configure();
    }

    /// <summary>
    /// Runs when the form is submitted with the "testconnection" button. It tests the credentials
    /// already stored for the scope, not the posted fields, so unsaved edits are not tested.
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<Przelewy24PaymentSettings>(storeId);

        model.MethodListLoaded = false;

        // Without stored credentials, the gateway is not contacted and the page is re-rendered.
        if (!_przelewy24PaymentManager.HasCredentials(settings))
        {
            model.MethodListError = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MethodListEmpty");
            return await Configure();
        }

        try
        {
            // Only Przelewy24Exception is handled here; any other exception from the access check
            // is not caught by this action.
            var response = await _apiClient.TestAccessAsync(settings);
            var message = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.ConnectionSuccessful");
            SuccessNotification(message);

            await LogDebugAsync($"TestConnection OK. Store={storeId}, Merchant={settings.MerchantId}, Status={response}");
        }
        catch (Przelewy24Exception ex)
        {
            await _logger.WarningAsync($"{Przelewy24Defaults.PluginSystemName} TestConnection failed: {ex.Message}", ex);

            ErrorNotification(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.ConnectionFailed"), ex.Message));
            // The gateway status from the exception is logged only while debugging is on.
            await LogDebugAsync($"TestConnection failed. Store={storeId}, Message={ex.Message}, Status={ex.Status}");

            return await Configure();
        }

        IList<Domain.Api.P24PaymentMethod> methods;

        // After a successful access test, the method list is fetched again. A failure here is
        // logged as an error, whereas LoadAsync logs the same kind of failure as a warning.
        try
        {
            methods = await _przelewy24PaymentManager.GetAllMethodsAsync(settings, await GetLanguageAsync());
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{Przelewy24Defaults.PluginSystemName} method-list decode failed: {ex.Message}", ex);

            model.MethodListError = string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MethodListError"), ex.Message);
            return await Configure();
        }

        // Uses the same filtering and fallbacks as LoadAsync: null entries and non-positive ids
        // are skipped, and the name and image fall back when blank.
        foreach (var m in methods.Where(m => m is { Id: > 0 }))
        {
            model.AvailableMethods.Add(new ConfigurationModel.MethodListModel
            {
                Id = m.Id,
                Name = !string.IsNullOrWhiteSpace(m.Name) ? m.Name : m.Id.ToString(),
                ImageUrl = string.IsNullOrWhiteSpace(m.ImgUrl) ? m.MobileImgUrl : m.ImgUrl,
                Group = m.Group,
                Status = m.Status,
                Selected = !string.IsNullOrWhiteSpace(settings.EnabledMethods) &&
                           _przelewy24PaymentManager.IsMethodEnabled(settings, m.Id)
            });
        }

        model.MethodListLoaded = model.AvailableMethods.Any();

        if (!model.MethodListLoaded)
        {
            model.MethodListError = await _localizationService.GetResourceAsync("ZENDATRA.Przelewy24Payment.Configuration.MethodListEmptyResponse");
        }

        // Re-renders through the GET action, which loads the settings and the method list again on
        // its own.
        return await Configure();
    }

    /// <summary>
    /// Empties the plugin log file, then returns to the configuration page in the Admin area.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public IActionResult ClearLogFile()
    {
        _zendatraLogger.ClearLogFile();
        return RedirectToAction(nameof(Configure), null, new { area = "Admin" });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> GetLogFile()
    {
        var bytes = await _zendatraLogger.ReadAllBytesAsync();

        if (bytes != null)
        {
            return File(bytes, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
        }

        return RedirectToAction(nameof(Configure), null, new { area = "Admin" });
    }

    /// <summary>
    /// Asks the license helper to renew the trial period. On failure, the helper's debug text is
    /// logged only while debugging is on, and its errors are each shown as a notification. Both
    /// outcomes redirect back to the configuration page.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
    public async Task<IActionResult> ExtendTrial()
    {
        if (await _testDataPlugin.RenewTrialPeriodAsync())
        {
            SuccessNotification("ZENDATRA.Przelewy24Payment.TrialPeriodRenewed", true);
        }
        else
        {
            await LogDebugAsync(_testDataPlugin.GetDebug());

            if (_testDataPlugin.HasErrors())
            {
                foreach (var err in _testDataPlugin.GetErrors())
                    ErrorNotification(err, true);
            }
        }

        return RedirectToAction(nameof(Configure), null, new { area = "Admin" });
    }
}
