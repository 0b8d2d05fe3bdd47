/*
 * Order-side helpers of the payment manager. They create a store order from a stored transaction
 * when none exists for its GUID, find an order by id or GUID, and work out the charge amount in
 * the transaction currency. CreateOrderAsync assigns the shared _customer and _store fields before
 * calling PlaceOrderAsync, then reads back the _cartChanged flag that call sets. Currency
 * conversion chooses a rate in a fixed order: the primary currency, then the order's customer
 * rate, then the transaction's rate.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    /// <summary>
    /// Idempotent on OrderGuid: an existing order is returned with no warnings and CartChanged
    /// false. A missing or deleted customer yields a null order and a localized warning formatted
    /// with the customer id.
    /// </summary>
    public async Task<(Order Order, IList<string> Warnings, bool CartChanged)> CreateOrderAsync(Przelewy24Transaction transaction)
    {
        var warnings = new List<string>();

        var order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);

        if (order != null)
            return (order, warnings, false);

        var customer = await _customerService.GetCustomerByIdAsync(transaction.CustomerId);

        if (customer == null || customer.Deleted)
        {
            warnings.Add(string.Format(await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.Customer), transaction.CustomerId));
            return (null, warnings, false);
        }

        // A transaction whose store id no longer resolves falls back to the current store.
        var store = await _storeService.GetStoreByIdAsync(transaction.StoreId) ?? await _storeContext.GetCurrentStoreAsync();

        var cartChanged = false;

        // The callback is passed to ExecuteAsCustomerAsync with the transaction's language and
        // currency ids. The shared fields are set inside it so PlaceOrderAsync works with this
        // customer and store, and the cart flag is copied out before the result is returned.
        order = await ExecuteAsCustomerAsync(customer, transaction.LanguageId, transaction.CurrencyId, async () =>
        {
            (_customer, _store) = (customer, store);
            var result = await PlaceOrderAsync(transaction, warnings);
            cartChanged = _cartChanged;
            return result;
        });

        return (order, warnings, cartChanged);
    }

    /// <summary>
    /// Uses the numeric id only when it is positive and found; otherwise it looks up by GUID, so a
    /// stale id still resolves through the GUID.
    /// </summary>
    private async Task<Order> FindOrderAsync(Przelewy24Transaction transaction)
    {
        if (transaction.OrderId > 0)
        {
            var order = await _orderService.GetOrderByIdAsync(transaction.OrderId);

            if (order != null)
                return order;
        }

        return await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
    }

    /// <summary>
    /// A code equal to the primary currency gives 1. The order's customer currency gives
    /// order.CurrencyRate when that rate is positive. Otherwise the transaction rate is used when
    /// positive, else 1. Example: primary PLN, order in EUR at 0.23, code "EUR" gives 0.23; code
    /// "USD" with transactionRate 0 gives 1.
    /// </summary>
    private async Task<decimal> GetCurrencyRateAsync(string currencyCode, Order order, decimal transactionRate)
    {
        var primaryCurrency = await GetCurrencyAsync();

        if (string.Equals(currencyCode, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            return decimal.One;

        if (string.Equals(currencyCode, order.CustomerCurrencyCode, StringComparison.OrdinalIgnoreCase) && order.CurrencyRate > decimal.Zero)
            return order.CurrencyRate;

        return transactionRate > decimal.Zero ? transactionRate : decimal.One;
    }

    private Task<Currency> GetCurrencyAsync()
        => _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

    /// <summary>
    /// Starts from OrderTotal in the primary currency and, when the transaction currency differs,
    /// multiplies by a rate chosen like GetCurrencyRateAsync. Rounding uses the transaction
    /// currency, or the primary one if the code is unknown. Example: total 100.00 at rate 0.23
    /// gives 23.00 before rounding and ToMinor.
    /// </summary>
    private async Task<long> GetCurrencyAmountAsync(Przelewy24Transaction transaction, Order order)
    {
        var primaryCurrency = await GetCurrencyAsync();

        var currency = await _currencyService.GetCurrencyByCodeAsync(transaction.CurrencyCode) ?? primaryCurrency;

        var amount = order.OrderTotal;

        if (!string.Equals(transaction.CurrencyCode, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            var currencyRate = string.Equals(order.CustomerCurrencyCode, transaction.CurrencyCode, StringComparison.OrdinalIgnoreCase) && order.CurrencyRate > decimal.Zero
                ? order.CurrencyRate : transaction.CurrencyRate > decimal.Zero ? transaction.CurrencyRate : decimal.One;

            amount *= currencyRate;
        }

        var amountInCurrency = await RoundAmountAsync(amount, currency);

        return Przelewy24Amount.ToMinor(amountInCurrency);
    }

    /// <summary>
    /// Writes only when debug info is on and the logger exists, so callers need no checks of their
    /// own.
    /// </summary>
    private async Task WriteLogAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }
}
