using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    public async Task<Order?> PlaceOrderAsync(Przelewy24Transaction transaction, IList<string>? warnings = null)
    {
        warnings ??= [];

        // Get the customer's shopping cart.
        var shoppingCart = await _shoppingCartService
            .GetShoppingCartAsync(_customer, ShoppingCartType.ShoppingCart, _store.Id);
        // Finish place order only when cart has items.
        if (!shoppingCart.Any())
        {
            // Leave warning if the shopping cart is empty.
            warnings.Add(await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.CheckoutShoppingCartIsEmpty));
        }
        else
        {
            // Save plugin as selected payment method.
            await _genericAttributeService.SaveAttributeAsync(_customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, _store.Id);

            // Get the total shopping cart amount.
            var (total, discountAmount, appliedDiscounts, appliedGiftCards, redeemedRewardPoints, redeemedRewardPointsAmount) = await _orderTotalCalculationService
                .GetShoppingCartTotalAsync(shoppingCart, null, true);

            // If the shopping cart total can't be calculated, leave warning and return empty order.
            if (!total.HasValue)
            {
                warnings.Add(await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.UnknownErrorOccurredInCheckout));
                return null;
            }
            else
            {
                // Calculate the fingerprint of the current cart content and totals.
                var cartFingerprint = await GetCartVersionAsync(_customer,
                    _store.Id, shoppingCart, total.Value, transaction.CurrencyCode);

                // Compare the new fingerprint with the one saved along with the transaction.
                // If they are not same then cart content or totals have changed.
                _cartChanged = !string.Equals(cartFingerprint, transaction.CartFingerprint, StringComparison.Ordinal);

                var processPaymentRequest = new ProcessPaymentRequest
                {
                    StoreId = _store.Id,
                    CustomerId = _customer.Id,
                    PaymentMethodSystemName = PluginLog.SystemName,
                    OrderGuid = transaction.OrderGuid
                };

                ISession? session = null;
                try
                {
                    session = _httpContextAccessor.HttpContext?.Session;
                }
                catch { }

                if (session is null)
                {
                    warnings.Add(await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.PaymentProviderNotRespondingError));
                    await _logger.WarningAsync($"{PluginLog.Message} GUID not found for transaction {transaction.SessionId}.");
                    return null;
                }
                else
                {
                    // Save order GUID in session for the time of placing the order.
                    await session.SetAsync(Przelewy24Defaults.SessionToken, transaction.OrderGuid);

                    // Completing the checkout process and constructing the new order at Nop.
                    PlaceOrderResult placeOrderResult;
                    try
                    {
                        placeOrderResult = await _orderProcessingService.PlaceOrderAsync(processPaymentRequest);
                    }
                    catch (Exception exception)
                    {
                        // Leave warning with the exception message.
                        var message = await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.UnknownErrorOccurredInCheckout);
                        warnings.Add(string.Format(message, exception.InnerException?.Message ?? exception.Message));
                        return null;
                    }
                    finally
                    {
                        // Remove order GUID from session as this step is final/cleanup
                        // in place order processing.
                        await session.RemoveAsync(Przelewy24Defaults.SessionToken);
                    }

                    if (!placeOrderResult.Success || placeOrderResult.PlacedOrder is null)
                    {
                        // Prepare information message and add errors from Nop.
                        var message = await _localizationService.GetResourceAsync(Przelewy24Defaults.LocaleKeys.PaymentProviderNotRespondingError);
                        warnings.Add(message);
                        foreach (var error in placeOrderResult.Errors)
                            warnings.Add(error);

                        // The "null" for order indicates that order has not been placed.
                        return null;
                    }
                    else
                    {
                        // Order has been placed in Nop, now leave notes about the Przelewy24 transaction.
                        var order = placeOrderResult.PlacedOrder;
                        try
                        {
                            await _orderProcessingService.SetProcessPaymentRequestAsync(null, false);

                            // Leave system note about Przelewy24 transaction in Nop.
                            await SaveOrderNoteAsync(order,
                                $"{PluginLog.Message} Session identifier {transaction.SessionId}.", false, false);

                            // Compare orders saved total with transaction total value but ignore potential rounding error (0.005).
                            // If cart has changed or totals are not same leave notice in the order note.
                            if (_cartChanged || Math.Abs(order.OrderTotal - transaction.OrderTotal) >= 0.005M)
                            {
                                // Show Przelewy24 transaction total and order totals.
                                await SaveOrderNoteAsync(order,
                                    $"{PluginLog.Message} Przelewy24 transaction session " +
                                    $"{transaction.SessionId} with total value " +
                                    $"{Przelewy24Amount.Format(transaction.Amount, transaction.CurrencyCode)} " +
                                    $"of Nop order with total value {transaction.OrderTotal:F2} and " +
                                    $"order total value {order.OrderTotal:F2}.", true, false);
                            }

                            // Check debug mode and prepare debug in this case.
                            if (_showDebugInfo)
                            {
                                // Add some log debugging information about the placed order.
                                await WriteLogAsync(
                                    $"{PluginLog.Message} Place order completed with order Id={order.Id} " +
                                    $"and custom order number={order.CustomOrderNumber}, order GUID={transaction.OrderGuid}, " +
                                    $"session={transaction.SessionId}, orderTotal={order.OrderTotal} " +
                                    $"and przelewy24total={transaction.OrderTotal}, cartChanged={_cartChanged}, " +
                                    $"customer={_customer.Id}, store={_store.Id}");
                            }
                        }
                        catch (Exception exception)
                        {
                            await _logger.ErrorAsync($"{PluginLog.Message} Saving note for order {order.Id} " +
                                $"with Przelewy24 transaction, session {transaction.SessionId}, " +
                                $"received exception {exception.Message}", exception);
                        }

                        return order;
                    }
                }
            }
        }

        return null;
    }
}
