using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public interface IPrzelewy24PaymentManager
{
    /// <summary>
    /// Loads strongly typed payment settings for a store.
    /// </summary>
    Task<Przelewy24PaymentSettings> LoadSettingsAsync(int storeId);

    /// <summary>
    /// True when credentials needed for server communication were provided.
    /// </summary>
    bool HasCredentials(Przelewy24PaymentSettings settings);

    /// <summary>
    /// Gets the PosId.
    /// </summary>
    int GetPosId(Przelewy24PaymentSettings settings);

    /// <summary>
    /// Server notification URL.
    /// </summary>
    string GetNotificationUrl();

    /// <summary>
    /// Refund notification URL.
    /// </summary>
    string GetRefundNotificationUrl();

    /// <summary>
    /// Builds the payment page URL for a token.
    /// </summary>
    string GetPaymentPageUrl(Przelewy24PaymentSettings settings, string token);

    /// <summary>
    /// Currencies the active account accepts.
    /// </summary>
    IList<string> GetSupportedCurrencies(Przelewy24PaymentSettings settings);

    /// <summary>
    /// True when the given ISO code is accepted by the account.
    /// </summary>
    bool IsCurrencySupported(Przelewy24PaymentSettings settings, string currencyCode);

    /// <summary>
    /// Currency used for the P24 transaction.
    /// </summary>
    Task<Currency> GetChargeCurrencyAsync(
        Przelewy24PaymentSettings settings,
        Currency workingCurrency);

    /// <summary>
    /// Order amount converted to minor units plus the chosen currency and client rate.
    /// </summary>
    Task<(long Amount, Currency ChargeCurrency, decimal ClientRate)> GetOrderAmountAsync(
        Order order,
        Przelewy24PaymentSettings settings,
        decimal? primaryAmount = null);

    /// <summary>
    /// Payment methods for the selected currency and amount.
    /// </summary>
    Task<IList<P24PaymentMethod>> GetCheckoutMethodsAsync(
        Przelewy24PaymentSettings settings,
        long amountMinor,
        string currencyCode,
        string lang);

    /// <summary>
    /// All payment methods of the active account.
    /// </summary>
    Task<IList<P24PaymentMethod>> GetAllMethodsAsync(
        Przelewy24PaymentSettings settings,
        string lang);

    /// <summary>
    /// True when the method is allowed in settings.
    /// </summary>
    bool IsMethodEnabled(Przelewy24PaymentSettings settings, int methodId);

    /// <summary>
    /// Resolves the display name of a payment method.
    /// </summary>
    Task<string> GetMethodNameAsync(int storeId, int methodId, int languageId);

    /// <summary>
    /// Chosen method/regulation acceptance of an order.
    /// </summary>
    (int? methodId, bool regulationAccept) GetSelectionFromOrder(Order order);

    /// <summary>
    /// Validates cart eligibility.
    /// </summary>
    Task<IList<string>> GetCartWarningsAsync(
        IList<ShoppingCartItem> cart,
        Customer customer,
        Store store,
        Przelewy24PaymentSettings settings);

    /// <summary>
    /// Resolves cart totals.
    /// </summary>
    Task<Przelewy24CartQuote> BuildCartQuoteAsync(
        IList<ShoppingCartItem> cart,
        Customer customer,
        Store store,
        Przelewy24PaymentSettings settings);

    /// <summary>
    /// Registers an existing order with P24.
    /// </summary>
    Task<(Przelewy24Transaction Transaction, string RedirectUrl)> RegisterForOrderAsync(
        Order order,
        Customer customer,
        string returnUrl);

    /// <summary>
    /// Registers a pre-order cart with P24.
    /// </summary>
    Task<(Przelewy24Transaction Transaction, string RedirectUrl)> RegisterForCartAsync(
        Przelewy24CartQuote quote,
        IList<ShoppingCartItem> cart,
        Customer customer,
        Store store,
        string returnUrl,
        int? method,
        bool regulationAccept);

    /// <summary>
    /// Processes a confirmed payment.
    /// </summary>
    Task<Przelewy24ConfirmResult> ProcessConfirmedPaymentAsync(
        Przelewy24Transaction transaction,
        Przelewy24PaymentData data,
        string source);

    /// <summary>
    /// Gets the payment data of a transaction.
    /// </summary>
    Task<Przelewy24PaymentData> GetPaymentDataAsync(Przelewy24Transaction transaction);

    /// <summary>
    /// Processes a notification from Przelewy24 server.
    /// </summary>
    Task<Przelewy24NotificationResult> ProcessNotificationAsync(JObject body, string remoteIp);

    /// <summary>
    /// Reconciles local transactions with Przelewy24.
    /// </summary>
    Task ReconcileAsync();

    /// <summary>
    /// Retrieves a nopCommerce order by GUID.
    /// </summary>
    Task<Order> GetNopCommerceOrderAsync(Guid orderGuid);

    /// <summary>
    /// Fully or partially refunds amount on P24 side.
    /// </summary>
    /// <param name="refundPaymentRequest">
    /// Request to refund an order.
    /// </param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result
    /// </returns>
    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    /// <summary>
    /// Processes refund notification posted from P24.
    /// </summary>
    /// <param name="body">
    /// Body of incoming notification.
    /// </param>
    /// <param name="remoteIp">
    /// IP address from where the notification was sent.
    /// </param>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the result
    /// </returns>
    Task<Przelewy24NotificationResult> ProcessRefundNotificationAsync(JObject body, string remoteIp);

    /// <summary>
    /// Saves a note on the nopCommerce order.
    /// </summary>
    Task SaveOrderNoteAsync(
        Order order,
        string note,
        bool error = false,
        bool displayToCustomer = false);
}
