using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Components;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.DomainModels;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Przelewy24 payment manager implementation
/// </summary>
public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    private Task LogTraceCheckoutAsync(string methodName, Order order)
    {
        return LogP24TraceAsync(methodName, order);
    }

    private static string DescribeMethodDetails(string method)
    {
        var m = (method ?? "").Trim();

        if (m.Contains("showCheckout", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: wyswietlanie strony Checkout (" + m + ")";

        if (m.Contains("Transaction", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: logika platnosci (tworzenie i obsluga transakcji) (" + m + ")";

        if (m.Contains("processNotification", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: obsluga powiadomienia od P24 (" + m + ")";

        if (m.Contains("PaymentMethod", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: lista metod platnosci (" + m + ")";

        if (m.Contains("Refund", StringComparison.OrdinalIgnoreCase) || m.Contains("Verify", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: obsluga zwrotow i weryfikacji (" + m + ")";

        if (!string.IsNullOrWhiteSpace(m))
            return "[MD] szczegoly: metoda wewnetrzna " + m;

        return "";
    }

    /// <summary>
    /// Refund payment
    /// </summary>
    /// <param name="refundPaymentRequest">Refund payment request</param>
    /// <returns>Refund payment result</returns>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();

        var customer = await _customerService.GetCustomerByIdAsync(refundPaymentRequest.Order.CustomerId);

        var transaction = await GetLastTransactionAsync(refundPaymentRequest.Order.Id);

        if (transaction?.P24SessionId == null)
        {
            result.AddError(await _localizationService.GetResourceAsync("MelveVo.Przelewy24Payment.PaymentProcess.Error.TransactionNotFound"));

            return result;
        }
        var settings = await LoadSettingsAsync(refundPaymentRequest.Order.StoreId);

        var displayRefundAmount = refundPaymentRequest.RefundOrderTotal && refundPaymentRequest.AmountToRefund == refundPaymentRequest.Order.OrderTotal;

        var refundAmount = _przelewy24PaymentService.CentsAmount(displayRefundAmount
            ? (await _przelewy24PaymentService.GetTransactionAmountInUsdAsync(
                refundPaymentRequest.Order,
                settings.ConfigurationMode,
                transaction.TransactionRate)).amount
            : await ConvertCurrencyAsync(settings.ForceOperationCurrencyCode,
                refundPaymentRequest.Order.PrimaryStoreCurrencyCode,
                refundPaymentRequest.AmountToRefund));

        var refundDbModel = new Przelewy24Refund
        {
            CreatedOnUtc = DateTime.UtcNow,
            StoreId = refundPaymentRequest.Order.StoreId,
            SessionId = transaction.P24SessionId.Value,
            RefundsUuid = Guid.NewGuid().ToString(),
            OrderId = refundPaymentRequest.Order.Id,
            P24OrderId = transaction.P24OrderId,
            Amount = refundAmount
        };

        _ = await _przelewy24ObjectContext.InsertEntityAsync(refundDbModel);

        await VerifyTransactionsOfTypeAsync(new List<Przelewy24Transaction> { transaction });

        var requestPayment = new RefundRequest
        {
            RequestId = refundDbModel.RequestId,
            RefundsUuid = refundDbModel.RefundsUuid,
            OrderId = refundDbModel.P24OrderId,
            SessionId = refundDbModel.SessionId,
            Amount = refundDbModel.Amount,
            Description = await FormatPaymentDescription(_regionInfo.TwoLetterISORegionName, transaction.Id)
        };

        var refundResult = await _przelewy24PaymentService.RefundFundsAsync(settings.ConfigurationMode, settings.MerchantId,
            requestPayment);

        var orderNote = await _localizationService.GetResourceAsync("MelveVo.Przelewy24Payment.PaymentProcess.RefundWasIssued");

        if (refundResult.Success)
        {
            refundResult.MarkRefundAsCompleted(refundDbModel);
        }

        orderNote = string.Format(orderNote,
            refundAmount / 100,
            _regionInfo.ISOCurrencySymbol,
            refundDbModel.P24OrderId,
            _przelewy24PaymentService.GetErrorsFromResponseObject(refundResult));

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            Note = orderNote,
            OrderId = refundPaymentRequest.Order.Id,
            CreatedOnUtc = DateTime.UtcNow
        });

        if (refundResult.Success)
        {
            await _workflowMessageService.SendRefundPaymentStoreNotificationAsync(refundPaymentRequest.Order,
                customer, _localizationSettings.DefaultAdminLanguageId);
        }

        await _przelewy24ObjectContext.UpdateEntityAsync(refundDbModel);

        result.AddError(orderNote);

        return result;
    }

    /// <summary>
    /// Refund payment factory
    /// </summary>
    /// <param name="body">Notification body</param>
    /// <param name="remoteIp">Calling IP</param>
    /// <returns>Factory instance</returns>
    public virtual async Task<Przelewy24NotificationResult> ProcessRefundNotificationAsync(JObject body, string remoteIp)
    {
        var storeId = await _przelewy24PaymentService.GetActiveStoreScopeConfigurationAsync();
        var typedRefunds = (
            await _przelewy24ObjectContext.GetAllEntitiesAsync<Przelewy24Refund>(query => query.Where(refund => refund.StoreId == storeId)))
            .ToList();

        var sessionId = _przelewy24PaymentService.GetValueFromJsonObject<string>(body, "sessionId");
        var orderId = _przelewy24PaymentService.GetValueFromJsonObject<int>(body, "refundsUuid");

        await _przelewy24ObjectContext.InsertEntityAsync(new Przelewy24NotificationLog
        {
            CreatedOnUtc = DateTime.UtcNow,
            StoreId = storeId,
            Token = string.Empty,
            NotificationBody = body.ToString(),
            RemoteIp = remoteIp,
            SessionId = sessionId
        });

        var refund = typedRefunds.Where(rt => rt.SessionId == sessionId && rt.RefundsUuid == orderId.ToString())
            .FirstOrDefault();

        if (refund?.Status == Przelewy24RefundStatus.Completed)
        {
            return new Przelewy24NotificationResult
            {
                AfterRefund = () => Task.CompletedTask
            };
        }

        var transactions = (await _przelewy24ObjectContext
            .GetAllEntitiesAsync<Przelewy24Transaction>())
            .ToDictionary(transaction => transaction.P24OrderId);

        if (!transactions.ContainsKey(refund?.P24OrderId ?? 0))
        {
            throw new ArgumentException($"Transaction for order {refund?.P24OrderId} in payment p24 not found", nameof(refund.P24OrderId));
        }

        bool? verified = null;

        async Task<bool> VerifyNotificationAsync()
        {
            if (verified.HasValue)
                return verified.Value;

            var verifyTransaction =
                    await _przelewy24RequestFactory.CreateVerifyRequest(body, transactions[refund.P24OrderId], remoteIp);

            var verifyResult = await _przelewy24PaymentService.VerifyRefundAsync(verifyTransaction.Mode, verifyTransaction.MerchantId, verifyTransaction.PosId, verifyTransaction.Request);

            verified = verifyResult?.Success == true;

            if (verified != true)
            {
                refund.Status = Przelewy24RefundStatus.Failed;
                await _przelewy24ObjectContext.UpdateEntityAsync(refund);
            }

            return verified.Value;
        }

        return new Przelewy24NotificationResult
        {
            DuringRefund = async () =>
            {
                if (!await VerifyNotificationAsync())
                {
                    return;
                }

                await FinalizeRefundAsync(refund, body);
            },
            AfterRefund = async () =>
            {
                if (!await VerifyNotificationAsync())
                {
                    return;
                }

                await FinalizeRefundAsync(refund, body);
            }
        };
    }

    private async Task FinalizeRefundAsync(Przelewy24Refund refund, JObject? body)
    {
        if (refund == null)
        {
            return;
        }

        var completed = body == null || TryGetStatusBody(body, out var status) && GetRefundStatus(status["status"]?.Value<string>()) == Przelewy24RefundStatus.Completed;

        if (!completed)
        {
            return;
        }

        var amount = body?["amount"]?.Value<long>() ?? refund.Amount;
        var source = body == null
            ? "after-confirmation fallback"
            : "p24 refund status notification";

        await CompleteRefundAsync(refund, true, amount, source);
    }

    private static bool TryGetStatusBody(JObject json, out JObject info)
    {
        info = new JObject();

        var orderIdInBasket = json["orderIdInBasket"]?.Value<string>() ?? "";
        _ = int.TryParse(orderIdInBasket, out var refundsUuid);

        var sessionId = json["sessionId"]?.Value<string>() ?? "";
        var orderId = json["orderId"]?.Value<long>() ?? 0;
        var status = json["status"]?.Value<string>() ?? "";

        if (string.IsNullOrWhiteSpace(orderIdInBasket) || string.IsNullOrWhiteSpace(sessionId) || orderId == 0 || refundsUuid == 0 || string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        info = json;

        return true;
    }

    private async Task CompleteRefundAsync(Przelewy24Refund refund, bool completed, long amount, string source)
    {
        if (refund == null)
        {
            return;
        }

        if (completed)
        {
            refund.Status = Przelewy24RefundStatus.Completed;
            await _przelewy24ObjectContext.UpdateEntityAsync(refund);
        }

        var order = refund.OrderId == 0
            ? await ResolveOrderForRefundAsync(refund)
            : await _orderService.GetOrderByIdAsync(refund.OrderId);

        if (order == null)
        {
            return;
        }

        var orderNote = await _localizationService.GetResourceAsync("MelveVo.Przelewy24Payment.PaymentProcess.RefundWasIssued");
        orderNote = string.Format(orderNote,
            completed ? amount / 100 : 0,
            _regionInfo.ISOCurrencySymbol,
            $"Refund P24OrderId {refund.P24OrderId} ({refund.Status})", source);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            Note = orderNote,
            OrderId = order.Id,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    private static Przelewy24RefundStatus GetRefundStatus(string status)
    {
        status = (status ?? "").Trim();

        return status switch
        {
            _ when status.Equals("Started", StringComparison.OrdinalIgnoreCase) => Przelewy24RefundStatus.Started,
            _ when status.Equals("Pending", StringComparison.OrdinalIgnoreCase) => Przelewy24RefundStatus.Pending,
            _ when status.Equals("Success", StringComparison.OrdinalIgnoreCase) => Przelewy24RefundStatus.Completed,
            _ when status.Contains("fail", StringComparison.OrdinalIgnoreCase) || status.Contains("error", StringComparison.OrdinalIgnoreCase) || status.Contains("cancel", StringComparison.OrdinalIgnoreCase) => Przelewy24RefundStatus.Failed,
            _ => Przelewy24RefundStatus.NotInitiated
        };
    }
}
