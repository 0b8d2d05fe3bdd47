namespace MelveVo.Plugin.Payments.Przelewy24Payment;

/// <summary>
/// Represents Przelewy24 constants for the payment plugin.
/// </summary>
public static class Przelewy24Defaults
{
    #region API urls

    /// <summary>
    /// Gets the live API base url.
    /// </summary>
    public static string ApiBaseUrlLive => "https://api.przelewy24.pl";

    /// <summary>
    /// Gets the sandbox API base url.
    /// </summary>
    public static string ApiBaseUrlSandbox => "https://sandbox.przelewy24.pl";

    /// <summary>
    /// Gets the live payment page base url.
    /// </summary>
    public static string PaymentPageUrlLive => "https://secure.przelewy24.pl/trnRequest/{0}";

    /// <summary>
    /// Gets the sandbox payment page base url.
    /// </summary>
    public static string PaymentPageUrlSandbox => "https://sandbox.przelewy24.pl/trnRequest/{0}";

    #endregion

    #region API client settings

    /// <summary>
    /// Gets the default user-Agent header value.
    /// </summary>
    public static string UserAgent => $"NopCommerce-P24-MelveVo/{Przelewy24PaymentProcessor.PluginVersion}";

    /// <summary>
    /// Gets the timeout (in seconds) applied to Przelewy24 API requests.
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Gets the public URL of Przelewy24 regulations (terms and conditions).
    /// Shown as a link next to the checkbox on the payment info page.
    /// </summary>
    public static string TermsUrl => "https://www.przelewy24.pl/przelewy24-regulamin-i-oplaty";

    /// <summary>
    /// Gets the public URL of the Przelewy24 information obligation (RODO).
    /// </summary>
    public static string InformationObligationUrl => "https://www.przelewy24.pl/obowiazek-informacyjny-przetwarzanie-danych-osobowych";

    /// <summary>
    /// Gets the published IP ranges Przelewy24 sends notifications from.
    /// Notifications must originate from one of these - everything else is rejected.
    /// </summary>
    public static string[] NotificationIpRanges => new[]
    {
        "91.216.191.181",
        "91.216.191.182",
        "91.216.191.183",
        "91.216.191.184",
        "91.216.191.185",
        "91.216.191.186",
        "91.216.191.187"
    };

    /// <summary>
    /// Gets the ISO 639-1 language codes the gateway understands.
    /// </summary>
    public static string[] SupportedLanguages => new[]
    {
        "pl", "en", "de", "es", "it", "fr", "ru", "pt", "ro", "cs", "sk", "hu", "no", "sv", "lt"
    };

    /// <summary>
    /// Gets the default comma-separated list of currencies the plugin handles.
    /// Przelewy24 currently only processes PLN.
    /// </summary>
    public static string DefaultSupportedCurrencies => "PLN";

    #endregion

    #region Form and action fields

    /// <summary>
    /// Gets the name of the hidden form field on the payment information page that
    /// carries the serialized <see cref="P24SessionState"/>.
    /// </summary>
    public static string SessionToken => "p24_session_token";

    /// <summary>
    /// Gets the name of the radio-button group field carrying the chosen payment method.
    /// Posted from the checkout payment-info page, read by the handler.
    /// </summary>
    public static string MethodFieldName => "p24_method";

    /// <summary>
    /// Gets the name of the regulations accept checkbox on the payment-info page.
    /// </summary>
    public static string RegulationAcceptFieldName => "p24_regulation_accept";

    /// <summary>
    /// Gets the custom-values key that carries the customer's chosen method id
    /// (sent by the <see cref="PublicInfoModel"/> form, picked up by ProcessPaymentAsync).
    /// </summary>
    public static string MethodCustomValue => "p24_method";

    /// <summary>
    /// Gets the custom-values key that carries the regulation accept flag.
    /// Value: "true" or "false" (string, since CustomValues is Dictionary&lt;string, string&gt;).
    /// </summary>
    public static string RegulationCustomValue => "p24_regulation_accept";

    /// <summary>
    /// Gets the cache key used for the cached payment methods list.
    /// Per-store, per-currency, per-language.
    /// </summary>
    public static string MethodsCacheKey => "MelveVo.P24.Methods.{0}-{1}-{2}-{3}-{4}";

    /// <summary>
    /// Gets the TTL (minutes) of the cached payment methods list.
    /// </summary>
    public static int MethodsCacheMinutes => 10;

    #endregion

    #region Route names

    /// <summary>
    /// Gets the name of the route to the Przelewy24 notification handler.
    /// </summary>
    public static string NotificationRoute => "Plugin.Payments.P24.Notification";

