/*
 * Carries payment details read back for one order, and decides whether that payment counts as
 * settled.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain;

public class Przelewy24PaymentData
{
    public int P24Status { get; set; }
    public long P24OrderId { get; set; }
    public long Amount { get; set; }
    public string Currency { get; set; }
    public int MethodId { get; set; }
    public string Statement { get; set; }
    public bool AlreadyVerified { get; set; }

    /// <summary>
    /// Two different status codes count as paid; any other value, including zero, does not.
    /// </summary>
    public bool IsPaid => P24Status == Przelewy24Codes.StatusAdvancePayment || P24Status == Przelewy24Codes.StatusPaymentMade;
}
