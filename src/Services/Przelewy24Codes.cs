using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public static class Przelewy24Codes
{
    /// <summary>Channel payment_status: no payment.</summary>
    public const int StatusNoPayment = 0;

    /// <summary>Channel payment_status: advance payment registered.</summary>
    public const int StatusAdvancePayment = 1;

    /// <summary>Channel payment_status: payment made.</summary>
    public const int StatusPaymentMade = 2;

    /// <summary>Channel payment_status: payment returned.</summary>
    public const int StatusReturned = 3;

    /// <summary>Refund notification status: completed.</summary>
    public const int RefundNotificationCompleted = 0;

    /// <summary>Refund notification status: rejected.</summary>
    public const int RefundNotificationRejected = 1;

    /// <summary>Refund INFO status: completed.</summary>
    public const int RefundInfoCompleted = 1;

    /// <summary>Refund INFO status: rejected.</summary>
    public const int RefundInfoRejected = 4;

    /// <summary>Callback result code: transaction registered.</summary>
    public const string ResultRegistered = "registered";

    /// <summary>Callback result code: verified.</summary>
    public const string ResultVerified = "verified";

    /// <summary>
    /// Sort rank of a payment-channel group: the index of the normalized group name
    /// in a fixed order, or the length of that order for any group not listed.
    /// </summary>
    public static int GetGroupOrder(string group)
    {
        var n = (group ?? "")
            .Replace("BLIK", "")
            .Replace("Karta", "")
            .Replace("kart|y|ami", "")
            .ToLowerInvariant();
        var i = Array.IndexOf(PaymentGroupOrder, n);
        return i < 0 ? PaymentGroupOrder.Length : i;
    }

    private static readonly string[] PaymentGroupOrder = ["custom", "visa", "frolane", "fraud control", "ha", "24/7"];

    /// <summary>Przelewy24 payment channel bit values.</summary>
    public static IReadOnlyList<int> Channels { get; } = [1, 2, 4, 16, 32, 64, 128, 256, 4096, 8192, 16384];
}
