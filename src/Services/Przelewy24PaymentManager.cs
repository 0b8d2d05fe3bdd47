using System;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Customers;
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
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Transaction lifecycle and nopCommerce order creation
/// </summary>
public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    #region Fields

    private readonly IPrzelewy24ApiClient _apiClient;
    private readonly IPrzelewy24TransactionService _transactionService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly ITaxService _taxService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IStoreService _storeService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ILocker _locker;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Helpers

    /// <summary>
    /// Gets a numeric JSON value (Przelewy24 may send numbers as strings)
    /// </summary>
    private static long GetLong(JObject body, string key)
    {
        var token = body?[key];
        if (token is null || token.Type == JTokenType.Null)
            return 0;

        if (token.Type == JTokenType.Integer)
            return token.Value<long>();

        return long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Gets the string JSON value
    /// </summary>
    private static string GetString(JObject body, string key)
    {
        var token = body?[key];
        return token is null || token.Type == JTokenType.Null ? null : token.ToString();
    }

    #endregion

    /// <summary>
    /// Processes successful verification: marks transaction completed and
    /// obtains the nopCommerce order (idempotently, under a shared key).
    /// Safe to call multiple times for the same session.
    /// </summary>
    public virtual async Task<Przelewy24ConfirmResult> ProcessConfirmedPaymentAsync(
        Przelewy24Transaction transaction, Przelewy24PaymentData data, string source)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(data);

        // Synchronization per OrderGuid: held while the order is being created,
        // released before waiting for an order created by another process.
        using (var orderLock = await Przelewy24OrderLock.LockAsync(transaction.OrderGuid, 30000))
        {
            Przelewy24ConfirmResult result = null;
            Exception error = null;

            // Besides the order lock, also take the shared locker - either this process
            // creates the order or another one is already doing it
            var ran = await _locker.PerformActionWithLockAsync(
                string.Format(Przelewy24Defaults.CreateOrderLockKey, transaction.OrderGuid),
                TimeSpan.FromSeconds(Przelewy24Defaults.CreateOrderLockSeconds),
                async () =>
                {
                    try
                    {
                        result = await CreateOrderAndFinalizeAsync(transaction.Id, data, source);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

            // 1) final result from the process that did the work
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();

            if (ran)
                return result ?? Przelewy24ConfirmResult.Final(null, null);
        }

        // 2) another process is doing the work - wait for its order to appear
        for (var i = 0; i < Przelewy24Defaults.CreateOrderWaitRetries; i++)
        {
            await Task.Delay(Przelewy24Defaults.CreateOrderWaitDelayMs);

            var order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
            if (order != null)
                return Przelewy24ConfirmResult.Busy(order);
        }

        // 3) Timeout: the other process is taking too long or crashed mid-work.
        //    This is a distinct outcome (not "not found", not "failed") - callers
        //    must not store it as final
        await LogAsync($"{source}: timeout waiting for order creation by another process for session {transaction.SessionId}, returning busy ({Przelewy24Defaults.CreateOrderWaitRetries * Przelewy24Defaults.CreateOrderWaitDelayMs / 1000}s)");
        return Przelewy24ConfirmResult.Busy(null);
    }

    /// <summary>
    /// Gets transaction data from Przelewy24
    /// </summary>
    public virtual async Task<Przelewy24PaymentData> GetPaymentDataAsync(Przelewy24Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        var settings = await LoadSettingsAsync(transaction.StoreId);
        var info = await _apiClient.GetTransactionBySessionIdAsync(settings, transaction.SessionId);

        return info is null
            ? null
            : new Przelewy24PaymentData
            {
                P24Status = info.Status,
                P24OrderId = info.OrderId,
                Amount = info.Amount,
                Currency = info.Currency,
                MethodId = info.PaymentMethod,
                Statement = info.Statement,
                AlreadyVerified = info.Status == Przelewy24Codes.StatusPaymentMade
            };
    }

    /// <summary>
    /// Gets the nopCommerce order by its guid, retrying briefly while the order
    /// has not been inserted yet, and reloads it by identifier
    /// </summary>
    public virtual async Task<Order> GetNopCommerceOrderAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return null;

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);
        for (var i = 0; order is null && i < Przelewy24Defaults.OrderLookupRetries; i++)
        {
            await Task.Delay(Przelewy24Defaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        return order is null ? null : await _orderService.GetOrderByIdAsync(order.Id);
    }

    /// <summary>
    /// Processes a notification posted from Przelewy24
    /// </summary>
    public virtual async Task<Przelewy24NotificationResult> ProcessNotificationAsync(JObject body, string remoteIp)
    {
        var sessionId = GetString(body, Przelewy24Defaults.SessionIdParamName);

        var transaction = await _transactionService.GetTransactionBySessionIdAsync(sessionId);
        if (transaction == null)
        {
            // Return OK anyway so that Przelewy24 does not keep retrying
            await LogAsync($"Notification for unknown session: {sessionId}");
            return Przelewy24NotificationResult.Ok;
        }

        var settings = await LoadSettingsAsync(transaction.StoreId);
        if (!HasCredentials(settings))
        {
            // Return OK so Przelewy24 does not keep retrying
            await LogAsync($"Notification ignored for session {sessionId}: TR_NOT_CONFIGURED (store {transaction.StoreId})");
            return Przelewy24NotificationResult.Ok;
        }

        if (settings.CheckNotificationIp && !Przelewy24IpHelper.IsAllowed(remoteIp))
        {
            await _logger.WarningAsync($"Notification with invalid IP for session {sessionId}: {remoteIp}");
            return Przelewy24NotificationResult.Forbidden;
        }

        // Signature check
        var expectedSign = Przelewy24SignHelper.FromBody(body, Przelewy24SignHelper.NotificationKeys, settings.CrcKey.Trim());
        if (!Przelewy24SignHelper.SignEquals(expectedSign, GetString(body, Przelewy24Defaults.SignParamName)))
        {
            var warning = $"Notification with invalid signature for session {sessionId} from {remoteIp}: {body?.ToString(Formatting.None)}";
            await _logger.WarningAsync(warning);
            await LogAsync(warning);
            return Przelewy24NotificationResult.BadRequest;
        }

        // Confirm the notification credentials against our configuration.
        // Identifiers are compared numerically (merchant ID and POS ID).
        if (GetLong(body, Przelewy24Defaults.MerchantIdParamName) != settings.MerchantId
            || GetLong(body, Przelewy24Defaults.PosIdParamName) != GetPosId(settings))
        {
            await _logger.WarningAsync($"Notification with foreign merchant/POS for session {sessionId}: {GetLong(body, Przelewy24Defaults.MerchantIdParamName)}/{GetLong(body, Przelewy24Defaults.PosIdParamName)}");
            return Przelewy24NotificationResult.BadRequest;
        }

        var data = new Przelewy24PaymentData
        {
            P24Status = Przelewy24Codes.StatusAdvancePayment,
            P24OrderId = GetLong(body, Przelewy24Defaults.OrderIdParamName),
            Amount = GetLong(body, Przelewy24Defaults.AmountParamName),
            Currency = GetString(body, Przelewy24Defaults.CurrencyParamName),
            MethodId = (int)GetLong(body, Przelewy24Defaults.MethodIdParamName),
            Statement = GetString(body, Przelewy24Defaults.StatementParamName),
            AlreadyVerified = false
        };

        var result = await ProcessConfirmedPaymentAsync(transaction, data, "Notification");

        // Respond OK whatever the confirmation state; errors propagate as exceptions
        if (_showDebugInfo)
            await LogAsync($"Notification for session {sessionId} confirmed, overall state: {result.State}, order {result.Order?.Id}");

        return Przelewy24NotificationResult.Ok;
    }
}
