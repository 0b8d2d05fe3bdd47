using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public interface IPrzelewy24ApiClient
{
    /// <summary>
    /// Tests Przelewy24 access.
    /// </summary>
    Task<bool> TestAccessAsync(Przelewy24PaymentSettings settings);

    /// <summary>
    /// Returns enabled payment methods.
    /// </summary>
    Task<IList<P24PaymentMethod>> GetPaymentMethodsAsync(
            Przelewy24PaymentSettings settings, 
            string lang,
            long? amount,
            string currency);

    /// <summary>
    /// Registers a transaction and returns the redirect URL.
    /// </summary>
    Task<string> RegisterTransactionAsync(
        Przelewy24PaymentSettings settings,
        P24RegisterTransactionRequest request);

    /// <summary>
    /// Verifies a transaction.
    /// </summary>
    Task VerifyTransactionAsync(
        Przelewy24PaymentSettings settings,
        string sessionId,
        long orderId,
        long amount,
        string currency);

    /// <summary>
    /// Retrieves the transaction associated with a session.
    /// </summary>
    Task<P24TransactionInfo> GetTransactionBySessionIdAsync(
        Przelewy24PaymentSettings settings,
        string sessionId);

    /// <summary>
    /// Full and partial refund.
    /// </summary>
    Task<P24RefundResponse> RefundAsync(
        Przelewy24PaymentSettings settings,
        P24RefundRequest request);

    /// <summary>
    /// Returns refund status of an order.
    /// </summary>
    Task<P24RefundInfo> GetRefundsByOrderIdAsync(
        Przelewy24PaymentSettings settings,
        long orderId);
}
