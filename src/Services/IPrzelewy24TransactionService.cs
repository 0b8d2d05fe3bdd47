using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Persistence of Przelewy24 transactions and refunds.
/// </summary>
public interface IPrzelewy24TransactionService
{
    /// <summary>
    /// Inserts a transaction.
    /// </summary>
    Task InsertTransactionAsync(Przelewy24Transaction transaction);

    /// <summary>
    /// Updates a transaction.
    /// </summary>
    Task UpdateTransactionAsync(Przelewy24Transaction transaction);

    /// <summary>
    /// Gets a transaction by Id.
    /// </summary>
    Task<Przelewy24Transaction> GetTransactionByIdAsync(int id);

    /// <summary>
    /// Gets a transaction by Przelewy24 SessionId.
    /// </summary>
    Task<Przelewy24Transaction> GetTransactionBySessionIdAsync(string sessionId);

    /// <summary>
    /// Gets transactions by nopCommerce OrderGuid.
    /// </summary>
    Task<IList<Przelewy24Transaction>> GetTransactionsByOrderGuidAsync(System.Guid orderGuid);

    /// <summary>
    /// Gets transactions by nopCommerce order Id.
    /// </summary>
    Task<IList<Przelewy24Transaction>> GetTransactionsByOrderIdAsync(int orderId);

    /// <summary>
    /// Reusable after-payment transaction for same customer, store and fingerprint.
    /// </summary>
    Task<Przelewy24Transaction> GetReusableAfterPaymentTransactionAsync(
        int customerId,
        int storeId,
        string fingerprint,
        System.DateTime sinceUtc);

    /// <summary>
    /// Transactions to reconcile within a time range.
    /// </summary>
    Task<IList<Przelewy24Transaction>> GetTransactionsToReconcileAsync(
        System.DateTime fromUtc,
        System.DateTime toUtc,
        int maxCount);

    /// <summary>
    /// Marks overdue registrations as Expired.
    /// </summary>
    Task<int> ExpireTransactionsAsync(System.DateTime createdBeforeUtc);

    /// <summary>
    /// Inserts a refund.
    /// </summary>
    Task InsertRefundAsync(Przelewy24Refund refund);

    /// <summary>
    /// Updates a refund.
    /// </summary>
    Task UpdateRefundAsync(Przelewy24Refund refund);

    /// <summary>
    /// Retrieves a refund by refunds uuid.
    /// </summary>
    Task<Przelewy24Refund> GetRefundByRefundsUuidAsync(string refundsUuid);

    /// <summary>
    /// Retrieves refunds by nopCommerce order Id.
    /// </summary>
    Task<IList<Przelewy24Refund>> GetRefundsByOrderIdAsync(int orderId);

    /// <summary>
    /// Retrieves requested refunds within a time range.
    /// </summary>
    Task<IList<Przelewy24Refund>> GetRequestedRefundsAsync(
        System.DateTime olderThanUtc,
        System.DateTime newerThanUtc,
        int maxCount);
}