    /// <summary>
    /// Gets the absolute path of the Przelewy24 notification handler.
    /// </summary>
    public static string NotificationUrl => "/Plugins/PaymentPrzelewy24/Notification";

    /// <summary>
    /// Gets the name of the route to the Przelewy24 refund-status notification handler.
    /// </summary>
    public static string RefundNotificationRoute => "Plugin.Payments.P24.RefundNotification";

    /// <summary>
    /// Gets the absolute path of the Przelewy24 refund-status notification handler.
    /// </summary>
    public static string RefundNotificationUrl => "/Plugins/PaymentPrzelewy24/RefundNotification";

    /// <summary>
    /// Gets the name of the route to the Przelewy24 redirect handler.
    /// </summary>
    public static string RedirectHandlerRoute => "Plugin.Payments.P24.RedirectHandler";

    /// <summary>
    /// Gets the absolute path of the Przelewy24 redirect handler.
    /// </summary>
    public static string RedirectHandlerUrl => "/Plugins/PaymentPrzelewy24/RedirectHandler";

    /// <summary>
    /// Gets the name of the route to the Przelewy24 StartPayment handler.
    /// </summary>
    public static string StartPaymentRoute => "Plugin.Payments.P24.StartPayment";

    /// <summary>
    /// Gets the absolute path of the Przelewy24 StartPayment handler.
    /// </summary>
    public static string StartPaymentUrl => "/Plugins/PaymentPrzelewy24/StartPayment";

    /// <summary>
    /// Gets the name of the route to the Przelewy24 Back-From-P24 handler.
    /// </summary>
    public static string ReturnHandlerRoute => "Plugin.Payments.P24.ReturnHandler";

    /// <summary>
    /// Gets the absolute path of the Przelewy24 Back-From-P24 handler.
    /// </summary>
    public static string ReturnHandlerUrl => "/Plugins/PaymentPrzelewy24/BackFromP24";

    #endregion

    #region Retry and polling

    /// <summary>
    /// Gets the number of attempts the back-from-P24 handler makes to read the order
    /// notification before showing the result. One attempt per delay unit (see below).
    /// Total user-perceived wait = Retries × DelayMs.
    /// </summary>
    public static int ReturnStatusRetries => 3;

    /// <summary>
    /// Gets the delay (in milliseconds) between successive return-status retries.
    /// </summary>
    public static int ReturnStatusDelayMs => 1500;

    /// <summary>
    /// Gets the seconds a customer's browser waits between meta-refresh polls of
    /// <see cref="Controllers.Przelewy24Controller.PendingResult"/>.
    /// Small enough to feel responsive, large enough not to hammer the gateway when
    /// many customers are idle on the page.
    /// </summary>
    public static int PendingRefreshSeconds => 3;

    /// <summary>
    /// Gets the maximum number of meta-refresh polls before the customer is shown
    /// the "we will email you" fallback. Prevents infinite redirects on stalled
    /// gateway responses (e.g. when P24's notification never arrives because the
    /// webhook URL is unreachable).
    /// </summary>
    public static int PendingMaxAttempts => 20;

    /// <summary>
    /// Gets the inner-retry count used while the customer is actively waiting on the
    /// pending page (navigated from the back-from-P24 handler). Small bounded wait
    /// inside a single poll so we don't wait the full <see cref="PendingRefreshSeconds"/>
    /// when the notification just arrived a moment after the pending page loaded.
    /// Inner awaits are bounded - HTTP workers are never held for long.
    /// </summary>
    public static int PendingMaxAttemptsWaitForResult => 5;

    /// <summary>
    /// Gets the age window (minutes) inside which the plugin reuses an existing P24
    /// `sessionId` instead of generating a fresh one. Without reuse, every payment
    /// attempt (even an unpaid one) permanently consumes a unique sessionId in
    /// Przelewy24, and the sandbox caps total attempts per merchant identity.
    ///
    /// 120 minutes covers the practical window a customer has to come back to the
    /// gateway after abandoning it; if the original session is older than that,
    /// P24 isn't going to accept retries with it anyway.
    /// </summary>
    public static int OrderGuidReuseMinutes => 120;

    /// <summary>
    /// Gets the store-scoped lock key used by the return/notification flows to wait
    /// for the background task's order-create to commit before doing a second
    /// status read. Scoped per order ({0}: order guid) so confirmations of other orders don't serialize.
    /// </summary>
    public static string CreateOrderLockKey => "MelveVo.P24.CreateOrder.{0}";

