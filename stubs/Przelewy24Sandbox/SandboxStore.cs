// Stand-in for the Przelewy24 payment gateway's REST server (an outside server that can't be had here),
// used by the example host. In-memory state (guarded by one lock), authentication and signatures.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Przelewy24Sandbox;

/// <summary>Singleton holding all sandbox transactions and refunds. Callers lock <see cref="Sync"/> around any access.</summary>
public class SandboxStore
{
    private readonly IOptionsMonitor<SandboxOptions> _options;
    private long _nextOrderId = 300000001;
    private long _nextBatchId = 1;

    public SandboxStore(IOptionsMonitor<SandboxOptions> options) => _options = options;

    /// <summary>
    /// Transactions and refunds live only in these in-process lists, so they start empty on each
    /// start of the host and are lost when it stops, unlike the real gateway, which keeps them on
    /// its own servers.
    /// </summary>
    public object Sync { get; } = new();
    public List<SandboxTransaction> Transactions { get; } = new();
    public List<SandboxRefund> Refunds { get; } = new();

    /// <summary>
    /// Accounts come from configuration through the options monitor, so a changed account list
    /// applies on the next call, unlike the real gateway, whose accounts are the merchants
    /// registered with it.
    /// </summary>
    public IReadOnlyList<SandboxAccount> Accounts => _options.CurrentValue?.Accounts ?? new List<SandboxAccount>();

    public SandboxAccount AccountByMerchant(int merchantId) => Accounts.FirstOrDefault(a => a.MerchantId == merchantId);

    /// <summary>Checks <c>Authorization: Basic base64("{posId}:{apiKey}")</c>; null when it does not match an account.</summary>
    public SandboxAccount Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return null;
        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
        }
        catch (FormatException)
        {
            return null;
        }
        var colon = decoded.IndexOf(':');
        if (colon <= 0 || !int.TryParse(decoded.AsSpan(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out var posId))
            return null;
        var account = Accounts.FirstOrDefault(a => a.PosId == posId);
        return account != null && string.Equals(account.ApiKey, decoded.Substring(colon + 1), StringComparison.Ordinal)
            ? account
            : null;
    }

    public SandboxTransaction BySession(string sessionId) => Transactions.FirstOrDefault(t => t.SessionId == sessionId);

    public SandboxTransaction ByToken(string token) => Transactions.FirstOrDefault(t => t.Token == token);

    public SandboxTransaction ByOrderId(long orderId) => Transactions.FirstOrDefault(t => t.OrderId != 0 && t.OrderId == orderId);

    public IEnumerable<SandboxRefund> RefundsOf(SandboxTransaction t) =>
        Refunds.Where(r => r.MerchantId == t.MerchantId && r.OrderId == t.OrderId && r.SessionId == t.SessionId);

    /// <summary>Registered amount minus all refunds of the transaction that were not rejected.</summary>
    public long Remaining(SandboxTransaction t) =>
        t.Amount - RefundsOf(t).Where(r => r.Status != SandboxRefundStatus.Rejected).Sum(r => r.Amount);

    public long NextOrderId() => _nextOrderId++;

    public long NextBatchId() => _nextBatchId++;

    /// <summary>Signed payment notification body, keys in the order the gateway sends them.</summary>
    public JObject PaymentNotification(SandboxTransaction t)
    {
        var crc = AccountByMerchant(t.MerchantId)?.CrcKey ?? "";
        var sign = Sign(("sessionId", t.SessionId), ("orderId", t.OrderId), ("amount", t.Amount), ("originAmount", t.Amount),
            ("currency", t.Currency), ("orderIdOrigin", t.OrderId), ("methodId", t.MethodId), ("statement", t.Statement),
            ("merchantId", t.MerchantId), ("crc", crc));
        return new JObject
        {
            ["merchantId"] = t.MerchantId,
            ["posId"] = t.PosId,
            ["sessionId"] = t.SessionId,
            ["amount"] = t.Amount,
            ["originAmount"] = t.Amount,
            ["currency"] = t.Currency,
            ["orderId"] = t.OrderId,
            ["orderIdOrigin"] = t.OrderId,
            ["methodId"] = t.MethodId,
            ["statement"] = t.Statement,
            ["sign"] = sign,
        };
    }

    /// <summary>Signed refund notification body; status 0 = completed, 1 = rejected.</summary>
    public JObject RefundNotification(SandboxRefund r)
    {
        var crc = AccountByMerchant(r.MerchantId)?.CrcKey ?? "";
        var timestamp = new DateTimeOffset(r.ResolvedAt ?? DateTime.Now).ToUnixTimeSeconds();
        var status = r.Status == SandboxRefundStatus.Completed ? 0 : 1;
        var sign = Sign(("merchantId", r.MerchantId), ("orderId", r.OrderId), ("refundsUuid", r.RefundsUuid),
            ("sessionId", r.SessionId), ("amount", r.Amount), ("currency", r.Currency), ("timestamp", timestamp), ("crc", crc));
        return new JObject
        {
            ["orderId"] = r.OrderId,
            ["sessionId"] = r.SessionId,
            ["merchantId"] = r.MerchantId,
            ["requestId"] = r.RequestId,
            ["refundsUuid"] = r.RefundsUuid,
            ["amount"] = r.Amount,
            ["currency"] = r.Currency,
            ["timestamp"] = timestamp,
            ["status"] = status,
            ["sign"] = sign,
        };
    }

    /// <summary>SHA-384 (lower-case hex) of the compact JSON of the given keys, in the given order.</summary>
    public static string Sign(params (string Key, object Value)[] parts)
    {
        var obj = new JObject();
        foreach (var (key, value) in parts)
            obj[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        var json = obj.ToString(Formatting.None);
        return Convert.ToHexStringLower(SHA384.HashData(Encoding.UTF8.GetBytes(json)));
    }

    public static string Random(int hexChars, bool lower) => RandomNumberGenerator.GetHexString(hexChars, lower);

    public static string FormatDate(DateTime? date) =>
        date?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "";
}
