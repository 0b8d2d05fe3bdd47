/*
 * Stores one refund as a persisted entity. It links the local transaction, order and store to the
 * remote order id and refund identifier, and keeps both the integer amount and the
 * primary-currency amount.
 */
using Nop.Core;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain;

public class Przelewy24Refund : BaseEntity
{
    public int TransactionId { get; set; }
    public int OrderId { get; set; }
    public int StoreId { get; set; }
    public string RequestId { get; set; }
    public string RefundsUuid { get; set; }
    public long P24OrderId { get; set; }
    public string SessionId { get; set; }
    public long Amount { get; set; }
    public string CurrencyCode { get; set; }
    public decimal AmountPrimary { get; set; }
    public int StatusId { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Status is a typed view over the stored StatusId. An integer with no matching enum member is
    /// still cast without any check.
    /// </summary>
    public Przelewy24RefundStatus Status
    {
        get => (Przelewy24RefundStatus)StatusId;
        set => StatusId = (int)value;
    }
}