    /// <summary>
    /// Gets the timeout (seconds) on the order-create lock. Must cover the average
    /// <see cref="IOrderProcessingService.PlaceOrderAsync"/> latency under load -
    /// 60s is generous enough to not trigger unnecessary timeouts in practice.
    /// </summary>
    public static int CreateOrderLockSeconds => 60;

    /// <summary>
    /// Gets the number of times the wait path (<see cref="PendingOrderCreationAsync"/>)
    /// peeks the lock / order / notification state via the inner-retry budget before
    /// it gives up. Each attempt is bounded by <see cref="PendingMaxAttemptsWaitForResult"/>
    /// so the total wait is bounded too. A stalling lock owner is treated as finished and
    /// the caller falls through to the standard poll loop.
    /// </summary>
    public static int CreateOrderWaitRetries => 20;

    /// <summary>
    /// Gets the inter-attempt delay used by <see cref="PendingOrderCreationAsync"/>
    /// while waiting for the create-order lock to be released.
    /// </summary>
    public static int CreateOrderWaitDelayMs => 500;

    /// <summary>
    /// Gets the maximum attempts <see cref="PendingOrderCreationAsync"/> makes to
    /// <see cref="IOrderProcessingService.PlaceOrderAsync"/> for a customer before
    /// flagging the row <c>OrderAttemptsExhausted</c> and giving up. Stops the
    /// poll loop from forever re-running PlaceOrderAsync for a customer whose
    /// basket can no longer be converted (e.g. product fully removed from the
    /// store while the customer was on the gateway page).
    /// </summary>
    public static int MaxOrderAttempts => 3;

    /// <summary>
    /// Gets how many attempts <see cref="PendingOrderCreationAsync"/> makes to
    /// re-read <c>nop_order_task</c> when the customer's row doesn't yet have a
    /// linked <c>OrderId</c>. The customer redirects to the pending page right
    /// after the gateway returns, but the background NotificationTask may still
    /// be inside <see cref="IOrderProcessingService.PlaceOrderAsync"/> - polling
    /// the link avoids falsely declaring "no order" while the order is moments
    /// away from being committed.
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Gets the inter-attempt wait (ms) used by
    /// <see cref="PendingOrderCreationAsync"/> when polling for an OrderTask link.
    /// 500ms × 6 retries adds up to 3s to the customer-perceived latency on the
    /// (rare) path where the notification arrived but the order is still being
    /// placed - well within tolerance vs PendingRefreshSeconds (3s) redirect.
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    #endregion

    #region Scheduled task

    /// <summary>
    /// Gets the (type) system name a scheduled-task entity carries (matches <see cref="Przelewy24ReconciliationTask"/>).
    /// IScheduleTaskService runtime references type by fully-qualified name; the constant is used by the migration.
    /// </summary>
    public static string TaskType => "MelveVo.Plugin.Payments.Przelewy24Payment.Przelewy24ReconciliationTask, MelveVo.Plugin.Payments.Przelewy24Payment";

    /// <summary>
    /// Gets the display name of the recurring reconciliation task.
    /// </summary>
    public static string TaskName => "Przelewy24 payment reconciliation";

    /// <summary>
    /// Gets the task interval in seconds (10 minutes).
    /// </summary>
    public static int TaskSeconds => 600;

    /// <summary>
    /// Gets the minimum age (minutes) of a pending intent before the reconciliation task re-verifies it,
    /// so the task does not race an in-flight return/notification flow.
    /// </summary>
    public static int ReconcileMinAgeMinutes => 10;

    /// <summary>
    /// Gets the maximum age (hours) of a pending intent the reconciliation task will re-verify.
    /// </summary>
    public static int ReconcileMaxAgeHours => 48;

    /// <summary>
    /// Gets the maximum number of pending intents processed per task run.
    /// </summary>
    public static int ReconcileBatchSize => 50;

    /// <summary>
    /// Gets the minimum age (minutes) of a refund row before the refund reconciliation task
    /// re-checks it against the gateway. Picks up stuck refunds whose refund-notification
    /// webhook never reached the plugin (network/firewall/gateway-side loss).
    /// </summary>
    public static int RefundReconcileMinAgeMinutes => 30;

    /// <summary>
    /// Gets the maximum age (days) of a refund row the refund reconciliation task will
    /// re-check. 7 days covers the practical window while preventing the table from being
    /// re-scanned forever.
    /// </summary>
    public static int RefundReconcileMaxAgeDays => 7;

    #endregion

    #region Validation and defense-in-depth

