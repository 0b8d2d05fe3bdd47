/*
 * Holds the plugin's English locale texts as a key-to-text map and writes them to the host's
 * localization service. Keys are built from three prefix constants or written out in full. Texts
 * with {0} or {1} are format strings that callers fill in. Prefixes lists the key roots that
 * uninstall deletes. Checked key by key, every resource key starts with one of those roots, so a
 * prefix delete removes them all.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.Przelewy24Payment;

/// <summary>
/// The plugin's locale resources (added on install, refreshed when the configuration page opens).
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Gets the key prefixes of every resource the plugin adds.
    /// </summary>
    public static string[] Prefixes =>
    [
        "Plugins.Payments.Przelewy24", "Plugins.ZENDATRA.Przelewy24", "ZENDATRA.Przelewy24Payment",
        "Admin.MelveVo.Plugin.Payments.Przelewy24Payment", "Enums.MelveVo.Plugin.Payments.Przelewy24Payment"
    ];

    /// <summary>
    /// Each prefix ends with a dot, so the suffix appends directly. For example, Admin +
    /// "MerchantId" gives "Admin.MelveVo.Plugin.Payments.Przelewy24Payment.MerchantId".
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Payments.Przelewy24Payment.";
    /// <summary>
    /// Used for the configuration page's messages and channel labels. These keys fall under the
    /// "ZENDATRA.Przelewy24Payment" root in Prefixes.
    /// </summary>
    private const string Configuration = "ZENDATRA.Przelewy24Payment.Configuration.";
    /// <summary>
    /// Used for customer-facing checkout texts. The root "Plugins.Payments.Przelewy24" in Prefixes
    /// also covers the full key "Plugins.Payments.Przelewy24Payment.OrderPaid", because prefix
    /// matching compares only the start of the key.
    /// </summary>
    private const string Public = "Plugins.Payments.Przelewy24.";

    /// <summary>
    /// A new dictionary is built on each read. The initializer assigns through the indexer, so a
    /// repeated key does not throw: the later text silently replaces the earlier one. The two
    /// CreateOrderMode keys follow the host's "Enums." plus full type name plus value pattern,
    /// which the host uses when it localizes enum values in dropdowns.
    /// </summary>
    public static Dictionary<string, string> Resources => new()
    {
        [Admin + "UseSandbox"] = "Use sandbox",
        [Admin + "MerchantId"] = "Merchant ID",
        [Admin + "PosId"] = "POS ID",
        [Admin + "CrcKey"] = "CRC key",
        [Admin + "ApiKey"] = "API key",
        [Admin + "NotificationUrl"] = "Notification URL",
        [Admin + "RefundNotificationUrl"] = "Refund notification URL",
        [Admin + "CreateOrderMode"] = "Create the order",
        [Admin + "SkipPaymentInfo"] = "Skip the payment info page",
        [Admin + "ShowPaymentMethods"] = "Show payment methods",
        [Admin + "EnabledMethods"] = "Enabled payment methods",
        [Admin + "AcceptP24TermsInStore"] = "Accept the Przelewy24 regulations in the store",
        [Admin + "RedirectionTip"] = "Redirection tip",
        [Admin + "Description"] = "Transaction description (ORDER_NR, STORE_NAME)",
        [Admin + "WaitForResult"] = "Wait for the result",
        [Admin + "TimeLimit"] = "Time limit (minutes, 0-99)",
        [Admin + "Channel"] = "Channels",
        [Admin + "SupportMultiCurrency"] = "Charge in the customer's currency",
        [Admin + "SupportedCurrencies"] = "Supported currencies",
        [Admin + "SendCart"] = "Send the cart",
        [Admin + "CheckNotificationIp"] = "Check the notification IP address",
        [Admin + "AdditionalFee"] = "Additional fee",
        [Admin + "AdditionalFeePercentage"] = "Additional fee as a percentage",
        [Admin + "showDebugInfo"] = "Write the debug log",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "SerialNumber"] = "Serial number",

        [Configuration + "ConnectionFailed"] = "The connection to Przelewy24 failed: {0}",
        [Configuration + "ConnectionSuccessful"] = "The connection to Przelewy24 works.",
        [Configuration + "LocalhostNotification"] = "The notification URL points at this machine: Przelewy24 cannot reach it.",
        [Configuration + "MerchantIdMissing"] = "Enter the merchant ID.",
        [Configuration + "MethodListEmpty"] = "Enter the merchant ID, CRC key and API key to load the payment methods.",
        [Configuration + "MethodListEmptyResponse"] = "Przelewy24 returned no payment methods.",
        [Configuration + "MethodListError"] = "The payment methods could not be loaded: {0}",
        [Configuration + "SettingsSaved"] = "The settings have been saved.",
        [Configuration + "StoreCurrencyNotSupported"] = "The primary store currency {0} is not among the supported currencies.",
        [Configuration + "TimeLimitInvalid"] = "The time limit must be between 0 and 99 minutes; {0} has been saved.",
        [Configuration + "Channel1"] = "Cards, Apple Pay, Google Pay",
        [Configuration + "Channel2"] = "Bank transfers",
        [Configuration + "Channel4"] = "Traditional transfer",
        [Configuration + "Channel16"] = "All methods available 24/7",
        [Configuration + "Channel32"] = "Prepayment",
        [Configuration + "Channel64"] = "Pay-by-link only",
        [Configuration + "Channel128"] = "Instalments",
        [Configuration + "Channel256"] = "Wallets",
        [Configuration + "Channel4096"] = "Card",
        [Configuration + "Channel8192"] = "BLIK",
        [Configuration + "Channel16384"] = "All methods but BLIK",
        ["ZENDATRA.Przelewy24Payment.Fields.UseSandbox.Sandbox"] = "Sandbox",
        ["ZENDATRA.Przelewy24Payment.Fields.UseSandbox.Production"] = "Production",
        ["ZENDATRA.Przelewy24Payment.TrialPeriodRenewed"] = "The trial period has been extended.",

        ["Enums.MelveVo.Plugin.Payments.Przelewy24Payment.Domain.CreateOrderMode.BeforePayment"] = "Before the payment",
        ["Enums.MelveVo.Plugin.Payments.Przelewy24Payment.Domain.CreateOrderMode.AfterPayment"] = "After the payment",

        ["Plugins.ZENDATRA.Przelewy24.CurrencyNo"] = "Przelewy24 does not accept payments in {0}.",
        ["Plugins.ZENDATRA.Przelewy24.PleaseEnterPosIdCrcAndApiKey"] = "Przelewy24 is not configured yet: the merchant ID, CRC key and API key are missing.",
        ["Plugins.ZENDATRA.Przelewy24.Redirection"] = "After you confirm the order you will be redirected to Przelewy24 to pay.",
        ["Plugins.Payments.Przelewy24Payment.OrderPaid"] = "Order #{0} has been paid. Thank you.",

        [Public + "PaymentMethodDescription"] = "Pay online with Przelewy24",
        [Public + "ChooseMethod"] = "Choose how to pay",
        [Public + "RegulationAccept"] = "I accept the Przelewy24 regulations",
        [Public + "PayButton"] = "Pay",
        [Public + "PendingWait"] = "We are waiting for the result of your payment.",
        [Public + "PendingFinished"] = "The payment result has not arrived yet. We will let you know by email.",
        [Public + "CartEmpty"] = "Your shopping cart is empty.",
        [Public + "CartTotalZero"] = "The order total must be greater than zero.",
        [Public + "CartShipping"] = "Shipping",
        [Public + "CartPaymentFee"] = "Payment fee",
        [Public + "MinOrderSubtotal"] = "The minimum order subtotal is {0}.",
        [Public + "MinOrderTotal"] = "The minimum order total is {0}.",
        [Public + "MissingBillingAddress"] = "Enter your billing address.",
        [Public + "MissingEmail"] = "Enter a valid email address.",
        [Public + "MissingShippingSelection"] = "Choose a shipping address and a shipping method.",
        [Public + "Register.EmailMissing"] = "A valid email address is needed to pay with Przelewy24.",
        [Public + "ShippingFree"] = "free shipping",
        [Public + "BackToCheckout"] = "Back to the shopping cart",
        [Public + "BackToOrder"] = "Back to the order",
        [Public + "OrderHandled"] = "Order #{0} has already been handled (payment status: {1}).",
        [Public + "RegistrationFailed"] = "The payment could not be registered at Przelewy24: {0}",
        [Public + "RedirectionFailed"] = "The redirection to Przelewy24 failed: {0}",
        [Public + "TermsRequired"] = "Please accept the terms of service.",
        [Public + "CredentialsMissing"] = "Przelewy24 payments are not configured.",
        [Public + "PaymentSystemError"] = "Przelewy24 answered with an error: {0}",
        [Public + "CustomerNotFound"] = "Customer {0} was not found.",
        [Public + "NoTransaction"] = "No Przelewy24 payment was found for this order.",
        [Public + "TransactionErrorText"] = "Continue",
        [Public + "ConfirmFailed"] = "The payment has been received but the order could not be completed: {0}",
        [Public + "ConfirmUnknown"] = "The state of the payment is not known. Please contact the store.",
        [Public + "PaymentReturned"] = "The payment was cancelled or declined.",
        [Public + "Description"] = "Order",
        [Public + "DescriptionWithQuantity"] = "Order of {0} item(s)",
        [Public + "DescriptionSale"] = "total",
        [Public + "DescriptionCustomer"] = "customer",
        [Public + "MissingOrderTotal"] = "The order total could not be calculated.",
        [Public + "UnsupportedCurrency"] = "Przelewy24 does not accept payments in {0}.",
        [Public + "CredentialsRequired"] = "Przelewy24 payments are not configured.",
        [Public + "CheckoutShoppingCartIsEmpty"] = "The shopping cart is empty: the order cannot be placed.",
        [Public + "PaymentProviderNotResponding"] = "The order could not be placed after the payment.",
        [Public + "UnknownCheckoutError"] = "An unknown error occurred while placing the order.",
        [Public + "CustomerMissing"] = "Customer {0} no longer exists."
    };

    /// <summary>
    /// Adds or updates the plugin's resources in every language.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // The class is static and gets no constructor injection, so it resolves the service from
        // the engine. The call adds or updates, which means running it again replaces any stored
        // text under the same key with the text here.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }
}
