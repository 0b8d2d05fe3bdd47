/*
 * Handles a refund notification posted as JSON. The store is found through the payment transaction
 * or an already known refund, and that store's settings are used to check the sender IP (when
 * enabled), the signature and the merchant id. A notification for a known refund is passed to
 * NotifyRefundProcessedAsync. An unknown completed refund is recorded under a per-order lock and
 * applied to the order as a full or partial offline refund, or as an error note. The result is Ok
 * in every path except a failed IP check (Forbidden) or a failed signature or merchant check
 * (BadRequest).
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Newtonsoft.Json.Linq;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    /// <summary>
    /// Обрабатывает HTTP-уведомление Przelewy24 о возврате: проверяет IP, подпись и merchantId, обновляет или регистрирует возврат по заказу.
    /// </summary>
    public async Task<Przelewy24NotificationResult> ProcessRefundNotificationAsync(JObject body, string remoteIp)
    {
        var sessionId = GetString(body, "sessionId");
        var orderIdText = GetString(body, "orderId");

        var transaction = await _transactionService.GetTransactionBySessionIdAsync(sessionId);
        var refund = await _transactionService.GetRefundByRefundsUuidAsync(GetString(body, "refundsUuid"));

        // The store comes from the transaction first, then from the refund. The value -1 means
        // neither was found; that case is logged and answered with Ok rather than an error status.
        var storeId = transaction?.StoreId
            ?? refund?.StoreId
            ?? -1;
        if (storeId < 0)
        {
            await LogAsync($"RefundNotification: sessionId={sessionId}, orderIdText={orderIdText} — транзакция не найдена.");

            return Przelewy24NotificationResult.Ok;
        }

        var settings = await LoadSettingsAsync(storeId);
        // Without credentials for that store nothing can be verified, so the call ends with Ok and
        // changes nothing.
        if (!HasCredentials(settings))
        {
            return Przelewy24NotificationResult.Ok;
        }

        if (settings.CheckNotificationIp && !Przelewy24IpHelper.IsAllowed(remoteIp))
        {
            await _logger.WarningAsync($"RefundNotification: sessionId={sessionId}, запрос с запрещённого IP {remoteIp}.");

            return Przelewy24NotificationResult.Forbidden;
        }

        // The expected signature is built from the body fields listed in RefundNotificationKeys
        // plus the trimmed CRC key, then compared with the "sign" field sent in the body. On a
        // mismatch the whole compact body is written to both logs and BadRequest is returned.
        var expected = Przelewy24SignHelper.FromBody(body, Przelewy24SignHelper.RefundNotificationKeys, settings.CrcKey.Trim());
        if (!Przelewy24SignHelper.SignEquals(expected, GetString(body, "sign")))
        {
            var signMessage = $"RefundNotification: неверная подпись, sessionId={sessionId}, ip={remoteIp}, body={body?.ToString(Newtonsoft.Json.Formatting.None)}";
            await _logger.WarningAsync(signMessage);
            await LogAsync(signMessage);

            return Przelewy24NotificationResult.BadRequest;
        }

        if (GetLong(body, "merchantId") != settings.MerchantId)
        {
            await _logger.WarningAsync($"RefundNotification: sessionId={sessionId}, чужой merchantId={GetLong(body, "merchantId")}.");

            return Przelewy24NotificationResult.BadRequest;
        }

        var status = (int)GetLong(body, "status");
        var amount = GetLong(body, "amount");

        // A refund already stored here is only settled. It counts as completed when status equals
        // RefundNotificationCompleted. NotifyRefundProcessedAsync leaves it untouched unless it is
        // still Requested.
        if (refund is not null)
        {
            await NotifyRefundProcessedAsync(refund, status == Przelewy24Codes.RefundNotificationCompleted, "HTTP notification", amount);

            return Przelewy24NotificationResult.Ok;
        }

        // An unknown refund is recorded only when it is completed and its transaction exists.
        // Every other case is logged and acknowledged with Ok.
        if (status != Przelewy24Codes.RefundNotificationCompleted || transaction is null)
        {
            await LogAsync($"Загрузка отклонена: orderId={orderIdText}, sessionId={sessionId}, status={status}.");

            return Przelewy24NotificationResult.Ok;
        }

        var order = await FindOrderAsync(transaction);
        if (order is null)
        {
            return Przelewy24NotificationResult.Ok;
        }

        // Notifications for the same order are serialized on OrderGuid. The refund is looked up
        // again inside the lock, so a second notification for the same refundsUuid that passed the
        // first lookup returns Ok instead of inserting a duplicate.
        using (await Przelewy24OrderLock.LockAsync(order.OrderGuid, 30000))
        {
            var existing = await _transactionService.GetRefundByRefundsUuidAsync(GetString(body, "refundsUuid"));
            if (existing is not null)
            {
                return Przelewy24NotificationResult.Ok;
            }

            // When the body carries no currency, the transaction's currency is used.
            var currencyCode = GetString(body, "currency") ?? transaction.CurrencyCode;
            var rateToPrimary = await GetCurrencyRateAsync(currencyCode, order, transaction.CurrencyRate);
            // The minor-unit amount is turned into a decimal, divided by the rate to primary, and
            // rounded to two places away from zero. For example, if FromMinor gives 123.45 and the
            // rate is 4.5, 27.4333 becomes 27.43.
            var amountPrimary = Math.Round(Przelewy24Amount.FromMinor(amount) / rateToPrimary, 2, MidpointRounding.AwayFromZero);

            // RefundsUuid is truncated to its column length and replaced by a new GUID when
            // absent, so the row always has a key. The notification's description is stored as
            // RequestId.
            await _transactionService.InsertRefundAsync(new Przelewy24Refund
            {
                TransactionId = transaction.Id,
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundsUuid = Przelewy24TextHelper.Truncate(GetString(body, "refundsUuid"), Przelewy24Defaults.RefundsUuidMaxLength) ?? Guid.NewGuid().ToString("D"),
                P24OrderId = GetLong(body, "orderId"),
                SessionId = sessionId,
                Amount = amount,
                CurrencyCode = currencyCode,
                AmountPrimary = amountPrimary,
                RequestId = Przelewy24TextHelper.Truncate(GetString(body, "description"), Przelewy24Defaults.RequestIdMaxLength),
                Status = Przelewy24RefundStatus.Completed,
                Message = "Refund registered by HTTP notification"
            });

            // The order is reloaded so OrderTotal, RefundedAmount and PaymentStatus reflect the
            // stored state for the checks below.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            var amountText = Przelewy24Amount.Format(amount, currencyCode);

            // A full offline refund applies when the unrefunded rest equals amountPrimary within
            // 0.01 of the charge currency expressed in primary. With a rate of 4 that tolerance is
            // 0.0025. Example: total 100.00, already refunded 40.00, amountPrimary 60.00 gives a
            // full refund.
            if (Math.Abs(order.OrderTotal - order.RefundedAmount - amountPrimary) < 0.01m / rateToPrimary && _orderProcessingService.CanRefundOffline(order))
            {
                await _orderProcessingService.RefundOfflineAsync(order);
                await SaveOrderNoteAsync(order, $"Przelewy24 refund registered, sessionId={sessionId}, amount={amountText}.", false, false);
            }
            else if (_orderProcessingService.CanPartiallyRefundOffline(order, amountPrimary))
            {
                // Otherwise a partial offline refund is used, if the order service allows one for
                // that primary amount.
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, amountPrimary);
                await SaveOrderNoteAsync(order, $"Przelewy24 partial refund registered, sessionId={sessionId}, amount={amountText}, refund total={amountPrimary:0.00}.", false, false);
            }
            else
            {
                // When neither offline refund is allowed, the refund row stays recorded but the
                // order is not changed. The note is flagged as an error, so it also goes to the
                // error log.
                await SaveOrderNoteAsync(order, $"Przelewy24 refund registered, sessionId={sessionId}, amount={amountText}, order payment status={order.PaymentStatus}.", true, false);
            }
        }

        return Przelewy24NotificationResult.Ok;
    }
}
