// Stand-in for the Przelewy24 payment gateway's REST server (an outside server that can't be had here),
// used by the example host. Plain data types: accounts, transactions, refunds and the payment method table.
using Newtonsoft.Json.Linq;

namespace Przelewy24Sandbox;

/// <summary>One merchant account known to the sandbox (bound from configuration).</summary>
public class SandboxAccount
{
    public int MerchantId { get; set; }
    public int PosId { get; set; }
    public string ApiKey { get; set; }
    public string CrcKey { get; set; }
}

/// <summary>The "Przelewy24Sandbox" configuration section.</summary>
public class SandboxOptions
{
    public List<SandboxAccount> Accounts { get; set; } = new();
}

/// <summary>Transaction status numbers as used by Przelewy24.</summary>
public static class SandboxStatus
{
    public const int Registered = 0;
    public const int Paid = 1;
    public const int Verified = 2;
    public const int Returned = 3;
}

/// <summary>Refund-info status numbers (GET refund list): 0 pending, 1 completed, 4 rejected.</summary>
public static class SandboxRefundStatus
{
    public const int Pending = 0;
    public const int Completed = 1;
    public const int Rejected = 4;
}

public class SandboxTransaction
{
    public string Token { get; set; }
    public int MerchantId { get; set; }
    public int PosId { get; set; }
    public string SessionId { get; set; }
    public long Amount { get; set; }
    public string Currency { get; set; }
    public string Description { get; set; }
    public string Email { get; set; }
    public string Client { get; set; }
    public string Address { get; set; }
    public string Zip { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    public string Phone { get; set; }
    public string Language { get; set; }
    public int? Method { get; set; }
    public string UrlReturn { get; set; }
    public string UrlStatus { get; set; }
    public int? TimeLimit { get; set; }
    public int? Channel { get; set; }
    public JArray Cart { get; set; }
    public DateTime CreatedAt { get; set; }
    public int Status { get; set; }
    public long OrderId { get; set; }
    public int MethodId { get; set; }
    public string Statement { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public int? NotifyStatusCode { get; set; }
}

public class SandboxRefund
{
    public long BatchId { get; set; }
    public string RequestId { get; set; }
    public string RefundsUuid { get; set; }
    public string UrlStatus { get; set; }
    public int MerchantId { get; set; }
    public long OrderId { get; set; }
    public string SessionId { get; set; }
    public long Amount { get; set; }
    public string Currency { get; set; }
    public string Description { get; set; }
    public int Status { get; set; }
    public bool FromOperator { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public int? NotifyStatusCode { get; set; }
}

/// <summary>One entry of the sandbox's own payment method table (amounts in minor units).</summary>
public record SandboxMethod(int Id, string NamePl, string NameEn, string Group, string Subgroup,
    long MinAmount, long MaxAmount, bool Mobile, params string[] Currencies)
{
    /// <summary>
    /// This stub knows only these six methods, with amount limits fixed here, whereas the real
    /// Przelewy24 gateway offers the methods set up for each merchant account.
    /// </summary>
    public static readonly IReadOnlyList<SandboxMethod> All = new[]
    {
        new SandboxMethod(181, "BLIK", "BLIK", "Blik", "Blik", 100, 5_000_000, true, "PLN"),
        new SandboxMethod(25, "mTransfer", "mTransfer", "FastTransfers", "mBank", 1, 100_000_000, true, "PLN"),
        new SandboxMethod(20, "Płacę z Pekao S.A.", "Pay with Pekao S.A.", "FastTransfers", "Pekao", 1, 100_000_000, true, "PLN"),
        new SandboxMethod(218, "Karta", "Card", "Credit Card", "Card", 100, 2_000_000, true, "PLN", "EUR", "GBP", "CZK"),
        new SandboxMethod(227, "PayPo - kup teraz, zapłać później", "PayPo - buy now, pay later", "PayLater", "PayPo", 4_000, 300_000, true, "PLN"),
        new SandboxMethod(178, "Przelew tradycyjny", "Traditional transfer", "Traditional transfer", "Transfer", 1, 1_000_000_000, false, "PLN", "EUR", "GBP", "CZK"),
    };
}
