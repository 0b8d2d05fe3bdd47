/*
 * Private helpers the payment manager uses around a paid order: rounding amounts, running a
 * callback as another customer, storing the payment method name in the order's custom values, and
 * writing a payment note. ExecuteAsCustomerAsync switches the work context's current customer, and
 * the working language and currency when they are published, then restores the original customer
 * in a finally block. SaveMethodNameToOrderAsync reloads the order before changing it, and
 * AddPaymentNoteAsync builds its note line by line before saving it.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    private async Task<decimal> RoundAmountAsync(Currency currency, decimal amount)
    {
        // Store rounding runs only when the cart settings ask for it and a currency is given; the
        // result is always rounded to two decimals with midpoints away from zero, so 12.345
        // becomes 12.35.
        if (_shoppingCartSettings.RoundPricesDuringCalculation && currency != null)
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

        return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    }

    private async Task<T> ExecuteAsCustomerAsync<T>(Customer customer, int languageId, int currencyId, Func<Task<T>> action)
    {
        var originalCustomer = await _workContext.GetCurrentCustomerAsync();
        // The customer is switched only when there is no current customer or its Id differs;
        // otherwise nothing is swapped or restored.
        var switchCustomer = originalCustomer == null || originalCustomer.Id != customer.Id;

        try
        {
            if (switchCustomer)
                await _workContext.SetCurrentCustomerAsync(customer);

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            // Re-reading the current customer confirms the switch took effect before the language
            // or currency is changed.
            if (currentCustomer != null && currentCustomer.Id == customer.Id)
            {
                // A non-positive id keeps the current working language; an unknown or unpublished
                // language is ignored as well.
                if (languageId > 0)
                {
                    var language = await _languageService.GetLanguageByIdAsync(languageId);
                    if (language != null && language.Published && currentCustomer.LanguageId != language.Id)
                        await _workContext.SetWorkingLanguageAsync(language);
                }

                if (currencyId > 0)
                {
                    var currency = await _currencyService.GetCurrencyByIdAsync(currencyId);
                    if (currency != null && currency.Published && currentCustomer.CurrencyId != currency.Id)
                        await _workContext.SetWorkingCurrencyAsync(currency);
                }
            }

            return await action();
        }
        finally
        {
            // Runs even if the action throws; with no original customer, the switched one stays
            // current.
            if (switchCustomer && originalCustomer != null)
                await _workContext.SetCurrentCustomerAsync(originalCustomer);
        }
    }

    private async Task SaveMethodNameToOrderAsync(Order order, string methodName)
    {
        if (string.IsNullOrWhiteSpace(methodName))
            return;

        // Reloads the order so its latest custom values are the ones merged and saved.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);

        var customName = await _localizationService.GetResourceAsync("");
        if (string.IsNullOrWhiteSpace(customName))
            customName = "";

        // An existing entry under this name is kept, so on repeated calls the first recorded
        // method name stays.
        if (customValues.Any(value => value.Name == customName))
            return;

        customValues[customName] = methodName;
        order.CustomValuesXml = customValues.SerializeToXml();
        await _orderService.UpdateOrderAsync(order);
    }

    private async Task AddPaymentNoteAsync(Przelewy24Transaction transaction, Przelewy24PaymentData data, string methodName, string source, Przelewy24PaymentSettings settings, Order order)
    {
        var note = new StringBuilder();
        note.AppendLine("");
        note.AppendLine($"{transaction.Mode}");
        note.AppendLine($"{transaction.SessionId}");
        note.AppendLine($"{data.P24OrderId}");
        note.AppendLine($"{Przelewy24Amount.Format(transaction.Amount, transaction.CurrencyCode)}");
        // The method name follows the method id only when it is not blank.
        note.AppendLine($"{data.MethodId}{(string.IsNullOrWhiteSpace(methodName) ? "" : "" + methodName + "")}");
        if (!string.IsNullOrWhiteSpace(data.Statement))
            note.AppendLine($"{data.Statement}");
        note.AppendLine($"{(data.AlreadyVerified ? "" : "")}");
        note.AppendLine($"{source}");
        if (settings.UseSandbox)
            note.AppendLine("");

        await SaveOrderNoteAsync(order, note.ToString(), false, false);
    }
}
