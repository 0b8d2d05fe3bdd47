/*
 * Holds three steps of the Przelewy24 payment manager: confirming a paid transaction, registering
 * a new one, and reconciling refunds. Confirmation checks the paid amount against the stored
 * transaction, verifies it at the gateway, records the result, then finds or places the order,
 * marks it paid and adds notes. Registration stores the transaction before calling the gateway, so
 * a failure stays on record. Refund reconciliation groups requested refunds by store and gateway
 * order and asks the gateway once per group.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    #region Fields

    //customer, store and cart state of the order being placed from the cart (PlaceOrderAsync)
    private Customer _customer;
    private Store _store;
    private bool _cartChanged;

    #endregion

    #region Confirmation

    /// <summary>
    /// Verifies a paid transaction at the gateway and brings its order to the paid state: the order made
    /// before the payment is found, the order after the payment is placed from the cart.
    /// </summary>
    private async Task<Przelewy24ConfirmResult> CreateOrderAndFinalizeAsync(int transactionId, Przelewy24PaymentData data, string source)
    {
        // An unknown id throws instead of returning a failed result.
        var transaction = await _transactionService.GetTransactionByIdAsync(transactionId)
            ?? throw new NoFoundOrderException($"Przelewy24 transaction {transactionId} was not found");

        // A repeated notification or return for an already verified transaction with an order
        // returns that order without calling the gateway again. If the order cannot be found, the
        // full path runs.
        if (transaction.Status == Przelewy24TransactionStatus.Verified && transaction.OrderId > 0)
        {
            var paidOrder = await FindOrderAsync(transaction);
            if (paidOrder != null)
                return Przelewy24ConfirmResult.Paid(paidOrder);
        }

        var settings = await LoadSettingsAsync(transaction.StoreId);

        // Compares minor units and the currency code, ignoring case. For example, registered 1234
        // PLN against paid 1200 PLN rejects the transaction with the note "paid 12.00 PLN differs
        // from the registered 12.34 PLN".
        if (data.Amount != transaction.Amount || !string.Equals(data.Currency, transaction.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            var mismatch = $"{source}: the paid amount {Przelewy24Amount.Format(data.Amount, data.Currency)} differs from the registered {Przelewy24Amount.Format(transaction.Amount, transaction.CurrencyCode)} (session {transaction.SessionId}).";
            transaction.Status = Przelewy24TransactionStatus.Rejected;
            transaction.Note = mismatch;
            await _transactionService.UpdateTransactionAsync(transaction);
            await _logger.WarningAsync(mismatch);
            return Przelewy24ConfirmResult.Failed(new List<string> { mismatch });
        }

        // The gateway call is skipped when the caller reports that verification is done or the
        // stored status is already Verified. An exception here leaves the transaction unchanged.
        if (!data.AlreadyVerified && transaction.Status != Przelewy24TransactionStatus.Verified)
            await _apiClient.VerifyTransactionAsync(settings, transaction.SessionId, data.P24OrderId, transaction.Amount, transaction.CurrencyCode);

        transaction.Status = Przelewy24TransactionStatus.Verified;
        transaction.P24OrderId = data.P24OrderId;
        transaction.PaidMethodId = data.MethodId;
        transaction.Statement = data.Statement;
        // Keeps the first verification time when confirmation is retried.
        transaction.VerifiedOnUtc ??= DateTime.UtcNow;
        await _transactionService.UpdateTransactionAsync(transaction);

        Nop.Core.Domain.Orders.Order order;
        // In before-payment mode the order must already exist. Otherwise it is placed now from the
        // transaction.
        if (transaction.Mode == CreateOrderMode.BeforePayment)
        {
            order = await FindOrderAsync(transaction)
                ?? throw new NoFoundOrderException($"The order {transaction.OrderGuid} of Przelewy24 session {transaction.SessionId} was not found");
        }
        else
        {
            var created = await CreateOrderAsync(transaction);
            order = created.Order;
            if (order == null)
            {
                // The gateway details saved above are kept. Because the status is no longer
                // Verified, a later call verifies at the gateway again unless the caller reports
                // that verification is done.
                transaction.Status = Przelewy24TransactionStatus.OrderFailed;
                transaction.OrderAttempts++;
                transaction.Note = string.Join(Przelewy24Defaults.ResponseJoinSeparator, created.Warnings);
                await _transactionService.UpdateTransactionAsync(transaction);
                await LogAsync($"{source}: order of session {transaction.SessionId} not placed (attempt {transaction.OrderAttempts}): {transaction.Note}");
                return Przelewy24ConfirmResult.Failed(created.Warnings);
            }
        }

        // Saving the order id first lets a repeated call return early at the check near the top.
        transaction.OrderId = order.Id;
        await _transactionService.UpdateTransactionAsync(transaction);

        // The session id becomes the authorization id, and the gateway order id, formatted without
        // culture, becomes the capture id.
        order.AuthorizationTransactionId = transaction.SessionId;
        order.CaptureTransactionId = data.P24OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await _orderService.UpdateOrderAsync(order);

        // The host decides whether marking the order paid is allowed; if not, the step is skipped.
        if (_orderProcessingService.CanMarkOrderAsPaid(order))
            await _orderProcessingService.MarkOrderAsPaidAsync(order);

        var methodName = await GetMethodNameAsync(transaction.StoreId, data.MethodId, transaction.LanguageId);
        await SaveMethodNameToOrderAsync(order, methodName);
        await AddPaymentNoteAsync(transaction, data, methodName, source, settings, order);

        // The order is read again so the result shows the state after it was marked paid.
        return Przelewy24ConfirmResult.Paid(await _orderService.GetOrderByIdAsync(order.Id));
    }

    #endregion

    #region Registration

    /// <summary>
    /// Stores the transaction, registers it at the gateway and gives the payment page url of its token.
    /// </summary>
    private async Task<string> RegisterAndResolvePaymentUrlAsync(Przelewy24PaymentSettings settings, Przelewy24Transaction transaction,
        P24RegisterTransactionRequest request)
    {
        // The transaction is inserted before the gateway call, so a refused registration still
        // leaves a record.
        await _transactionService.InsertTransactionAsync(transaction);

        try
        {
            transaction.Token = await _apiClient.RegisterTransactionAsync(settings, request);
        }
        catch (Przelewy24Exception ex)
        {
            // Only gateway exceptions are recorded as Failed with the message in Note. The
            // exception is then rethrown to the caller.
            transaction.Status = Przelewy24TransactionStatus.Failed;
            transaction.Note = ex.Message;
            await _transactionService.UpdateTransactionAsync(transaction);
            throw;
        }

        // A second update stores the token the gateway returned.
        await _transactionService.UpdateTransactionAsync(transaction);

        return GetPaymentPageUrl(settings, transaction.Token);
    }

    #endregion

    #region Refunds

    /// <summary>
    /// Settles requested refunds whose notification never came, from the gateway's refund list.
    /// </summary>
    private async Task CheckRefundStatusAsync(DateTime now, Func<int, Task<Przelewy24PaymentSettings>> getSettingsAsync)
    {
        // Selects requested refunds that are at least the minimum age in minutes and no older than
        // the maximum age in days, up to the batch size.
        var refunds = await _transactionService.GetRequestedRefundsAsync(
            now.AddMinutes(-Przelewy24Defaults.RefundReconcileMinAgeMinutes),
            now.AddDays(-Przelewy24Defaults.RefundReconcileMaxAgeDays),
            Przelewy24Defaults.ReconcileBatchSize);

        // One gateway query covers all refunds of the same store and gateway order.
        foreach (var group in refunds.GroupBy(refund => (refund.StoreId, refund.P24OrderId)))
        {
            try
            {
                var settings = await getSettingsAsync(group.Key.StoreId);
                // Refunds of stores without credentials stay requested and are checked again on
                // the next run.
                if (!HasCredentials(settings))
                    continue;

                var info = await _apiClient.GetRefundsByOrderIdAsync(settings, group.Key.P24OrderId);
                foreach (var refund in group)
                {
                    // Matches on request id, ignoring case. A refund with no match, or with a
                    // status other than completed or rejected, is left for the next run.
                    var item = info?.Refunds?.FirstOrDefault(r => string.Equals(r.RequestId, refund.RequestId, StringComparison.OrdinalIgnoreCase));
                    if (item?.Status == Przelewy24Codes.RefundInfoCompleted)
                        await NotifyRefundProcessedAsync(refund, true, "reconciliation", item.Amount);
                    else if (item?.Status == Przelewy24Codes.RefundInfoRejected)
                        await NotifyRefundProcessedAsync(refund, false, "reconciliation", item.Amount);
                }
            }
            catch (Exception ex)
            {
                // One group's failure is logged, and the remaining groups are still processed.
                await _logger.ErrorAsync($"Przelewy24 refund reconciliation failed for P24 order {group.Key.P24OrderId}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Gets the gateway's answer as a readable refund error.
    /// </summary>
    private static string GetFriendlyError(string message) =>
        string.IsNullOrWhiteSpace(message)
            ? "Przelewy24 refused the refund."
            : $"Przelewy24 refused the refund: {message.Trim()}";

    #endregion
}
