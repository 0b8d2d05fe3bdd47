/*
 * Stores one payment attempt as a persisted entity. It ties store, customer and order to the
 * remote session, token and order id, and records the amount, rate, cart fingerprint, attempts and
 * verification time.
 */
using Nop.Core;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain;

public class Przelewy24Transaction : BaseEntity
{
    public int StoreId { get; set; }
    public int CustomerId { get; set; }
    public Guid OrderGuid { get; set; }
    public int OrderId { get; set; }
    public int ModeId { get; set; }
    public string SessionId { get; set; }
    public string Token { get; set; }
    public long P24OrderId { get; set; }
    public long Amount { get; set; }
    public string CurrencyCode { get; set; }
    public decimal CurrencyRate { get; set; }
    public decimal OrderTotal { get; set; }
    public int MethodId { get; set; }
    public int PaidMethodId { get; set; }
    public string Statement { get; set; }
    public int StatusId { get; set; }
    public bool RegulationAccept { get; set; }
    public string CartFingerprint { get; set; }
    public int LanguageId { get; set; }
    public int CurrencyId { get; set; }
    public int OrderAttempts { get; set; }
    public string Note { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public DateTime? VerifiedOnUtc { get; set; }

    /// <summary>
    /// Enum wrapper over the persisted StatusId column. Setting it writes the integer, and reading
    /// it casts back without validation.
    /// </summary>
    public Przelewy24TransactionStatus Status
    {
        get => (Przelewy24TransactionStatus)StatusId;
        set => StatusId = (int)value;
    }

    /// <summary>
    /// Same pattern as Status: Mode is derived from the stored ModeId integer.
    /// </summary>
    public CreateOrderMode Mode
    {
        get => (CreateOrderMode)ModeId;
        set => ModeId = (int)value;
    }
}