    /// <summary>
    /// Gets the maximum accepted notification-body length in bytes.
    /// Bodies longer than this are rejected before parsing to avoid memory blow-up
    /// from accidental large uploads.
    /// </summary>
    public static int NotificationMaxBodyLength => 64 * 1024;

    /// <summary>
    /// Gets the maximum P24 transaction description length (gateway limit).
    /// </summary>
    public static int DescriptionMaxLength => 1024;

    /// <summary>
    /// Gets the maximum P24 email length.
    /// </summary>
    public static int EmailMaxLength => 50;

    /// <summary>
    /// Gets the maximum P24 client (first + last name) length.
    /// </summary>
    public static int ClientMaxLength => 40;

    /// <summary>
    /// Gets the maximum P24 address length.
    /// </summary>
    public static int AddressMaxLength => 80;

    /// <summary>
    /// Gets the maximum P24 zip length.
    /// </summary>
    public static int ZipMaxLength => 10;

    /// <summary>
    /// Gets the maximum P24 city length.
    /// </summary>
    public static int CityMaxLength => 50;

    /// <summary>
    /// Gets the maximum P24 phone length.
    /// </summary>
    public static int PhoneMaxLength => 12;

    /// <summary>
    /// Gets the maximum P24 refund description length.
    /// </summary>
    public static int RefundDescriptionMaxLength => 35;

    /// <summary>
    /// Gets the maximum P24 sessionId length on the wire. The gateway rejects longer
    /// sessionId values.
    /// </summary>
    public static int SessionIdMaxLength => 100;

    /// <summary>
    /// Gets the maximum P24 `requestId` length on signed read endpoints
    /// (`/api/v1/transaction/by/sessionId/{sessionId}` and `/api/v1/refund/by/transaction/{transactionId}`).
    /// Different from any transaction-field cap: P24 rejects oversized request ids with
    /// HTTP 400 "Requestor with request id ... more then 45 characters is not allowed".
    /// </summary>
    public static int RequestIdMaxLength => 45;

    /// <summary>
    /// Gets the maximum P24 refund `refundsUuid` length. P24 rejects longer values with
    /// HTTP 400 "Description must be shorter than 50 chars and must not contain ' character"
    /// (the message misleadingly references Description but the field that fails
    /// validation is the refundsUuid).
    /// </summary>
    public static int RefundsUuidMaxLength => 35;

    /// <summary>
    /// Gets the maximum length P24 accepts for the `urlReturn`, `urlStatus`, and
    /// `normalCallback` fields on the REST register / gateway payload. 250 is used
    /// here as a safe known-good ceiling that stays well above app_url + route length
    /// for any realistic store URL.
    /// </summary>
    public static int UrlMaxLength => 250;

    /// <summary>
    /// Gets the maximum length P24 accepts for each cart item's `name` field.
    /// The gateway enforces `Must not be longer then 127 Symbols` per item.
    /// </summary>
    public static int CartNameMaxLength => 127;

    /// <summary>
    /// Gets the maximum length P24 accepts per cart item `description`.
    /// </summary>
    public static int CartDescriptionMaxLength => 127;

    /// <summary>
    /// Gets the maximum P24 `number` (item code) length per cart item - P24 caps at 32 symbols.
    /// </summary>
    public static int CartNumberMaxLength => 32;

    /// <summary>
    /// Gets the minimum interval (seconds) between two consecutive submits of the refund
    /// form.
    /// </summary>
    public static int RefundDoubleClickSeconds => 60;

    #endregion

    #region Plugin, views and text

    /// <summary>
    /// Gets the plugin system name.
    /// </summary>
    public static string PluginSystemName => PluginLog.SystemName;

    /// <summary>
    /// Gets the name of the payment info view.
    /// </summary>
    public static string ViewName => "PaymentInfo";

    /// <summary>
    /// Gets the route value name and value of the host's own checkout payment info page; the view component
    /// rendered under any other page is rendered by an external checkout.
    /// </summary>
    public static string ExternalCheckoutRouteDataName => "action";

    public static string ExternalCheckoutRouteDataValue => "PaymentInfo";

    /// <summary>
    /// Gets the system name of the terms of service topic.
    /// </summary>
    public static string TermsOfServiceSystemName => "ConditionsOfUse";

    /// <summary>
    /// Gets the prefix of the plugin's log lines.
    /// </summary>
    public static string LogPrefix => "[Przelewy24]";

    /// <summary>
    /// Gets the separator used to join several messages into one answer.
    /// </summary>
    public static string ResponseJoinSeparator => " ";

    /// <summary>
    /// Gets the country sent when the billing address has none.
    /// </summary>
    public static string DefaultCountry => "PL";

