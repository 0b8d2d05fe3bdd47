/*
 * Turns a basket or an existing order into a registered Przelewy24 transaction.
 * BuildCartQuoteAsync prices the basket in the charge currency, fingerprints it and picks an
 * OrderGuid. It reuses the GUID of a recent after-payment transaction with the same fingerprint
 * when no order yet exists for it. RegisterForCartAsync turns that quote into an AfterPayment
 * transaction with no order id. RegisterForOrderAsync builds a BeforePayment transaction from a
 * placed order and stamps the order with the session id. Both build the request through
 * BuildRegisterRequestAsync and get the payment URL from RegisterAndResolvePaymentUrlAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Provides the Przelewy24 payment manager operations.
/// </summary>
public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    #region Cart orchestration

    /// <summary>
    /// Builds check out quote.
    /// </summary>
    /// <param name="cart">The cart.</param>
    /// <param name="customer">The customer.</param>
    /// <param name="store">The store.</param>
    /// <param name="settings">The settings.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task<Przelewy24CartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer,
        Store store, Przelewy24PaymentSettings settings)
    {
        // Settings are loaded for the store when the caller passes none. This payment method is
        // saved as the customer's selected method before any check, so it stays set even when the
        // quote later throws.
        settings ??= await LoadSettingsAsync(store.Id);
        await _genericAttributeService
            .SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, store.Id);

        // The total is the shopping cart total in the primary store currency. A missing or
        // non-positive total stops with MissingOrderTotal.
        var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;

        if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
            throw new NopException(
                await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.MissingOrderTotal));

        var language = await _workContext.GetWorkingLanguageAsync();
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        // Only when the quoted customer is the current customer are the working language and
        // currency written back, and only when the stored ids differ.
        if (currentCustomer != null && currentCustomer.Id == customer.Id)
        {
            if (language != null && currentCustomer.LanguageId != language.Id)
                await _workContext.SetWorkingLanguageAsync(language);

            if (workingCurrency != null && currentCustomer.CurrencyId != workingCurrency.Id)
                await _workContext.SetWorkingCurrencyAsync(workingCurrency);
        }

        // GetChargeCurrencyAsync picks the currency actually charged. A null result fails with
        // UnsupportedCurrency, naming the working currency code.
        var currency = await GetChargeCurrencyAsync(settings, workingCurrency);
        if (currency == null)
            throw new NopException(string.Format(
                await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.UnsupportedCurrency),
                workingCurrency?.CurrencyCode));

        var primaryCurrency = await GetPrimaryCurrencyAsync();
        decimal chargeAmount;
        // The total is converted from primary only when the charge currency differs from the
        // primary currency.
        if (currency.Id == primaryCurrency.Id)
            chargeAmount = orderTotal.Value;
        else
            chargeAmount =
                await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal.Value, currency);

        // The rate is the charge currency's Rate over the primary Rate. For example, 0.23 / 1.0
        // gives 0.23. It is 1 for the same currency or a non-positive primary rate.
        var rate = currency.Id == primaryCurrency.Id || primaryCurrency.Rate <= decimal.Zero
            ? decimal.One
            : currency.Rate / primaryCurrency.Rate;

        // Rounding happens before ToMinor, so AmountMinor comes from the rounded figure.
        chargeAmount = await RoundAmountAsync(currency, chargeAmount);

        var currencyCode = currency.CurrencyCode.Trim().ToUpperInvariant();
        var quote = new Przelewy24CartQuote
        {
            OrderTotal = orderTotal.Value,
            AmountMinor = Przelewy24Amount.ToMinor(chargeAmount),
            Currency = currency,
            CurrencyCode = currencyCode,
            Rate = rate,
            Fingerprint = await GetCartVersionAsync(customer, store.Id, cart, orderTotal.Value,
                currencyCode),
            LanguageId = language?.Id ?? 0,
            CurrencyId = workingCurrency?.Id ?? 0,
            Language = Przelewy24LanguageHelper.Map(language?.LanguageCulture)
        };

        // The reuse lookup is limited to this customer, store and fingerprint, and to transactions
        // newer than OrderGuidReuseMinutes ago.
        var existing = await _transactionService.GetReusableAfterPaymentTransactionAsync(
            customer.Id, store.Id, quote.Fingerprint,
            DateTime.UtcNow.AddMinutes(-Przelewy24Defaults.OrderGuidReuseMinutes));

        // A candidate whose OrderGuid already has an order is dropped, so a new GUID is generated
        // and no second order can share that GUID.
        if (existing != null)
        {
            var existingOrder = await _orderService.GetOrderByGuidAsync(existing.OrderGuid);
            if (existingOrder != null)
                existing = null;
        }

        // Reused is true only when the GUID came from the earlier transaction.
        quote.OrderGuid = existing?.OrderGuid ?? Guid.NewGuid();
        quote.Reused = existing != null;

        if (_showDebugInfo)
            await LogAsync(
                $"Cart quote: customer={customer.Id} store={store.Id} order={orderTotal.Value} primary={primaryCurrency.CurrencyCode} charge={Przelewy24Amount.Format(quote.AmountMinor, currencyCode)} rate={rate} multi={settings.SupportMultiCurrency} language={quote.Language} fingerprint={quote.Fingerprint} orderGuid={quote.OrderGuid} reused={quote.Reused}");

        return quote;
    }

    #endregion

    #region Register

    /// <summary>
    /// Registers for order.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <param name="customer">The customer.</param>
    /// <param name="returnUrl">The return URL.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task<(Przelewy24Transaction Transaction, string RedirectUrl)> RegisterForOrderAsync(
        Order order, Customer customer, string returnUrl)
    {
        ArgumentNullException.ThrowIfNull(order, nameof(order));

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
            throw new NopException(
                await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.CredentialsRequired));

        // The amount in minor units, currency and rate come from the order. A null currency, or
        // one the settings do not support, fails with UnsupportedCurrency; the order's customer
        // currency code is named when the currency is null.
        var (orderAmount, currency, rate) = await GetOrderAmountAsync(order, settings);
        if (currency == null || !IsCurrencySupported(settings, currency.CurrencyCode))
            throw new NopException(string.Format(
                await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.UnsupportedCurrency),
                currency?.CurrencyCode ?? order.CustomerCurrencyCode));

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var language = await GetLanguageAsync(order.CustomerLanguageId);
        // The store falls back to the current store, and the customer is loaded from the order
        // when none is passed.
        var store = await _storeService.GetStoreByIdAsync(order.StoreId) ?? await _storeContext.GetCurrentStoreAsync();
        customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);

        var selection = GetSelectionFromOrder(order);
        int? method = selection.methodId;
        var regulationAccept = selection.regulationAccept;
        // A method saved on the order but no longer enabled is dropped. The transaction then
        // stores 0 and the request carries null.
        if (method.HasValue && !IsMethodEnabled(settings, method.Value))
            method = null;

        // RegulationAccept is true only when the store setting is on and the order's selection
        // accepted the terms. The session id is derived from the OrderGuid.
        var transaction = new Przelewy24Transaction
        {
            StoreId = order.StoreId,
            CustomerId = order.CustomerId,
            OrderGuid = order.OrderGuid,
            OrderId = order.Id,
            Mode = CreateOrderMode.BeforePayment,
            SessionId = GetCorrelationId(order.OrderGuid),
            Amount = orderAmount,
            CurrencyCode = currency.CurrencyCode.Trim().ToUpperInvariant(),
            CurrencyRate = rate,
            OrderTotal = order.OrderTotal,
            MethodId = method ?? 0,
            Status = Przelewy24TransactionStatus.Registered,
            RegulationAccept = settings.AcceptP24TermsInStore && regulationAccept,
            LanguageId = language?.Id ?? 0,
            CurrencyId = currency.Id
        };

        // customer?.Email may be null, in which case only the billing address email can be used.
        var request = await BuildRegisterRequestAsync(settings, transaction, billingAddress, customer?.Email,
            order.CustomOrderNumber, returnUrl, store, language);

        // Cart lines are attached only when SendCart is on, using the order's currency and rate.
        if (settings.SendCart)
            request.Cart = await BuildOrderCartAsync(order, store, currency, rate);

        if (_showDebugInfo)
            await LogAsync(
                $"Register(order): order={order.Id} sessionId={transaction.SessionId} amount={Przelewy24Amount.Format(orderAmount, transaction.CurrencyCode)} method={method?.ToString() ?? "auto"} regulationAccept={transaction.RegulationAccept} cart={request.Cart?.Count ?? 0}");

        var paymentUrl = await RegisterAndResolvePaymentUrlAsync(settings, transaction, request);

        // After registration the order is reloaded, so the update writes the session id onto the
        // latest stored copy rather than the instance passed in.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        order.AuthorizationTransactionId = transaction.SessionId;
        order.AuthorizationTransactionResult = "Przelewy24 transaction";
        await _orderService.UpdateOrderAsync(order);

        await SaveOrderNoteAsync(order,
            $"Przelewy24 transaction prepared. SessionId: {transaction.SessionId}, amount: {Przelewy24Amount.Format(transaction.Amount, transaction.CurrencyCode)}, method: {method?.ToString() ?? "default"}, registerTimeLimitMinutes: {request.TimeLimit}.");

        return (transaction, paymentUrl);
    }

    /// <summary>
    /// Registers for cart.
    /// </summary>
    /// <param name="quote">The quote.</param>
    /// <param name="cart">The cart.</param>
    /// <param name="customer">The customer.</param>
    /// <param name="store">The store.</param>
    /// <param name="returnUrl">The return URL.</param>
    /// <param name="method">The method.</param>
    /// <param name="regulationAccept">The regulation accept.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task<(Przelewy24Transaction Transaction, string RedirectUrl)> RegisterForCartAsync(
        Przelewy24CartQuote quote, IList<ShoppingCartItem> cart, Customer customer, Store store,
        string returnUrl, int? method, bool regulationAccept)
    {
        ArgumentNullException.ThrowIfNull(quote);

        // A null or empty cart fails with MissingOrderTotal.
        if (cart == null || !cart.Any())
            throw new NopException(
                await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.MissingOrderTotal));

        var settings = await LoadSettingsAsync(store.Id);
        if (!HasCredentials(settings))
            throw new NopException(
                await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.CredentialsRequired));

        // A method that is not enabled is dropped before the transaction is built.
        if (method.HasValue && !IsMethodEnabled(settings, method.Value))
            method = null;

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        var language = await GetLanguageAsync(quote.LanguageId);
        // OrderId 0 and AfterPayment mean no order exists yet. Amount, currency, rate, total and
        // ids are copied from the quote. The fingerprint is stored so a later quote for the same
        // basket can find this transaction and reuse its OrderGuid.
        var transaction = new Przelewy24Transaction
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = quote.OrderGuid,
            OrderId = 0,
            Mode = CreateOrderMode.AfterPayment,
            SessionId = GetCorrelationId(quote.OrderGuid),
            Amount = quote.AmountMinor,
            CurrencyCode = quote.CurrencyCode,
            CurrencyRate = quote.Rate,
            OrderTotal = quote.OrderTotal,
            MethodId = method ?? 0,
            Status = Przelewy24TransactionStatus.Registered,
            RegulationAccept = settings.AcceptP24TermsInStore && regulationAccept,
            CartFingerprint = quote.Fingerprint,
            LanguageId = quote.LanguageId,
            CurrencyId = quote.CurrencyId
        };

        // The displayed order number is the first eight hex digits of the GUID, uppercased. For
        // example, 3f2a9c10-... becomes 3F2A9C10.
        var customOrderNumber = quote.OrderGuid.ToString("N")[..8].ToUpperInvariant();
        var request = await BuildRegisterRequestAsync(settings, transaction, billingAddress, customer.Email,
            customOrderNumber, returnUrl, store, language);

        if (settings.SendCart)
            request.Cart = await BuildCartAsync(quote, cart, customer, store);

        if (_showDebugInfo)
            await LogAsync(
                $"Register(cart): customer={customer.Id} orderGuid={quote.OrderGuid} reused={quote.Reused} sessionId={transaction.SessionId} amount={Przelewy24Amount.Format(quote.AmountMinor, quote.CurrencyCode)} method={method?.ToString() ?? "auto"} regulationAccept={transaction.RegulationAccept} cart={request.Cart?.Count ?? 0}");

        // There is no order to update or annotate yet, so the transaction and payment URL are
        // returned directly.
        var paymentUrl = await RegisterAndResolvePaymentUrlAsync(settings, transaction, request);
        return (transaction, paymentUrl);
    }

    #endregion

    #region Notes

    /// <summary>
    /// Executes save order note asynchronous.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <param name="note">The note.</param>
    /// <param name="error">The error.</param>
    /// <param name="displayToCustomer">The display to customer.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false,
        bool displayToCustomer = false)
    {
        // A null order makes this a no-op. When error is true the note also goes to the error log
        // before it is stored with the current UTC time.
        if (order == null)
            return;

        if (error)
            await _logger.ErrorAsync(note);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
    #endregion
}
