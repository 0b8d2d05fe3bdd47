/*
 * Loads Przelewy24 payment methods for checkout and admin, resolves a method's display name, reads
 * the customer's method choice and terms acceptance from an order's custom values, and gathers
 * checkout warnings for a cart. Method lists from the API are cached per POS id, sandbox flag,
 * language, currency and amount; checkout loading and name lookup use the same key layout.
 * Failures in checkout loading become an empty list after a warning is logged, and failures in
 * name lookup become null silently. GetAllMethodsAsync lets API errors reach the caller.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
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
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Przelewy24 data operations (payment methods, order info)
/// </summary>
public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    /// <summary>
    /// Returns active methods enabled in the settings, ordered by group order and then by name,
    /// culture-aware and case-insensitive. Any error, including a failed fetch, gives an empty
    /// list.
    /// </summary>
    public virtual async Task<IList<P24PaymentMethod>> GetCheckoutMethodsAsync(Przelewy24PaymentSettings settings, long amountMinor, string currencyCode, string lang)
    {
        // Fast path: no credentials → skip the API round-trip entirely
        if (!HasCredentials(settings))
        {
            return new List<P24PaymentMethod>();
        }

        try
        {
            // Null language and currency become empty strings in the key. The amount is part of
            // the key, so each different cart total is cached separately.
            var cacheKey = PrepareMethodsCacheKey(
                Przelewy24Defaults.MethodsCacheKey,
                new object[]
                {
                    GetPosId(settings),
                    settings.UseSandbox,
                    lang ?? string.Empty,
                    currencyCode ?? string.Empty,
                    amountMinor
                });

            // A non-positive amount is sent to the API as null instead of the value. A fetch
            // failure is logged and rethrown, so the outer catch turns it into an empty list.
            var all = await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                try
                {
                    return (await _apiClient.GetPaymentMethodsAsync(settings, lang,
                        amountMinor > 0 ? amountMinor : null, currencyCode)).ToList();
                }
                catch (Exception fetchError)
                {
                    await _logger.WarningAsync($"Przelewy24: LSTR not loaded, falling back to default PostBr icon: {fetchError.Message}", fetchError);
                    throw;
                }
            });

            // Null entries and entries whose Status is false are dropped before IsMethodEnabled is
            // consulted.
            var filtered = (all ?? new List<P24PaymentMethod>())
                .Where(m => m != null && m.Status && IsMethodEnabled(settings, m.Id))
                .OrderBy(m => Przelewy24Codes.GetGroupOrder(m.Group))
                .ThenBy(m => m.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            if (_showDebugInfo)
            {
                await WriteLogAsync($"Methods load amount={Przelewy24Amount.Format(amountMinor, currencyCode)} lang={lang} ids={string.Join(",", filtered.Select(m => m.Id))}");
            }
            return filtered;
        }
        catch (Exception error)
        {
            await _logger.WarningAsync($"Przelewy24: payment methods load failed: {error.Message}", error);
            return new List<P24PaymentMethod>();
        }
    }

    /// <summary>
    /// Unlike the checkout variant, nothing here is cached or filtered by status or settings, and
    /// API exceptions propagate to the caller.
    /// </summary>
    public virtual async Task<IList<P24PaymentMethod>> GetAllMethodsAsync(Przelewy24PaymentSettings settings, string lang)
    {
        if (!HasCredentials(settings))
        {
            return new List<P24PaymentMethod>();
        }

        var all = await _apiClient.GetPaymentMethodsAsync(settings, lang, null, null);
        return all
            .OrderBy(m => Przelewy24Codes.GetGroupOrder(m.Group))
            .ThenBy(m => m.Name ?? string.Empty, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
    /// <summary>
    /// Non-positive ids and missing credentials short-circuit to null. Any exception, whether from
    /// settings loading, language lookup or the API, also yields null.
    /// </summary>
    public virtual async Task<string> GetMethodNameAsync(int storeId, int methodId, int languageId)
    {
        if (methodId <= 0)
        {
            return null;
        }

        try
        {
            var settings = await LoadSettingsAsync(storeId);
            if (!HasCredentials(settings))
            {
                return null;
            }

            // The language id is turned into a culture and then into the language code used for
            // the methods call; a missing language passes null to the helper.
            var language = await GetLanguageAsync(languageId);
            var lang = Przelewy24LanguageHelper.MethodsLanguage(language?.LanguageCulture);

            // The full list is cached with an empty currency and zero amount, since the name
            // lookup does not depend on a cart total.
            var cacheKey = PrepareMethodsCacheKey(
                Przelewy24Defaults.MethodsCacheKey,
                new object[]
                {
                    GetPosId(settings),
                    settings.UseSandbox,
                    lang,
                    string.Empty,
                    0
                });

            var methods = await _staticCacheManager.GetAsync(cacheKey, async () =>
            {
                try
                {
                    return (await _apiClient.GetPaymentMethodsAsync(settings, lang, null, null)).ToList();
                }
                catch (Exception fetchError)
                {
                    await _logger.WarningAsync($"Przelewy24: LSTR not loaded, falling back to default PostBr icon: {fetchError.Message}", fetchError);
                    throw;
                }
            });

            // Null when no method in the list has this id.
            return methods?.FirstOrDefault(m => m.Id == methodId)?.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns (null, false) for a null order, empty custom-values XML or any parse error. Value
    /// names are matched case-insensitively.
    /// </summary>
    public virtual (int? methodId, bool regulationAccept) GetSelectionFromOrder(Order order)
    {
        if (order == null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
        {
            return (null, false);
        }

        try
        {
            var values = new CustomValues();
            values.FillByXml(order.CustomValuesXml, false);

            var methodValue = values.FirstOrDefault(v => string.Equals(v.Name, Przelewy24Defaults.MethodCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;
            var regulationValue = values.FirstOrDefault(v => string.Equals(v.Name, Przelewy24Defaults.RegulationCustomValue, StringComparison.OrdinalIgnoreCase))?.Value;

            int? methodId = null;
            // Only a positive integer, surrounding spaces allowed, becomes a method id; "0", "-3"
            // or "abc" leave it null.
            if (int.TryParse(methodValue?.ToString()?.Trim(), out int parsedId) && parsedId > 0)
            {
                methodId = parsedId;
            }

            // Only the text "true" in any case counts as accepted, e.g. " TRUE "; "1" or "yes" do
            // not.
            var accepted = string.Equals(regulationValue?.ToString()?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

            return (methodId, accepted);
        }
        catch
        {
            return (null, false);
        }
    }

    /// <summary>
    /// An empty cart, or a total that is unknown or not positive, stops early with a single
    /// warning. Otherwise every check runs and all warnings are collected.
    /// </summary>
    public virtual async Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, Przelewy24PaymentSettings settings)
    {
        var warnings = new List<string>();

        if (cart?.Any() != true)
        {
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.CartEmpty"));
            return warnings;
        }

        // Item1 of the returned tuple is the nullable cart total; null means it could not be
        // computed.
        var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).Item1;
        if (total == null || total <= 0)
        {
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.CartTotalZero"));
            return warnings;
        }

        // Cart-level warnings use the customer's stored checkout attributes for this store.
        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
        warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributes, true));

        foreach (var sci in cart)
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            // see Nop.Services.Orders.ShoppingCartService for parameter meanings
            warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(
                customer,
                sci.ShoppingCartType,
                product,
                store.Id,
                sci.AttributesXml,
                sci.CustomerEnteredPrice,
                sci.RentalStartDateUtc,
                sci.RentalEndDateUtc,
                sci.Quantity,
                false,
                sci.Id,
                true,
                true,
                true,
                true,
                true));
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        // The minimum amounts are kept in the primary currency and are converted to the working
        // currency only for the message text.
        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            var minSubtotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.MinOrderSubtotal"),
                await _priceFormatter.FormatPriceAsync(minSubtotal, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minTotal = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.MinOrderTotal"),
                await _priceFormatter.FormatPriceAsync(minTotal, true, false)));
        }

        // Przelewy24 requires a billing address with an email; unless pickup in store
        // is selected, a cart that needs shipping must have a shipping address and option.
        var billingAddressForCheck = await _customerService.GetCustomerBillingAddressAsync(customer);
        // The email warning is added only when a billing address exists and PickEmail returns null
        // for the billing and account emails.
        if (billingAddressForCheck == null)
        {
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.MissingBillingAddress"));
        }
        else if (Przelewy24TextHelper.PickEmail([billingAddressForCheck.Email, customer.Email]) == null)
        {
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.MissingEmail"));
        }

        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // When pickup in store is allowed and a pickup point is saved, no address or shipping
            // option is needed. Otherwise both must exist, and one shared warning covers either
            // being missing.
            if (!_shippingSettings.AllowPickupInStore || pickupPoint == null)
            {
                var shippingAddressForCheck = await _customerService.GetCustomerShippingAddressAsync(customer);
                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);

                if (shippingAddressForCheck == null || shippingOption == null)
                {
                    warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.MissingShippingSelection"));
                }
            }
        }

        // Blank texts and duplicates are dropped; Distinct keeps the first occurrence of each, in
        // order.
        return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
    }
}
