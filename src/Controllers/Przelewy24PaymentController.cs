/*
 * Handles the browser-facing and server-to-server endpoints of a payment gateway integration for
 * the store. RedirectHandler sends an existing pending order to the gateway, first trying to
 * confirm an earlier registration that is already paid. StartPayment registers a payment for the
 * shopping cart before any order exists, but only when settings create orders after payment, and
 * answers with JSON holding a redirect URL. The gateway then sends the buyer to ReturnHandler,
 * which loads the transactions for the order guid, polls their payment status, confirms paid ones
 * and shows the confirmation, an error view or a self-refreshing pending view. Notification and
 * RefundNotification read gateway callbacks from a form or a raw body into a JObject, hand them to
 * the payment manager and turn its result into an HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using MelveVo.Plugin.Payments.Przelewy24Payment.Models;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
namespace MelveVo.Plugin.Payments.Przelewy24Payment.Controllers
{
    /// <summary>
    /// All payment logic sits in the payment manager and the transaction service. The controller
    /// checks plugin state and order ownership, and turns their results into views, redirects, JSON
    /// or status codes.
    /// </summary>
    public class Przelewy24PaymentController : BasePaymentController
    {
        #region Private fields
        private readonly IPrzelewy24PaymentManager _przelewy24PaymentManager;
        private readonly IPrzelewy24TransactionService _transactionService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly OrderSettings _orderSettings;
        /// <summary>
        /// Read once from the plugin settings in the constructor. A settings change takes effect
        /// only when a new controller instance is built.
        /// </summary>
        private readonly bool _showDebugInfo;
        /// <summary>
        /// Target of every debug message. It may be null, and LogDebugAsync then skips logging.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor
        public Przelewy24PaymentController(IPrzelewy24PaymentManager przelewy24PaymentManager,
            IPrzelewy24TransactionService transactionService,
            IPaymentPluginManager paymentPluginManager,
            IShoppingCartService shoppingCartService,
            IOrderService orderService,
            ICustomerService customerService,
            ILocalizationService localizationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            OrderSettings orderSettings,
            Przelewy24PaymentSettings przelewy24PaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            this._przelewy24PaymentManager = przelewy24PaymentManager;
            this._transactionService = transactionService;
            this._paymentPluginManager = paymentPluginManager;
            this._shoppingCartService = shoppingCartService;
            this._orderService = orderService;
            this._customerService = customerService;
            this._localizationService = localizationService;
            this._workContext = workContext;
            this._storeContext = storeContext;
            this._webHelper = webHelper;
            this._logger = logger;
            this._orderSettings = orderSettings;
            this._showDebugInfo = przelewy24PaymentSettings.showDebugInfo;
            this._zendatraLogger = zendatraLogger;
        }
        #endregion



        #region Utilities
        /// <summary>
        /// Writes a message only when debug output is enabled and a debug logger was injected.
        /// Otherwise it returns at once, so callers can call it without checking the flag.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_showDebugInfo || _zendatraLogger == null)
            {
                return;
            }

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Loads the plugin registered under the plugin's system name. It returns true only when
        /// that plugin is this payment processor type and the plugin manager reports it active.
        /// </summary>
        private async Task<bool> IsPaymentMethodActiveAsync()
        {
            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);

            return plugin is Przelewy24PaymentProcessor && _paymentPluginManager.IsPluginActive(plugin);
        }

        /// <summary>
        /// Renders the shared error view with a single warning. The optional URL and text become
        /// the link the buyer can follow back, and both are null when no back link should appear.
        /// </summary>
        private async Task<IActionResult> ShowErrorAsync(string warning, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };

            model.Warnings.Add(warning);

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error");
            return View(viewPath, model);
        }

        /// <summary>
        /// Same as ShowErrorAsync but takes several warnings. Null, empty or whitespace-only
        /// entries are dropped, so a list of only blank entries renders the view with no warnings.
        /// </summary>
        private async Task<IActionResult> ShowErrorsAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel
            {
                ReturnUrl = returnUrl,
                ReturnText = returnText
            };

            foreach (var warning in warnings.Where(w => !string.IsNullOrWhiteSpace(w)))
            {
                model.Warnings.Add(warning);
            }

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error");
            return View(viewPath, model);
        }

        /// <summary>
        /// The checkout script reads this as an object with a single redirectUrl property, the
        /// success shape paired with the ErrorJson replies in StartPayment.
        /// </summary>
        private IActionResult RedirectJson(string redirectUrl)
        {
            return Json(new { redirectUrl });
        }

        /// <summary>
        /// Builds an absolute URL, using the current request's protocol, to ReturnHandler for this
        /// customer and order guid. It is handed to the gateway as the address the buyer comes back
        /// to.
        /// </summary>
        private string GetReturnHandlerUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(Przelewy24Defaults.ReturnHandlerRoute, new
            {
                customerGuid = customerGuid,
                orderGuid = orderGuid
            }, _webHelper.GetCurrentRequestProtocol());
        }

        /// <summary>
        /// Relative URL of the order details page, used as the back link in error views that
        /// concern an existing order.
        /// </summary>
        private string GetOrderDetailsUrl(int orderId)
        {
            return Url.RouteUrl("OrderDetails", new
            {
                orderId = orderId
            });
        }

        /// <summary>
        /// Renders a page that reloads itself every RefreshSeconds into ReturnHandler with attempt
        /// increased by one. Each reload therefore polls the gateway again until the pending view
        /// reports Finished.
        /// </summary>
        private async Task<IActionResult> ShowPendingAsync(Przelewy24PaymentSettings settings, Guid customerGuid, Guid orderGuid, int attempt, Order order, bool differentCustomer)
        {
            // Waiting for the result allows a larger number of reloads. Finished turns true once
            // the incoming attempt reaches the limit, so attempt 0 is the first of limit plus one
            // page loads.
            var maxAttempts = settings.WaitForResult ? Przelewy24Defaults.PendingMaxAttemptsWaitForResult : Przelewy24Defaults.PendingMaxAttempts;

            var model = new PendingModel
            {
                RefreshUrl = Url.RouteUrl(Przelewy24Defaults.ReturnHandlerRoute, new
                {
                    customerGuid = customerGuid,
                    orderGuid = orderGuid,
                    attempt = attempt + 1
                }, _webHelper.GetCurrentRequestProtocol()),
                RefreshSeconds = Przelewy24Defaults.PendingRefreshSeconds,
                Finished = attempt >= maxAttempts
            };

            // A buyer who is not the signed-in customer gets no back link, because the order page
            // or cart would belong to someone else.
            if (!differentCustomer)
            {
                if (order != null)
                {
                    model.BackUrl = GetOrderDetailsUrl(order.Id);
                    model.BackText = await _localizationService.GetResourceAsync(Przelewy24Defaults.BackToOrderTextResource);
                }
                else
                {
                    model.BackUrl = Url.RouteUrl("ShoppingCart");
                    model.BackText = await _localizationService.GetResourceAsync(Przelewy24Defaults.BackToCheckoutTextResource);
                }
            }

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Pending");
            return View(viewPath, model);
        }

        /// <summary>
        /// The owner is sent to the order confirmed route. Anyone else only sees a message with the
        /// order's custom number, so no order details are shown to a different session.
        /// </summary>
        private async Task<IActionResult> ShowOrderCompletedAsync(Order order, bool differentCustomer)
        {
            if (differentCustomer)
            {
                string message = await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24Payment.OrderPaid");
                return await ShowErrorAsync(string.Format(message, order.CustomOrderNumber), null, null);
            }

            return RedirectToRoute("OrderConfirmedRedirection", new
            {
                orderId = order.Id
            });
        }

        /// <summary>
        /// Works out which customer the return belongs to. It returns the current customer when the
        /// guid matches. If no customer has that guid, it falls back to the current customer, which
        /// may be null, with the flag false. Otherwise it returns the customer found by guid with
        /// the flag true, meaning the browser session belongs to someone else.
        /// </summary>
        private async Task<(Customer, bool)> GetReturnCustomerAsync(Guid customerGuid)
        {
            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            if (currentCustomer != null && currentCustomer.CustomerGuid == customerGuid)
            {
                return (currentCustomer, false);
            }

            var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);
            if (customer == null)
            {
                // With no customer found for the guid, the current customer is returned and
                // treated as the same customer, so ReturnHandler goes on with the session's own
                // account.
                return (currentCustomer, false);
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync($"paymentResult - different customer param { currentCustomer?.Id } actual { customer.Id }");
            }

            return (customer, true);
        }

        /// <summary>
        /// Reads the raw request body as UTF-8 in 4096-character chunks. It stops at the end of the
        /// stream or after the chunk that brings the total to NotificationMaxBodyLength or more.
        /// The result can therefore be up to 4095 characters past that limit.
        /// </summary>
        private async Task<string> ReadRequestBodyAsync()
        {
            using var reader = new StreamReader(Request.Body, Encoding.UTF8);

            var buffer = new char[4096];
            var builder = new StringBuilder();

            while (true)
            {
                var read = await reader.ReadAsync(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }

                builder.Append(buffer, 0, read);
                if (builder.Length >= Przelewy24Defaults.NotificationMaxBodyLength)
                {
                    break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the notification as a JObject together with the text that gets logged as the raw
        /// payload. Form posts are rebuilt into JSON, and the logged text is that JSON
        /// serialization rather than the exact bytes received. Any other content type is read as a
        /// raw body and parsed by the sign helper.
        /// </summary>
        private async Task<(JObject, string)> ReadNotificationAsync()
        {
            if (Request.HasFormContentType)
            {
                var form = await Request.ReadFormAsync();

                // Fields in this list are stored as JSON numbers when they parse as integers, so
                // the manager sees them typed as in a JSON callback. Any key not listed stays a
                // string.
                var numericFields = new[]
                {
                    Przelewy24Defaults.NotificationRequestIdField,
                    Przelewy24Defaults.NotificationOrderIdField,
                    Przelewy24Defaults.NotificationSessionIdField,
                    Przelewy24Defaults.NotificationAmountField,
                    Przelewy24Defaults.NotificationStatusField,
                    Przelewy24Defaults.NotificationCurrencyField,
                    Przelewy24Defaults.NotificationOrderIdFieldAlt,
                    Przelewy24Defaults.NotificationSignField
                };

                var json = new JObject();
                foreach (var key in form.Keys)
                {
                    var value = form[key].ToString();
                    // Key matching is ordinal and case-sensitive, and parsing uses the invariant
                    // culture. A value such as "12345" becomes the number 12345, while "12a" or an
                    // overflowing value stays the string as sent.
                    if (numericFields.Contains(key, StringComparer.Ordinal) && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    {
                        json[key] = number;
                    }
                    else
                    {
                        json[key] = value;
                    }
                }

                return (json, json.ToString(Formatting.None));
            }

            var body = await ReadRequestBodyAsync();
            return (Przelewy24SignHelper.ParseBody(body), body);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Entry point for paying an already created order. The order must exist, must not be
        /// deleted and must belong to the current customer; otherwise the request is challenged.
        /// </summary>
        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            // When the plugin is inactive this throws instead of rendering a view, so the
            // platform's own error handling produces the response.
            if (!await IsPaymentMethodActiveAsync())
            {
                throw new NopException(PluginLog.ControllerNotRequestedOrder);
            }

            Customer customer = await _workContext.GetCurrentCustomerAsync();

            Order order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null || order.Deleted || order.CustomerId != customer.Id)
            {
                return Challenge();
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync($"RedirectHandler {order.Id} PaymentStatus => {order.PaymentStatus} auth => {order.AuthorizationTransactionId}");
            }

            string backText = await _localizationService.GetResourceAsync(Przelewy24Defaults.BackToCheckoutTextResource);

            // Only pending orders can be paid again. Any other status shows a message with the
            // order number and the localized status, linking back to the order details.
            if (order.PaymentStatus != PaymentStatus.Pending)
            {
                string handledMessage = await _localizationService.GetResourceAsync(Przelewy24Defaults.OrderHandledMessageResource);
                string orderNumber = order.CustomOrderNumber;
                string statusText = await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus);
                return await ShowErrorAsync(string.Format(handledMessage, orderNumber, statusText), GetOrderDetailsUrl(order.Id), backText);
            }

            try
            {
                // Before registering a new payment, it checks up to three registered transactions
                // with a token for this order. If the buyer already paid one of them, that payment
                // is confirmed instead of charging again.
                var reusable = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                    .Where(t => t.Status == Przelewy24TransactionStatus.Registered && !string.IsNullOrWhiteSpace(t.Token))
                    .Take(3)
                    .ToList();

                foreach (var tr in reusable)
                {
                    var data = await _przelewy24PaymentManager.GetPaymentDataAsync(tr);
                    if (data != null && data.IsPaid)
                    {
                        var result = await _przelewy24PaymentManager.ProcessConfirmedPaymentAsync(tr, data, PluginLog.ReturnHandlerLog);
                        // A paid transaction whose confirmation yields no order does not stop the
                        // loop. The next candidate is tried, and a new registration follows if
                        // none succeeds.
                        if (result.Order != null)
                        {
                            return RedirectToRoute("OrderConfirmedRedirection", new
                            {
                                orderId = result.Order.Id
                            });
                        }
                    }
                }

                // Registers a new payment for the order with ReturnHandler as the return address,
                // and sends the browser to the gateway URL from the result.
                string url = (await _przelewy24PaymentManager.RegisterForOrderAsync(order, customer, GetReturnHandlerUrl(customer.CustomerGuid, order.OrderGuid))).RedirectUrl;

                if (_showDebugInfo)
                {
                    await LogDebugAsync($"RedirectHandler {order.Id} start url => {url}");
                }

                return Redirect(url);
            }
            catch (Przelewy24Exception ex)
            {
                // Gateway errors are logged and also written to the order as a note, so they can
                // be seen from the order itself. Other exceptions below are only logged.
                await _logger.ErrorAsync($"paymentResult order {order.Id}: {ex.Message}", ex, null);
                await _przelewy24PaymentManager.SaveOrderNoteAsync(order, PluginLog.PrzelewProccesException + ex.Message);
                string backResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.RegistrationFailedResource);
                return await ShowErrorAsync(string.Format(backResource, ex.Message), GetOrderDetailsUrl(order.Id), backText);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"paymentResult order {order.Id}: {ex.Message}", ex, null);
                string backResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.RedirectionFailedResource);
                return await ShowErrorAsync(string.Format(backResource, ex.Message), GetOrderDetailsUrl(order.Id), backText);
            }
        }

        /// <summary>
        /// AJAX endpoint that starts payment for the cart itself. Every outcome is JSON: either a
        /// redirect URL or an error message from ErrorJson.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> StartPayment(int? method, bool regulationAccept, bool termsAccepted)
        {
            if (!await IsPaymentMethodActiveAsync())
            {
                return ErrorJson(PluginLog.ControllerNotActive);
            }

            Customer customer = await _workContext.GetCurrentCustomerAsync();
            Store store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _przelewy24PaymentManager.LoadSettingsAsync(store.Id);

            // In any other order creation mode the order is created by normal checkout, so the
            // script is only sent back to the cart.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            {
                return RedirectJson(Url.RouteUrl("ShoppingCart"));
            }

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
            {
                return RedirectJson(Url.RouteUrl("ShoppingCart"));
            }

            // Terms acceptance is checked here only when the store requires it on the confirm
            // page, and the check runs before cart warnings and credentials.
            if (_orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
            {
                string terms = await _localizationService.GetResourceAsync(Przelewy24Defaults.TermsRequiredResource);
                return ErrorJson(terms);
            }

            // All cart warnings are joined with the response separator into one error message.
            var warnings = await _przelewy24PaymentManager.GetCartWarningsAsync(cart, customer, store, settings);
            if (warnings.Any())
            {
                return ErrorJson(string.Join(Przelewy24Defaults.ResponseJoinSeparator, warnings));
            }

            // Without configured gateway credentials no registration is attempted.
            if (!_przelewy24PaymentManager.HasCredentials(settings))
            {
                string cred = await _localizationService.GetResourceAsync(Przelewy24Defaults.CredentialsMissingResource);
                return ErrorJson(cred);
            }

            try
            {
                // The quote gives the order guid used in the return URL, and Reused tells whether
                // an earlier quote was reused. RegisterForCartAsync then creates the transaction
                // and returns the gateway URL.
                var quote = await _przelewy24PaymentManager.BuildCartQuoteAsync(cart, customer, store, settings);

                (var transaction, var paymentUrl) = await _przelewy24PaymentManager.RegisterForCartAsync(quote, cart, customer, store, GetReturnHandlerUrl(customer.CustomerGuid, quote.OrderGuid), method, regulationAccept);

                if (_showDebugInfo)
                {
                    await LogDebugAsync($"StartPayment customer { customer.Id } order {quote.OrderGuid } reused {quote.Reused} method {method} regAccept {regulationAccept} session {transaction.SessionId} url {paymentUrl}");
                }

                return RedirectJson(paymentUrl);
            }
            catch (Przelewy24Exception ex)
            {
                // Gateway errors and unexpected errors are logged as errors and shown with a
                // localized message around the exception text.
                await _logger.ErrorAsync($"StartPayment customer { customer.Id }: { ex.Message}", ex, null);
                string message = await _localizationService.GetResourceAsync(Przelewy24Defaults.PaymentSystemErrorResource);
                return ErrorJson(string.Format(message, ex.Message));
            }
            catch (NopException ex)
            {
                // NopException messages go to the buyer unchanged and only reach the debug log,
                // not the error log.
                await LogDebugAsync($"StartPayment customer { customer.Id }: { ex.Message}");
                return ErrorJson(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"StartPayment customer { customer.Id }: { ex.Message}", ex, null);
                string message = await _localizationService.GetResourceAsync(Przelewy24Defaults.RedirectionFailedResource);
                return ErrorJson(string.Format(message, ex.Message));
            }
        }

        /// <summary>
        /// Landing page after the gateway. The order can still be missing when payment came from
        /// the cart, so most branches handle a null order. The attempt value counts self-refreshes
        /// of the pending page.
        /// </summary>
        public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid, int attempt = 0)
        {
            if (!await IsPaymentMethodActiveAsync())
            {
                // As in RedirectHandler, an inactive plugin throws instead of rendering a view.
                throw new NopException(PluginLog.ControllerNotRequestedCancel);
            }

            var store = await _storeContext.GetCurrentStoreAsync();

            (var customer, bool differentCustomer) = await GetReturnCustomerAsync(customerGuid);
            if (customer == null)
            {
                string custResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.CustomerNotFoundResource);
                return await ShowErrorAsync(string.Format(custResource, customerGuid), null, null);
            }

            var order = await _orderService.GetOrderByGuidAsync(orderGuid);
            // An existing order that belongs to another customer than the resolved one is refused.
            if (order != null && order.CustomerId != customer.Id)
            {
                return Challenge();
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync($"paymentResult ok customerGuid {customerGuid} orderGuid {orderGuid} attempt {attempt} differentCustomer {differentCustomer} order {order?.Id}");
            }

            // The filter keeps a transaction that belongs to the resolved customer. When an order
            // exists, it keeps every transaction for the guid.
            var transactions = (await _transactionService.GetTransactionsByOrderGuidAsync(orderGuid))
                .Where(t => t.CustomerId == customer.Id || order != null)
                .ToList();

            // With no transactions, an existing order is treated as finished. Without one there is
            // nothing to show but an error with a link to the general error page.
            if (!transactions.Any())
            {
                if (order != null)
                {
                    return await ShowOrderCompletedAsync(order, differentCustomer);
                }

                string noTransactionMessage = await _localizationService.GetResourceAsync(Przelewy24Defaults.NoTransactionMessageResource);
                string errorUrl = Url.RouteUrl("GeneralError");
                string errorText = await _localizationService.GetResourceAsync(Przelewy24Defaults.TransactionErrorTextResource);
                return await ShowErrorAsync(noTransactionMessage, errorUrl, errorText);
            }

            // Settings come from the store of the first transaction rather than the current store,
            // because the buyer may return on another store context.
            var settings = await _przelewy24PaymentManager.LoadSettingsAsync(transactions.First().StoreId);
            // A different customer gets no link back to the cart, because that cart is not theirs.
            string backToCheckout = differentCustomer ? null : Url.RouteUrl("ShoppingCart");
            string backToCheckoutText = await _localizationService.GetResourceAsync(Przelewy24Defaults.BackToCheckoutTextResource);

            // The order counts as finished when it is paid or refunded in whole or in part, or
            // when any of its transactions is already verified.
            if ((order != null && (order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded || order.PaymentStatus == PaymentStatus.Refunded)) ||
                (order != null && transactions.Any(t => t.Status == Przelewy24TransactionStatus.Verified)))
            {
                return await ShowOrderCompletedAsync(order, differentCustomer);
            }

            // A cart payment whose order creation failed the maximum number of times is final.
            // With no order, the stored note of that transaction is shown as the reason.
            var failed = transactions.FirstOrDefault(t => t.Status == Przelewy24TransactionStatus.OrderFailed && t.OrderAttempts >= Przelewy24Defaults.MaxOrderAttempts);
            if (order == null && failed != null)
            {
                string backResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.ConfirmFailedResource);
                return await ShowErrorAsync(string.Format(backResource, failed.Note), backToCheckout, backToCheckoutText);
            }

            try
            {
                bool paymentReturned = false;

                // Only registered, expired and order-failed transactions are checked with the
                // gateway. Registered and expired ones without a token are skipped, while
                // order-failed ones are checked even without a token.
                foreach (var tr in transactions.Where(t => t.Status == Przelewy24TransactionStatus.Registered || t.Status == Przelewy24TransactionStatus.Expired || t.Status == Przelewy24TransactionStatus.OrderFailed))
                {
                    if (string.IsNullOrWhiteSpace(tr.Token) && tr.Status != Przelewy24TransactionStatus.OrderFailed)
                    {
                        continue;
                    }

                    var data = await _przelewy24PaymentManager.GetPaymentDataAsync(tr);

                    // Only on the first visit (attempt 0), a status of no payment is polled again
                    // up to ReturnStatusRetries times with a delay between calls. The gateway may
                    // report the payment a moment after the redirect. Later visits rely on the
                    // pending page's refresh instead.
                    for (int i = 0; attempt == 0 && i < Przelewy24Defaults.ReturnStatusRetries && data != null && data.P24Status == Przelewy24Codes.StatusNoPayment; i++)
                    {
                        await Task.Delay(Przelewy24Defaults.ReturnStatusDelayMs);
                        data = await _przelewy24PaymentManager.GetPaymentDataAsync(tr);
                    }

                    // A transaction whose data cannot be read is skipped, and the next one is
                    // tried.
                    if (data == null)
                    {
                        continue;
                    }

                    if (_showDebugInfo)
                    {
                        await LogDebugAsync($"paymentResult session {tr.SessionId} p24Status {data.P24Status} debug {Przelewy24Amount.Format(data.Amount, data.Currency)}");
                    }

                    // The first paid transaction decides the page. Its confirmation gives an
                    // order, a still-running state shown as pending, a failure, or warnings with a
                    // generic fallback message.
                    if (data.IsPaid)
                    {
                        var result = await _przelewy24PaymentManager.ProcessConfirmedPaymentAsync(tr, data, PluginLog.ReturnHandlerLog);

                        if (result.Order != null)
                        {
                            return await ShowOrderCompletedAsync(result.Order, differentCustomer);
                        }

                        if (result.InProgress)
                        {
                            return await ShowPendingAsync(settings, customerGuid, orderGuid, attempt, order, differentCustomer);
                        }

                        if (result.State == Przelewy24ConfirmState.Failed)
                        {
                            string backResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.ConfirmFailedResource);
                            return await ShowErrorAsync(string.Format(backResource, string.Join(Przelewy24Defaults.ResponseJoinSeparator, result.Warnings)), backToCheckout, backToCheckoutText);
                        }

                        return await ShowErrorsAsync(result.Warnings.Any() ? result.Warnings : new List<string> { await _localizationService.GetResourceAsync(Przelewy24Defaults.ConfirmUnknownResource) }, backToCheckout, backToCheckoutText);
                    }

                    // A returned status is only remembered. Later transactions are still checked,
                    // and the returned message is shown only when none of them is paid.
                    if (data.P24Status == Przelewy24Codes.StatusReturned)
                    {
                        paymentReturned = true;
                    }
                }

                if (paymentReturned)
                {
                    string backResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.PaymentReturnedResource);
                    // With an order, the owner gets the order details link and a different
                    // customer gets none. Without an order, the cart link computed above is used,
                    // which is null for a different customer.
                    string backToUrl = order != null ? differentCustomer ? null : GetOrderDetailsUrl(order.Id) : backToCheckout;
                    string backText = order != null ? await _localizationService.GetResourceAsync(Przelewy24Defaults.BackToOrderTextResource) : backToCheckoutText;
                    return await ShowErrorAsync(backResource, backToUrl, backText);
                }

                // Nothing is paid or returned yet, so the self-refreshing pending page is shown
                // and the next attempt is polled from there.
                return await ShowPendingAsync(settings, customerGuid, orderGuid, attempt, order, differentCustomer);
            }
            catch (NoFoundOrderException ex)
            {
                // The order created from a paid cart may not exist yet, so this case also shows
                // the pending page and retries instead of showing an error.
                await LogDebugAsync($"paymentResult not found order yet {ex.Message}");
                return await ShowPendingAsync(settings, customerGuid, orderGuid, attempt, order, differentCustomer);
            }
            catch (Przelewy24Exception ex)
            {
                await _logger.ErrorAsync($"paymentResult order {orderGuid}: {ex.Message}", ex, null);
                string backResource = await _localizationService.GetResourceAsync(Przelewy24Defaults.RedirectionFailedResource);
                string msg = string.Format(backResource, ex.Message);
                // Unlike the returned-payment branch, this back link is not cleared for a
                // different customer when an order exists.
                string backToUrl = order != null ? GetOrderDetailsUrl(order.Id) : backToCheckout;
                string backText = order != null ? await _localizationService.GetResourceAsync(Przelewy24Defaults.BackToOrderTextResource) : backToCheckoutText;
                return await ShowErrorAsync(msg, backToUrl, backText);
            }
        }

        /// <summary>
        /// Server-to-server callback from the gateway. It skips antiforgery checks because the
        /// gateway posts without a token, and answers only with status codes.
        /// </summary>
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> Notification()
        {
            JObject body;
            string raw;
            try
            {
                (body, raw) = await ReadNotificationAsync();
            }
            catch (Exception ex)
            {
                await LogDebugAsync($"Notification body error: {ex.Message}");
                // A body that cannot be read or parsed is rejected before anything is logged about
                // it, apart from the debug message.
                return BadRequest();
            }

            string ip = _webHelper.GetCurrentIpAddress();
            // The raw payload is logged with the caller's IP address before validation, so
            // rejected callbacks can also be inspected in the debug log.
            await LogDebugAsync($"Notification from {ip}: " + Environment.NewLine + raw);

            // A request without the request id field is rejected as malformed, whether or not the
            // plugin is active.
            if (body == null || string.IsNullOrWhiteSpace(body[Przelewy24Defaults.NotificationRequestIdField]?.ToString()))
            {
                return BadRequest();
            }

            // An inactive plugin still answers OK, so a valid callback is accepted without being
            // processed.
            if (!await IsPaymentMethodActiveAsync())
            {
                return Ok();
            }

            try
            {
                var res = await _przelewy24PaymentManager.ProcessNotificationAsync(body, ip);

                // The manager's verdict becomes the HTTP status: bad request, forbidden, and OK
                // for every other result.
                return res switch
                {
                    Przelewy24NotificationResult.BadRequest => BadRequest(),
                    Przelewy24NotificationResult.Forbidden => StatusCode((int)HttpStatusCode.Forbidden),
                    _ => Ok(),
                };
            }
            catch (NoFoundOrderException ex)
            {
                // A missing order is logged only for debugging and falls through to OK. The
                // notification is then treated as accepted.
                await LogDebugAsync($"Notification not found order: {ex.Message}");
            }
            catch (Exception ex)
            {
                // Any other failure answers 500, and the request id from the body goes into the
                // error log.
                await _logger.ErrorAsync($"Notification sessionId {body[Przelewy24Defaults.NotificationRequestIdField]}: {ex.Message}", ex, null);
                await LogDebugAsync($"Notification error: {ex.Message}");
                return StatusCode((int)HttpStatusCode.InternalServerError);
            }

            return Ok();
        }

        /// <summary>
        /// Callback for refund results. It has the same reading, logging and activity checks as
        /// Notification, but checks for the alternative order id field.
        /// </summary>
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> RefundNotification()
        {
            JObject body;
            string raw;
            try
            {
                (body, raw) = await ReadNotificationAsync();
            }
            catch (Exception ex)
            {
                await LogDebugAsync($"RefundNotification body error: {ex.Message}");
                return BadRequest();
            }

            string ip = _webHelper.GetCurrentIpAddress();
            await LogDebugAsync($"RefundNotification from {ip}: " + Environment.NewLine + raw);

            if (body == null || string.IsNullOrWhiteSpace(body[Przelewy24Defaults.NotificationOrderIdFieldAlt]?.ToString()))
            {
                return BadRequest();
            }

            // As with payment notifications, an inactive plugin acknowledges the callback with OK
            // without processing it.
            if (!await IsPaymentMethodActiveAsync())
            {
                return Ok();
            }

            try
            {
                var res = await _przelewy24PaymentManager.ProcessRefundNotificationAsync(body, ip);

                // Bad request and forbidden results map to their status codes, and every other
                // result answers OK.
                return res switch
                {
                    Przelewy24NotificationResult.BadRequest => BadRequest(),
                    Przelewy24NotificationResult.Forbidden => StatusCode((int)HttpStatusCode.Forbidden),
                    _ => Ok(),
                };
            }
            catch (Exception ex)
            {
                // This handler has no separate case for a missing order. Every exception is logged
                // with the order id from the body and ends in the 500 below.
                await _logger.ErrorAsync($"RefundNotification sessionId {body[Przelewy24Defaults.NotificationOrderIdFieldAlt]}: {ex.Message}", ex, null);
                await LogDebugAsync($"RefundNotification error: {ex.Message}");
            }

            // Only reached after an exception, because every normal path returns from the switch
            // above.
            return StatusCode((int)HttpStatusCode.InternalServerError);
        }
        #endregion
    }
}