    /// <summary>
    /// Gets the encoding of the registered transaction.
    /// </summary>
    public static string DefaultEncoding => "UTF-8";

    /// <summary>
    /// Gets the token replaced by the order number in the transaction description.
    /// </summary>
    public static string OrderNumberToken => "ORDER_NR";

    /// <summary>
    /// Gets the token replaced by the store name in the transaction description.
    /// </summary>
    public static string StoreNameToken => "STORE_NAME";

    /// <summary>
    /// Gets the default transaction description ("Order No: ORDER_NR").
    /// </summary>
    public static string DefaultDescription => "Order No: " + OrderNumberToken;

    /// <summary>
    /// Gets the description template used when the settings hold none.
    /// </summary>
    public static string DefaultDescriptionTemplate => DefaultDescription;

    #endregion

    #region Notification fields

    public static string NotificationRequestIdField => "sessionId";
    public static string NotificationOrderIdField => "orderId";
    public static string NotificationSessionIdField => "sessionId";
    public static string NotificationAmountField => "amount";
    public static string NotificationStatusField => "status";
    public static string NotificationCurrencyField => "currency";
    public static string NotificationOrderIdFieldAlt => "sessionId";
    public static string NotificationSignField => "sign";

    public static string SessionIdParamName => "sessionId";
    public static string SignParamName => "sign";
    public static string MerchantIdParamName => "merchantId";
    public static string PosIdParamName => "posId";
    public static string OrderIdParamName => "orderId";
    public static string AmountParamName => "amount";
    public static string CurrencyParamName => "currency";
    public static string MethodIdParamName => "methodId";
    public static string StatementParamName => "statement";

    #endregion

    #region Locale resources

    public static string BackToCheckoutTextResource => "Plugins.Payments.Przelewy24.BackToCheckout";
    public static string BackToOrderTextResource => "Plugins.Payments.Przelewy24.BackToOrder";
    public static string OrderHandledMessageResource => "Plugins.Payments.Przelewy24.OrderHandled";
    public static string RegistrationFailedResource => "Plugins.Payments.Przelewy24.RegistrationFailed";
    public static string RedirectionFailedResource => "Plugins.Payments.Przelewy24.RedirectionFailed";
    public static string TermsRequiredResource => "Plugins.Payments.Przelewy24.TermsRequired";
    public static string CredentialsMissingResource => "Plugins.Payments.Przelewy24.CredentialsMissing";
    public static string PaymentSystemErrorResource => "Plugins.Payments.Przelewy24.PaymentSystemError";
    public static string CustomerNotFoundResource => "Plugins.Payments.Przelewy24.CustomerNotFound";
    public static string NoTransactionMessageResource => "Plugins.Payments.Przelewy24.NoTransaction";
    public static string TransactionErrorTextResource => "Plugins.Payments.Przelewy24.TransactionErrorText";
    public static string ConfirmFailedResource => "Plugins.Payments.Przelewy24.ConfirmFailed";
    public static string ConfirmUnknownResource => "Plugins.Payments.Przelewy24.ConfirmUnknown";
    public static string PaymentReturnedResource => "Plugins.Payments.Przelewy24.PaymentReturned";
    public static string DescriptionResourceName => "Plugins.Payments.Przelewy24.Description";
    public static string DescriptionWithQuantityResourceName => "Plugins.Payments.Przelewy24.DescriptionWithQuantity";
    public static string DescriptionSaleResourceName => "Plugins.Payments.Przelewy24.DescriptionSale";
    public static string DescriptionCustomerResourceName => "Plugins.Payments.Przelewy24.DescriptionCustomer";

    /// <summary>
    /// Locale resource keys of the payment manager.
    /// </summary>
    public static class LocaleKeys
    {
        public static string MissingOrderTotal => "Plugins.Payments.Przelewy24.MissingOrderTotal";
        public static string UnsupportedCurrency => "Plugins.Payments.Przelewy24.UnsupportedCurrency";
        public static string CredentialsRequired => "Plugins.Payments.Przelewy24.CredentialsRequired";
        public static string CheckoutShoppingCartIsEmpty => "Plugins.Payments.Przelewy24.CheckoutShoppingCartIsEmpty";
        public static string PaymentProviderNotRespondingError => "Plugins.Payments.Przelewy24.PaymentProviderNotResponding";
        public static string UnknownErrorOccurredInCheckout => "Plugins.Payments.Przelewy24.UnknownCheckoutError";
        public static string Customer => "Plugins.Payments.Przelewy24.CustomerMissing";
    }

    #endregion
}
