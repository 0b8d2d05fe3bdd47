/*
 * Stores and queries Przelewy24 payment transactions and refunds through two data repositories.
 * Inserts and updates stamp UpdatedOnUtc, set CreatedOnUtc only when it is unset, and cut long
 * text fields to fixed lengths before saving. Single-item lookups reject non-positive ids and
 * blank strings by returning null, and list lookups reject them by returning an empty list,
 * without querying. The batch queries (reconcile candidates, expiry of stale registered
 * transactions and pending refunds) are each capped by a count, so callers process records in
 * bounded chunks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services
{
    /// <summary>
    /// Default implementation of <see cref="IPrzelewy24TransactionService"/>.
    /// </summary>
    public class Przelewy24TransactionService : IPrzelewy24TransactionService
    {
        private readonly IRepository<Przelewy24Transaction> _transactionRepository;
        private readonly IRepository<Przelewy24Refund> _refundRepository;

        public Przelewy24TransactionService(
            IRepository<Przelewy24Transaction> transactionRepository,
            IRepository<Przelewy24Refund> refundRepository)
        {
            _transactionRepository = transactionRepository;
            _refundRepository = refundRepository;
        }

        #region Transaction

        /// <inheritdoc />
        public virtual async Task InsertTransactionAsync(Przelewy24Transaction transaction)
        {
            ArgumentNullException.ThrowIfNull(transaction);

            var now = DateTime.UtcNow;
            // A creation time supplied by the caller is kept. Both stamps share one `now`, so a
            // new record gets equal created and updated times.
            if (transaction.CreatedOnUtc == default)
                transaction.CreatedOnUtc = now;

            transaction.UpdatedOnUtc = now;

            await _transactionRepository.InsertAsync(transaction, false);
        }

        /// <inheritdoc />
        public virtual async Task UpdateTransactionAsync(Przelewy24Transaction transaction)
        {
            ArgumentNullException.ThrowIfNull(transaction);

            // Only UpdatedOnUtc changes here. CreatedOnUtc is left as stored.
            transaction.UpdatedOnUtc = DateTime.UtcNow;

            //trim the texts to their maximum lengths
            if (transaction.Note is not null && transaction.Note.Length > 1000)
                transaction.Note = transaction.Note[..1000];
            // Null texts are left alone. For example, a 250-character statement keeps its first
            // 200 characters, and a 1,250-character note keeps its first 1,000. Inserts do not
            // trim these fields.
            if (transaction.Statement is not null && transaction.Statement.Length > 200)
                transaction.Statement = transaction.Statement[..200];

            await _transactionRepository.UpdateAsync(transaction, false);
        }

        /// <inheritdoc />
        public virtual async Task<Przelewy24Transaction> GetTransactionByIdAsync(int id)
        {
            // Ids of zero or below return null at once, with no database round trip.
            if (id <= 0)
                return null;

            return await _transactionRepository.Table
                .FirstOrDefaultAsync(transaction => transaction.Id == id);
        }

        /// <inheritdoc />
        public virtual async Task<Przelewy24Transaction> GetTransactionBySessionIdAsync(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return null;

            // Only the argument is trimmed. Stored SessionId values are compared exactly, so a
            // stored value with surrounding spaces would not match.
            var trimmedSessionId = sessionId.Trim();

            return await _transactionRepository.Table
                .FirstOrDefaultAsync(transaction => transaction.SessionId == trimmedSessionId);
        }

        /// <inheritdoc />
        public virtual async Task<IList<Przelewy24Transaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
        {
            // An empty list is returned rather than null, so callers can iterate the result
            // without a null check.
            if (orderGuid == Guid.Empty)
                return new List<Przelewy24Transaction>();

            // Newest first. The descending Id breaks ties between rows created at the same
            // instant, which keeps the order stable.
            return await _transactionRepository.Table
                .Where(transaction => transaction.OrderGuid == orderGuid)
                .OrderByDescending(transaction => transaction.CreatedOnUtc)
                .ThenByDescending(transaction => transaction.Id)
                .ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<IList<Przelewy24Transaction>> GetTransactionsByOrderIdAsync(int orderId)
        {
            if (orderId <= 0)
                return new List<Przelewy24Transaction>();

            return await _transactionRepository.Table
                .Where(transaction => transaction.OrderId == orderId)
                .OrderByDescending(transaction => transaction.CreatedOnUtc)
                .ThenByDescending(transaction => transaction.Id)
                .ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<Przelewy24Transaction> GetReusableAfterPaymentTransactionAsync(
            int customerId, int storeId, string fingerprint, DateTime sinceUtc)
        {
            // Only customerId and fingerprint are validated. A storeId of 0 is matched literally.
            if (customerId <= 0 || string.IsNullOrWhiteSpace(fingerprint))
                return null;

            // The enums are cast to int because the query compares the stored integer columns
            // ModeId and StatusId.
            var modeId = (int)CreateOrderMode.AfterPayment;
            var statusId = (int)Przelewy24TransactionStatus.Registered;

            // This returns the newest still-registered after-payment transaction that has no order
            // yet (OrderId 0). It must match the same customer, store and cart fingerprint, and
            // must be created at or after sinceUtc.
            return await _transactionRepository.Table
                .Where(transaction =>
                    transaction.CustomerId == customerId &&
                    transaction.StoreId == storeId &&
                    transaction.ModeId == modeId &&
                    transaction.OrderId == 0 &&
                    transaction.StatusId == statusId &&
                    transaction.CartFingerprint == fingerprint &&
                    transaction.CreatedOnUtc >= sinceUtc)
                .OrderByDescending(transaction => transaction.CreatedOnUtc)
                .ThenByDescending(transaction => transaction.Id)
                .FirstOrDefaultAsync();
        }

        /// <inheritdoc />
        public virtual async Task<IList<Przelewy24Transaction>> GetTransactionsToReconcileAsync(
            DateTime fromUtc, DateTime toUtc, int maxCount)
        {
            var registered = (int)Przelewy24TransactionStatus.Registered;
            var expired = (int)Przelewy24TransactionStatus.Expired;
            var orderFailed = (int)Przelewy24TransactionStatus.OrderFailed;
            // OrderFailed rows are retried only while OrderAttempts is below this limit. For
            // example, with a limit of 3, a row with 2 attempts is included and one with 3 is not.
            var maxAttempts = Przelewy24Defaults.MaxOrderAttempts;

            // Both date bounds are inclusive. Ordering by UpdatedOnUtc ascending puts the least
            // recently touched rows first, so repeated batches rotate through candidates. A
            // maxCount of zero or less falls back to ReconcileBatchSize.
            return await _transactionRepository.Table
                .Where(transaction =>
                    transaction.CreatedOnUtc >= fromUtc &&
                    transaction.CreatedOnUtc <= toUtc &&
                    (transaction.StatusId == registered ||
                     transaction.StatusId == expired ||
                     (transaction.StatusId == orderFailed && transaction.OrderAttempts < maxAttempts)))
                .OrderBy(transaction => transaction.UpdatedOnUtc)
                .ThenBy(transaction => transaction.Id)
                .Take(maxCount > 0 ? maxCount : Przelewy24Defaults.ReconcileBatchSize)
                .ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc)
        {
            var registered = (int)Przelewy24TransactionStatus.Registered;

            // No more than 500 rows are loaded per call, in no set order. Any further matching
            // transactions stay Registered until a later call.
            var transactions = await _transactionRepository.Table
                .Where(transaction =>
                    transaction.StatusId == registered &&
                    transaction.CreatedOnUtc < createdBeforeUtc)
                .Take(500)
                .ToListAsync();

            foreach (var transaction in transactions)
            {
                transaction.Status = Przelewy24TransactionStatus.Expired;
                // UtcNow is read on each pass, so the stamps within one batch can differ slightly.
                transaction.UpdatedOnUtc = DateTime.UtcNow;
            }

            // When nothing matched, the repository update is skipped. The return value is then 0.
            if (transactions.Any())
                await _transactionRepository.UpdateAsync(transactions, false);

            // The count returned is the number of transactions moved to Expired in this call, at
            // most 500.
            return transactions.Count;
        }

        #endregion

        #region Refund

        /// <inheritdoc />
        public virtual async Task InsertRefundAsync(Przelewy24Refund refund)
        {
            ArgumentNullException.ThrowIfNull(refund);

            var now = DateTime.UtcNow;
            if (refund.CreatedOnUtc == default)
                refund.CreatedOnUtc = now;

            refund.UpdatedOnUtc = now;

            // Refund messages are capped at 500 characters on insert as well as on update. A null
            // message is kept as null.
            if (refund.Message is not null && refund.Message.Length > 500)
                refund.Message = refund.Message[..500];

            await _refundRepository.InsertAsync(refund, false);
        }

        /// <inheritdoc />
        public virtual async Task UpdateRefundAsync(Przelewy24Refund refund)
        {
            ArgumentNullException.ThrowIfNull(refund);

            refund.UpdatedOnUtc = DateTime.UtcNow;

            if (refund.Message is not null && refund.Message.Length > 500)
                refund.Message = refund.Message[..500];

            // UpdatedOnUtc was refreshed above, and CreatedOnUtc is left unchanged.
            await _refundRepository.UpdateAsync(refund, false);
        }

        /// <inheritdoc />
        public virtual async Task<Przelewy24Refund> GetRefundByRefundsUuidAsync(string refundsUuid)
        {
            if (string.IsNullOrWhiteSpace(refundsUuid))
                return null;

            // Surrounding whitespace in the argument is ignored, and the stored RefundsUuid must
            // match the trimmed value exactly.
            var trimmedUuid = refundsUuid.Trim();

            return await _refundRepository.Table
                .FirstOrDefaultAsync(refund => refund.RefundsUuid == trimmedUuid);
        }

        /// <inheritdoc />
        public virtual async Task<IList<Przelewy24Refund>> GetRefundsByOrderIdAsync(int orderId)
        {
            if (orderId <= 0)
                return new List<Przelewy24Refund>();

            // Refunds come back newest first, with Id breaking timestamp ties. An orderId of zero
            // or below yields an empty list.
            return await _refundRepository.Table
                .Where(refund => refund.OrderId == orderId)
                .OrderByDescending(refund => refund.CreatedOnUtc)
                .ThenByDescending(refund => refund.Id)
                .ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<IList<Przelewy24Refund>> GetRequestedRefundsAsync(
            DateTime olderThanUtc, DateTime newerThanUtc, int maxCount)
        {
            var requested = (int)Przelewy24RefundStatus.Requested;

            // The window is inclusive on both ends: newerThanUtc is the lower bound and
            // olderThanUtc the upper. If newerThanUtc is later than olderThanUtc, nothing matches.
            // The oldest requested refunds come first, and a maxCount of zero or less falls back
            // to ReconcileBatchSize.
            return await _refundRepository.Table
                .Where(refund =>
                    refund.StatusId == requested &&
                    refund.CreatedOnUtc <= olderThanUtc &&
                    refund.CreatedOnUtc >= newerThanUtc)
                .OrderBy(refund => refund.CreatedOnUtc)
                .ThenBy(refund => refund.Id)
                .Take(maxCount > 0 ? maxCount : Przelewy24Defaults.ReconcileBatchSize)
                .ToListAsync();
        }

        #endregion
    }
}
