/*
 * Sends a refund for a store order to Przelewy24 and records it as requested; the final outcome
 * arrives later through a refund notification. The P24 order id, session id, currency and amount
 * come from a verified transaction, or else from the order's capture and authorization ids. Under
 * a per-order lock it computes what is still refundable for that session, then works out the
 * amount to send. A refund row is stored only when the API call does not throw and the first
 * returned item is not marked failed. Errors after settings are loaded are reported on the result,
 * not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services
{
    public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
    {
        #region Refund

        /// <inheritdoc />
        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            var order = refundPaymentRequest.Order;
            // Settings are loaded for the order's own store, not the current one.
            var settings = await LoadSettingsAsync(order.StoreId);

            if (!HasCredentials(settings))
            {
                result.AddError("Przelewy24 credentials are not configured.");
                return result;
            }

            try
            {
                //the refund is sent with the original currency and sessionId of the payment.
                List<Przelewy24Transaction> ownTransactions = [.. await _transactionService.GetTransactionsByOrderIdAsync(order.Id),
                    .. await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid)];

                // Transactions found by order id and by GUID are merged, possibly with duplicates,
                // and the first Verified one is used.
                Przelewy24Transaction verified = ownTransactions.FirstOrDefault(t => t.Status == Przelewy24TransactionStatus.Verified);

                long p24OrderId;
                string refundSessionId;
                string currencyCode;
                decimal currencyRate;
                long orderAmount;
                // A verified transaction without a positive P24 order id falls through to the
                // fallback. That path needs a positive numeric CaptureTransactionId and a
                // non-blank AuthorizationTransactionId, and takes the amount, currency and rate
                // from GetOrderAmountAsync.
                if (verified is not null && verified.P24OrderId > 0)
                {
                    p24OrderId = verified.P24OrderId;
                    refundSessionId = verified.SessionId;
                    currencyCode = verified.CurrencyCode;
                    currencyRate = verified.CurrencyRate;
                    orderAmount = verified.Amount;
                }
                else if (long.TryParse(order.CaptureTransactionId, out var capturedId) && capturedId > 0
                    && !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
                {
                    //fallback - the CaptureTransactionId holds the reported P24 OrderId.
                    (long amount, Currency currency, decimal rate) = await GetOrderAmountAsync(order, settings);
                    p24OrderId = capturedId;
                    refundSessionId = order.AuthorizationTransactionId.Trim();
                    currencyCode = currency?.CurrencyCode;
                    currencyRate = rate;
                    orderAmount = amount;
                }
                else
                {
                    result.AddError("No verified Przelewy24 payment was found for this order.");
                    return result;
                }

                // Rounding for partial refunds uses the refund currency, or the primary currency
                // when the code is not found.
                Currency fallbackCurrency = await _currencyService.GetCurrencyByCodeAsync(currencyCode) ?? await GetPrimaryCurrencyAsync();

                // Reading refunds, checking them, calling the API and inserting the row all happen
                // inside this lock, so the remaining balance is computed and used in one step per
                // order GUID.
                using (await Przelewy24OrderLock.LockAsync(order.OrderGuid, 30000))
                {
                    //re-read the refunds inside the per-order lock - concurrent requests see the same data.
                    IList<Przelewy24Refund> existingRefunds = await _transactionService.GetRefundsByOrderIdAsync(order.Id);
                    // Only refunds for this session that are not Rejected count, and pending
                    // Requested ones are included. Example: orderAmount 10000 with refunds of 3000
                    // (Requested) and 2000 (Rejected) leaves remaining 7000.
                    long alreadyRefundedMinor = existingRefunds.Where(r => r.SessionId == refundSessionId && r.Status != Przelewy24RefundStatus.Rejected).Sum(r => r.Amount);
                    long remaining = orderAmount - alreadyRefundedMinor;

                    //a full refund, or a partial one that reaches the order total, refunds the complete remaining balance.
                    bool refundAll = !refundPaymentRequest.IsPartialRefund
                        || ((order.RefundedAmount + refundPaymentRequest.AmountToRefund) >= order.OrderTotal);

                    long refundAmountMinor;
                    // Example: OrderTotal 100, RefundedAmount 40, partial request 60 gives 100 ≥
                    // 100, so refundAll is true. The whole remaining amount is sent instead of a
                    // converted 60, so exactly what is left goes out even if earlier converted
                    // parts do not add up.
                    if (refundAll)
                    {
                        refundAmountMinor = remaining;
                    }
                    else
                    {
                        // The primary-currency amount is multiplied by the rate from
                        // GetCurrencyRateAsync, rounded for the refund currency and passed through
                        // ToMinor. Example: 50.00 at rate 0.25 gives 12.50 before rounding.
                        decimal currencyMultiplier = await GetCurrencyRateAsync(currencyCode, order, currencyRate);
                        decimal exactMinor = refundPaymentRequest.AmountToRefund * currencyMultiplier;
                        refundAmountMinor = Przelewy24Amount.ToMinor(await RoundAmountAsync(exactMinor, fallbackCurrency));
                    }

                    // Rejects zero, negative or over-remaining amounts; a negative remaining is
                    // shown as 0 in the message.
                    if (refundAmountMinor <= 0 || refundAmountMinor > remaining)
                    {
                        result.AddError($"Invalid refund amount {Przelewy24Amount.Format(refundAmountMinor, currencyCode)}. The amount still refundable is {Przelewy24Amount.Format(Math.Max(remaining, 0), currencyCode)} (sessionId: {refundSessionId}).");
                        return result;
                    }

                    // Matches on Requested status and equal amount across all of the order's
                    // refunds.
                    if (existingRefunds.Any(r => r.Status == Przelewy24RefundStatus.Requested && r.Amount == refundAmountMinor))
                    {
                        //a refund of the same amount is still waiting for its confirmation - do not send it again.
                        result.AddError("A refund of " + Przelewy24Amount.Format(refundAmountMinor, currencyCode) + " has already been requested and is waiting for confirmation.");
                        return result;
                    }

                    // RequestId and RefundsUuid are new GUIDs written as 32 digits without
                    // hyphens. Both are stored on the refund row below, and the description is
                    // truncated to the configured maximum length.
                    var refundRequest = new P24RefundRequest
                    {
                        RequestId = Guid.NewGuid().ToString("N"),
                        RefundsUuid = Guid.NewGuid().ToString("N"),
                        UrlStatus = GetRefundNotificationUrl(),
                        Refunds =
                        [
                            new P24RefundItem
                            {
                                OrderId = p24OrderId,
                                SessionId = refundSessionId,
                                Amount = refundAmountMinor,
                                Description = Przelewy24TextHelper.Truncate(
                                    $"Refund for order #{order.CustomOrderNumber}",
                                    Przelewy24Defaults.RefundDescriptionMaxLength)
                            }
                        ]
                    };

                    P24RefundResponse response;
                    try
                    {
                        response = await _apiClient.RefundAsync(settings, refundRequest);
                    }
                    catch (Przelewy24Exception ex)
                    {
                        var errorText = GetFriendlyError(ex.Message);
                        await LogAsync($"order#{order.Id} p24 refund({refundSessionId}  amount {refundAmountMinor}) REST: {ex.Message}");
                        result.AddError(errorText);
                        return result;
                    }

                    // Only an item with Status false stops here. A null response, empty data or a
                    // null item still records the refund, with a null message.
                    var item = response?.Data?.FirstOrDefault();
                    if (item?.Status == false)
                    {
                        //rejected by P24 directly - error response, do not record
                        result.AddError(GetFriendlyError(item.Message));
                        return result;
                    }
                    // TransactionId is 0 when the capture-id fallback supplied the data.
                    // AmountPrimary holds the requested primary-currency amount even when
                    // refundAll sent the whole remaining balance.
                    await _transactionService.InsertRefundAsync(new Przelewy24Refund
                    {
                        TransactionId = verified?.Id ?? 0,
                        OrderId = order.Id,
                        StoreId = order.StoreId,
                        RequestId = refundRequest.RequestId,
                        RefundsUuid = refundRequest.RefundsUuid,
                        P24OrderId = p24OrderId,
                        SessionId = refundSessionId,
                        Amount = refundAmountMinor,
                        CurrencyCode = currencyCode,
                        AmountPrimary = refundPaymentRequest.AmountToRefund,
                        Status = Przelewy24RefundStatus.Requested,
                        Message = item?.Message
                    });
                    // Status follows the request type, but a partial refund that makes
                    // RefundedAmount exactly equal to OrderTotal is marked Refunded. Example:
                    // total 100, already refunded 40, request 60.
                    result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
                    if (order.OrderTotal == (order.RefundedAmount + refundPaymentRequest.AmountToRefund))
                    {
                        result.NewPaymentStatus = PaymentStatus.Refunded;
                    }

                    //the final result is received from the refund notification
                    await SaveOrderNoteAsync(order, $"Przelewy24 refund request sent. RefundsUuid: {refundRequest.RefundsUuid}, amount: {Przelewy24Amount.Format(refundAmountMinor, currencyCode)}, " +
                        $"sessionId: {refundSessionId}, p24OrderId: {p24OrderId}. The final result will be received from the refund notification.", false, false);
                    if (_showDebugInfo)
                    {
                        await LogAsync($"Refund requested. order#{order.Id} p24 refund({refundSessionId} p24OrderId {p24OrderId}  amount {refundAmountMinor} {currencyCode}, all {refundAll}) RequestId {refundRequest.RequestId}  RefundsUuid {refundRequest.RefundsUuid}");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_showDebugInfo)
                {
                    await LogAsync($"order#{order.Id} p24 refund FAILED: {ex.Message}");
                }

                // Unexpected errors, including lock, lookup or storage failures, report the inner
                // exception's message when there is one.
                result.AddError(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }

            return result;
        }

        #endregion
    }
}
