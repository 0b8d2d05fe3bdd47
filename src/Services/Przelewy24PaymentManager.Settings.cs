/*
 * Wires the Przelewy24 payment manager's services and settings, runs a reconciliation pass over
 * pending gateway transactions, and supplies the settings, URL, currency, amount and cart helpers
 * that the payment flow uses. ReconcileAsync picks a batch of transactions that are neither too
 * new nor too old, asks the gateway for each one's status through GetPaymentDataAsync, and
 * confirms, expires or rejects each one accordingly. Settings are loaded per store and kept in a
 * local dictionary for one run, which the refund check at the end also uses.
 * GetChargeCurrencyAsync and GetOrderAmountAsync pick a currency that Przelewy24 accepts.
 * GetOrderAmountAsync converts and rounds the amount and turns it into minor units through
 * Przelewy24Amount.ToMinor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    #region Ctor

    public Przelewy24PaymentManager(IPrzelewy24ApiClient apiClient,
        IPrzelewy24TransactionService transactionService,
        IAddressService addressService,
        ICountryService countryService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IProductService productService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IOrderProcessingService orderProcessingService,
        IPriceCalculationService priceCalculationService,
        IPriceFormatter priceFormatter,
        ITaxService taxService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStoreService storeService,
        IStaticCacheManager staticCacheManager,
        ILocker locker,
        IHttpContextAccessor httpContextAccessor,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        ShoppingCartSettings shoppingCartSettings,
        Przelewy24PaymentSettings przelewy24PaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _transactionService = transactionService;
        _addressService = addressService;
        _countryService = countryService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _productService = productService;
        _orderService = orderService;
        _currencyService = currencyService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _orderProcessingService = orderProcessingService;
        _priceCalculationService = priceCalculationService;
        _priceFormatter = priceFormatter;
        _taxService = taxService;
        _settingService = settingService;
        _localizationService = localizationService;
        _languageService = languageService;
        _storeService = storeService;
        _staticCacheManager = staticCacheManager;
        _locker = locker;
        _httpContextAccessor = httpContextAccessor;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _currencySettings = currencySettings;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
        _shoppingCartSettings = shoppingCartSettings;
        // Only the showDebugInfo flag is copied at construction. LogAsync's log level and the
        // debug line in GetOrderAmountAsync follow the injected settings, not the per-store
        // settings that reconciliation loads.
        _showDebugInfo = przelewy24PaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Reconciliation

    public virtual async Task ReconcileAsync()
    {
        var now = DateTime.UtcNow;

        //cache settings per store to avoid repeated database hits
        var settingsByStore = new Dictionary<int, Przelewy24PaymentSettings>();

        // Loads each store's settings through LoadSettingsAsync at most once per run, however many
        // transactions in the batch belong to that store.
        async Task<Przelewy24PaymentSettings> getSettingsAsync(int storeId)
        {
            if (!settingsByStore.TryGetValue(storeId, out var value))
            {
                value = await LoadSettingsAsync(storeId);
                settingsByStore[storeId] = value;
            }

            return value;
        }

        // Picks transactions created after the max-age cutoff and before the min-age cutoff, so
        // very fresh ones are left to the normal notification flow. The batch size caps how many
        // are handled in one run.
        var transactions = await _transactionService.GetTransactionsToReconcileAsync(
            now.AddHours(-Przelewy24Defaults.ReconcileMaxAgeHours),
            now.AddMinutes(-Przelewy24Defaults.ReconcileMinAgeMinutes),
            Przelewy24Defaults.ReconcileBatchSize);

        foreach (var transaction in transactions)
        {
            try
            {
                var settings = await getSettingsAsync(transaction.StoreId);
                // Stores missing a merchant id, CRC key or API key are skipped. Their transactions
                // are left untouched and can come back in a later run.
                if (!HasCredentials(settings))
                    continue;

                var data = await GetPaymentDataAsync(transaction);
                // The gateway returned no payment data, so the transaction is saved without a
                // status change and the loop moves on.
                if (data == null)
                {
                    await _transactionService.UpdateTransactionAsync(transaction);
                    continue;
                }

                if (data.IsPaid)
                {
                    var confirmResult = await ProcessConfirmedPaymentAsync(transaction, data,
                        "Przelewy24 payment confirmed by reconciliation");
                    await LogAsync($"Reconciliation: transaction {transaction.SessionId}, P24 status={data.P24Status}, confirm result={confirmResult.State}, orderId={confirmResult.Order?.Id}");

                    // Re-reads the record because confirming may already have saved it. The fresh
                    // copy is saved again only if its UpdatedOnUtc is still before this run's
                    // start, so the stale in-memory object never overwrites the confirmed state.
                    var refreshed = await _transactionService.GetTransactionByIdAsync(transaction.Id);
                    if (refreshed?.UpdatedOnUtc < now)
                        await _transactionService.UpdateTransactionAsync(refreshed);
                }
                else if (data.P24Status == Przelewy24Codes.StatusNoPayment)
                {
                    //still waiting; expire if too old, otherwise refresh the timestamp
                    var limit = settings.TimeLimit > 0
                        ? TimeSpan.FromMinutes(settings.TimeLimit + 60)
                        : TimeSpan.FromHours(24);

                    // Only Registered transactions expire here. For example, a TimeLimit of 15
                    // gives a 75-minute limit, while a TimeLimit of 0 or less gives 24 hours.
                    if (transaction.Status == Przelewy24TransactionStatus.Registered && now - transaction.CreatedOnUtc > limit)
                        transaction.Status = Przelewy24TransactionStatus.Expired;

                    await _transactionService.UpdateTransactionAsync(transaction);
                }
                else if (data.P24Status == Przelewy24Codes.StatusReturned)
                {
                    //rejected
                    transaction.Status = Przelewy24TransactionStatus.Rejected;
                    transaction.Note = "Payment was not completed (Przelewy24 status 3)";
                    await _transactionService.UpdateTransactionAsync(transaction);
                }
            }
            catch (NoFoundOrderException ex)
            {
                // A missing order is logged at info or warning level, other failures are logged as
                // errors with the exception, and in both cases the loop continues with the next
                // transaction.
                await LogAsync("Reconciliation: " + ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Przelewy24 reconciliation failed for transaction {transaction.SessionId}: {ex.Message}", ex);
            }
        }

        // After the batch, everything older than the max-age cutoff is expired in bulk, including
        // transactions the batch never reached. The returned count is logged only when it is
        // positive.
        var expired = await _transactionService.ExpireTransactionsAsync(now.AddHours(-Przelewy24Defaults.ReconcileMaxAgeHours));
        if (expired > 0)
            await LogAsync($"Reconciliation: {expired} old Przelewy24 transaction(s) marked as expired");

        // Passes the same per-store settings cache, so the refund check does not reload settings
        // already fetched in this run.
        await CheckRefundStatusAsync(now, getSettingsAsync);
    }

    #endregion

    #region Helpers

    private Task LogAsync(string message)
    {
        // Messages are written in both cases; only the level changes: Information with debug info
        // on, Warning otherwise.
        return _showDebugInfo
            ? _logger.InformationAsync(message)
            : _logger.WarningAsync(message);
    }

    /// <summary>
    /// Prepares a cache key for the payment methods lists.
    /// </summary>
    private CacheKey PrepareMethodsCacheKey(string key, params object[] keyObjects)
    {
        // Fills the key's placeholders from keyObjects, then overrides the cache lifetime with
        // MethodsCacheMinutes.
        var cacheKey = _staticCacheManager.PrepareKey(new CacheKey(key), keyObjects);
        cacheKey.CacheTime = Przelewy24Defaults.MethodsCacheMinutes;
        return cacheKey;
    }

    private string StoreBaseUrl()
    {
        var baseUrl = _webHelper.GetStoreLocation();
        // Guarantees a final slash. The notification URL builders then strip the leading slash
        // from their path, so joining them gives exactly one separator.
        if (!baseUrl.EndsWith('/')) baseUrl += '/';
        return baseUrl;
    }

    private async Task<Currency> GetPrimaryCurrencyAsync()
    {
        // An unset (zero or negative) primary currency id gives null, so callers must handle a
        // null currency.
        if (_currencySettings.PrimaryStoreCurrencyId <= 0)
            return null;

        return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    private async Task<decimal> RoundAmountAsync(decimal amount, Currency currency)
    {
        return await _priceCalculationService.RoundPriceAsync(amount, currency);
    }

    #endregion

    #region Private helpers

    private static string GetCorrelationId(Guid value)
    {
        // "N" format gives 32 hex digits. The string is 32 digits of value, a dash and 32 random
        // digits (65 characters), cut to 41: all of value, the dash and the first 8 random digits.
        // Each call therefore gives a different id.
        return ($"{value:N}-{Guid.NewGuid():N}")[..41];
    }

    private async Task<Language> GetLanguageAsync(int languageId)
    {
        // Falls back to the first language of the current store when the id is not positive or the
        // language is missing or unpublished. The result can be null if the store has no
        // languages.
        if (languageId > 0)
        {
            var language = await _languageService.GetLanguageByIdAsync(languageId);
            if (language?.Published == true)
                return language;
        }

        var languages = await _languageService.GetAllLanguagesAsync(storeId: (await _storeContext.GetCurrentStoreAsync()).Id);
        return languages.FirstOrDefault();
    }

    private async Task<string> BuildOrderDescriptionAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId,
        decimal orderTotal, string currencyCode)
    {
        // An empty cart sums to 0 and keeps the plain description resource. Otherwise the
        // with-quantity resource is used as a format string with the quantity as its only
        // argument.
        var cartQuantity = cart.Sum(item => item.Quantity);

        var primary = await _localizationService.GetResourceAsync(Przelewy24Defaults.DescriptionResourceName);
        if (cartQuantity > 0)
            primary = string.Format(await _localizationService.GetResourceAsync(Przelewy24Defaults.DescriptionWithQuantityResourceName), cartQuantity);

        var currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
        // Both branches format the total in the currency looked up by code. Free shipping only
        // adds the localized free-shipping suffix.
        var totalText = await _orderTotalCalculationService.IsFreeShippingAsync(cart)
            ? $"{await _localizationService.GetResourceAsync(Przelewy24Defaults.DescriptionSaleResourceName)} {await _priceFormatter.FormatPriceAsync(orderTotal, true, currency)}, {await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.ShippingFree")}"
            : $"{await _localizationService.GetResourceAsync(Przelewy24Defaults.DescriptionSaleResourceName)} {await _priceFormatter.FormatPriceAsync(orderTotal, true, currency)}";

        // The description ends with the store id and the customer GUID after the customer's full
        // name and the total text.
        return $"{primary}, {await _localizationService.GetResourceAsync(Przelewy24Defaults.DescriptionCustomerResourceName)} {await _customerService.GetCustomerFullNameAsync(customer)}, {totalText}, (store: {storeId}, cs: {customer.CustomerGuid})";
    }

    private static P24CartItem CreateCartItem(Store store, string primaryName, string secondaryName, int quantity,
        long priceMinor, string productGtin)
    {
        // Clamping to at least 1 keeps the unit-price division below from dividing by zero.
        if (quantity < 1)
            quantity = 1;

        // Name falls back to the GTIN when the truncated name is null. Price is the line total
        // divided by quantity and rounded away from zero, so 1000 minor units over 3 gives 333
        // each, and quantity times price need not equal the line total.
        return new P24CartItem
        {
            SellerId = (store?.Id ?? 0).ToString(CultureInfo.InvariantCulture),
            SellerCategory = "store",
            Name = Przelewy24TextHelper.Truncate(primaryName, Przelewy24Defaults.CartNameMaxLength) ?? productGtin,
            Description = Przelewy24TextHelper.Truncate(secondaryName, Przelewy24Defaults.CartDescriptionMaxLength),
            Quantity = quantity,
            //unit price derived from the line total
            Price = (long)Math.Round((decimal)priceMinor / quantity, 0, MidpointRounding.AwayFromZero),
            Number = Przelewy24TextHelper.Truncate(productGtin, Przelewy24Defaults.CartNumberMaxLength)
        };
    }

    private async Task<List<P24CartItem>> BuildOrderCartAsync(Order order, Store store, Currency currency, decimal rate)
    {
        // Multiplies by the rate before converting, so a rate of 1 keeps primary-currency values;
        // otherwise the lines use the same rate as the charged amount.
        long ToMinor(decimal value) => Przelewy24Amount.ToMinor(value * rate);

        var items = await _orderService.GetOrderItemsAsync(order.Id);
        var lines = new List<P24CartItem>();

        foreach (var item in items)
        {
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // Items whose product can no longer be loaded get no cart line.
            if (product == null)
                continue;

            // PriceInclTax is passed as the line total; CreateCartItem divides it by the quantity
            // to get the unit price.
            lines.Add(CreateCartItem(store, product.Name, product.ShortDescription, item.Quantity, ToMinor(item.PriceInclTax), product.Gtin));
        }

        //explicit line for the shipping cost
        if (order.OrderShippingInclTax != decimal.Zero)
        {
            // Shipping is one unit, described by the shipping method name, with no GTIN.
            lines.Add(CreateCartItem(store, await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.CartShipping"), order.ShippingMethod, 1,
                ToMinor(order.OrderShippingInclTax), null));
        }

        //explicit line for the payment method addition (surcharge or discount)
        if (order.PaymentMethodAdditionalFeeInclTax != decimal.Zero)
        {
            // A negative fee (a discount) produces a negative line price.
            lines.Add(CreateCartItem(store, await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.CartPaymentFee"), order.PaymentMethodSystemName, 1,
                ToMinor(order.PaymentMethodAdditionalFeeInclTax), null));
        }

        return lines;
    }

    private Task<string> RequestToJsonAsync(Przelewy24PaymentSettings settings, Przelewy24Transaction transaction,
        P24RegisterTransactionRequest request)
    {
        // Serializes the request with Newtonsoft.Json's default settings and returns it as an
        // already completed task.
        return Task.FromResult(JsonConvert.SerializeObject(request));
    }

    #endregion

    public virtual async Task<Przelewy24PaymentSettings> LoadSettingsAsync(int storeId)
    {
        return await _settingService.LoadSettingAsync<Przelewy24PaymentSettings>(storeId);
    }

    public virtual bool HasCredentials(Przelewy24PaymentSettings settings)
    {
        // All three credentials are required: a positive merchant id, plus a non-blank CRC key and
        // API key.
        return settings != null && settings.MerchantId > 0 && !string.IsNullOrWhiteSpace(settings.CrcKey) &&
               !string.IsNullOrWhiteSpace(settings.ApiKey);
    }

    public virtual int GetPosId(Przelewy24PaymentSettings settings)
    {
        if (settings == null)
            return 0;

        // A POS id that is not positive falls back to the merchant id. Null settings give 0.
        return settings.PosId > 0 ? settings.PosId : settings.MerchantId;
    }

    public virtual string GetNotificationUrl()
    {
        // Joins the store base URL and the notification path with one slash between them.
        return StoreBaseUrl() + Przelewy24Defaults.NotificationUrl.TrimStart('/');
    }

    public virtual string GetRefundNotificationUrl()
    {
        return StoreBaseUrl() + Przelewy24Defaults.RefundNotificationUrl.TrimStart('/');
    }

    public virtual string GetPaymentPageUrl(Przelewy24PaymentSettings settings, string token)
    {
        // Chooses the sandbox page only when UseSandbox is true, including when settings are null.
        // The token is trimmed and URL-escaped before going into the format string, and a null
        // token becomes empty.
        var baseUrl = settings?.UseSandbox == true ? Przelewy24Defaults.PaymentPageUrlSandbox : Przelewy24Defaults.PaymentPageUrlLive;
        return string.Format(baseUrl, Uri.EscapeDataString((token ?? string.Empty).Trim()));
    }

    public virtual IList<string> GetSupportedCurrencies(Przelewy24PaymentSettings settings)
    {
        // Accepts comma, semicolon or space separators and keeps only three-letter codes,
        // uppercased and deduplicated. For example, "pln; eur,US1 EUR" gives PLN and EUR. When no
        // code survives, the built-in default list is used.
        var codes = (settings?.SupportedCurrencies ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim().ToUpperInvariant())
            .Where(code => code.Length == 3 && code.All(char.IsLetter))
            .Distinct()
            .ToList();

        if (!codes.Any())
            codes = Przelewy24Defaults.DefaultSupportedCurrencies.Split(',').ToList();

        return codes;
    }

    public virtual bool IsCurrencySupported(Przelewy24PaymentSettings settings, string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode))
            return false;

        // Trims and uppercases the code before lookup, matching the normalization in
        // GetSupportedCurrencies.
        return GetSupportedCurrencies(settings).Contains(currencyCode.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Settings must not be null here. The working currency wins only with multi-currency on and a
    /// supported code; next comes a supported primary currency; null means no chargeable currency.
    /// </summary>
    public virtual async Task<Currency> GetChargeCurrencyAsync(Przelewy24PaymentSettings settings, Currency workingCurrency)
    {
        //use the working currency when multi-currency is enabled and the store currency is supported by Przelewy24
        if (settings.SupportMultiCurrency && workingCurrency != null && IsCurrencySupported(settings, workingCurrency.CurrencyCode))
            return workingCurrency;

        //otherwise use the primary store currency when Przelewy24 supports it
        var primary = await GetPrimaryCurrencyAsync();
        if (primary != null && IsCurrencySupported(settings, primary.CurrencyCode))
            return primary;

        return null;
    }

    /// <summary>
    /// Calculates the transaction amount in minor units and charge currency for an order.
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="primaryAmount">Amount in the primary store currency; when null the order total is used</param>
    /// <returns>Minor amount, charge currency and rate</returns>
    public virtual async Task<(long Amount, Currency ChargeCurrency, decimal ClientRate)> GetOrderAmountAsync(Order order, Przelewy24PaymentSettings settings, decimal? primaryAmount = null)
    {
        ArgumentNullException.ThrowIfNull(order);

        // When given, primaryAmount replaces OrderTotal and is taken to be in the primary
        // currency.
        var amount = primaryAmount ?? order.OrderTotal;
        var primary = await GetPrimaryCurrencyAsync();
        var chargeCurrency = primary;
        var rate = decimal.One;

        //respect multi-currency support: charge in the order currency when supported
        if (settings.SupportMultiCurrency && IsCurrencySupported(settings, order.CustomerCurrencyCode))
        {
            var orderCurrency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
            // Converts only when the order currency exists and differs from the primary currency.
            // For example, 100 at an order rate of 0.23 becomes 23 in the order currency. A
            // non-positive order rate is treated as 1. Otherwise the charge stays in the primary
            // currency, which is null when unset.
            if (orderCurrency != null && orderCurrency.Id != primary?.Id)
            {
                chargeCurrency = orderCurrency;
                rate = order.CurrencyRate > decimal.Zero ? order.CurrencyRate : decimal.One;
                amount *= rate;
            }
        }

        // Rounds in the charge currency before conversion to minor units.
        amount = await RoundAmountAsync(amount, chargeCurrency);

        if (_showDebugInfo)
            await LogAsync($"Przelewy24 amount: order {order.Id} total={order.OrderTotal} {order.CustomerCurrencyCode} rate={order.CurrencyRate} multiCurrency={settings.SupportMultiCurrency} -> charge={amount} {chargeCurrency?.CurrencyCode}, rate={rate}");

        // Returns the rate used, so cart lines can be converted with the same factor through
        // BuildOrderCartAsync.
        return (Przelewy24Amount.ToMinor(amount), chargeCurrency, rate);
    }

    public virtual bool IsMethodEnabled(Przelewy24PaymentSettings settings, int methodId)
    {
        // Ids of 0 or less are never enabled. A blank list enables every method. Otherwise the id
        // must appear in the list; tokens that are not integers are ignored, so "25, 31;x" enables
        // only 25 and 31.
        if (methodId <= 0)
            return false;

        if (string.IsNullOrWhiteSpace(settings?.EnabledMethods))
            return true;

        return settings.EnabledMethods.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(id => int.TryParse(id.Trim(), out var value) && value == methodId);
    }
}
