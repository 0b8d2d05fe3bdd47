/*
 * Calls the plug-in's helpers directly, without the host: sign building and comparison, the
 * notification IP check, text shaping, the cart fingerprint and the per-order lock. Sha384 hashes
 * the expected JSON itself, so each sign test compares a helper's result with a plain hash of the
 * literal string it should have built.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Newtonsoft.Json.Linq;

namespace Przelewy24.Tests;

/// <summary>The first commit's rules that registration, notifications and the cart reuse rest on.</summary>
public class HelperRuleTests
{
    /// <summary>
    /// Lower-case hex of SHA-384 over the UTF-8 bytes, the same form SandboxStore.Sign produces.
    /// </summary>
    private static string Sha384(string json) => Convert.ToHexString(SHA384.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

    [Fact]
    public void Signs_are_sha384_of_the_compact_json_in_the_gateways_key_order()
    {
        // Register and verify signs differ only in their second key, merchantId against orderId.
        // The key order and the compact JSON both feed the hash.
        Assert.Equal(Sha384("{\"sessionId\":\"s-1\",\"merchantId\":100001,\"amount\":1999,\"currency\":\"PLN\",\"crc\":\"k\"}"),
            Przelewy24SignHelper.RegisterSign("s-1", 100001, 1999, "PLN", "k"));
        Assert.Equal(Sha384("{\"sessionId\":\"s-1\",\"orderId\":300000001,\"amount\":1999,\"currency\":\"PLN\",\"crc\":\"k\"}"),
            Przelewy24SignHelper.VerifySign("s-1", 300000001, 1999, "PLN", "k"));

        //body keys in the notification order, whatever order they arrive in; a missing key signs as null
        var body = JObject.Parse("{\"merchantId\":100001,\"sessionId\":\"s-1\",\"orderId\":7,\"amount\":1999,\"originAmount\":1999,\"currency\":\"PLN\",\"methodId\":181,\"statement\":\"st\",\"sign\":\"x\"}");
        // FromBody follows NotificationKeys, the order SandboxStore.PaymentNotification also signs
        // in. The body's own order and its sign key are ignored, and the absent orderIdOrigin
        // enters as null.
        Assert.Equal(Sha384("{\"sessionId\":\"s-1\",\"orderId\":7,\"amount\":1999,\"originAmount\":1999,\"currency\":\"PLN\",\"orderIdOrigin\":null,\"methodId\":181,\"statement\":\"st\",\"merchantId\":100001,\"crc\":\"k\"}"),
            Przelewy24SignHelper.FromBody(body, Przelewy24SignHelper.NotificationKeys, "k"));
    }

    [Fact]
    public void Sign_comparison_ignores_case_and_refuses_empty_or_different_signs()
    {
        // Whitespace around the received sign is trimmed and case is ignored; an empty sign on
        // either side is refused.
        Assert.True(Przelewy24SignHelper.SignEquals("abc123", " ABC123 "));
        Assert.False(Przelewy24SignHelper.SignEquals("abc123", "abc124"));
        Assert.False(Przelewy24SignHelper.SignEquals("abc123", ""));
        Assert.False(Przelewy24SignHelper.SignEquals("", "abc123"));
    }

    [Fact]
    public void Notification_ip_check_allows_the_listed_gateway_addresses_only()
    {
        Assert.True(Przelewy24IpHelper.IsAllowed("91.216.191.181"));
        // The IPv4-mapped IPv6 form of a listed address is accepted; an address next to the list,
        // loopback and unparsable text are refused.
        Assert.True(Przelewy24IpHelper.IsAllowed("::ffff:91.216.191.187"));
        Assert.False(Przelewy24IpHelper.IsAllowed("91.216.191.188"));
        Assert.False(Przelewy24IpHelper.IsAllowed("127.0.0.1"));
        Assert.False(Przelewy24IpHelper.IsAllowed("not an address"));
    }

    [Fact]
    public void Text_rules_shape_phone_description_and_lengths_for_the_gateway()
    {
        // Polish numbers get the 48 code, and a 0048 prefix with dashes ends in the same form.
        // Other countries keep the bare digits, and too many digits give null.
        Assert.Equal("48600700800", Przelewy24TextHelper.Phone("600 700 800", "PL"));
        Assert.Equal("48501502503", Przelewy24TextHelper.Phone("0048 501-502-503", "PL"));
        Assert.Equal("600700800", Przelewy24TextHelper.Phone("600 700 800", "DE"));
        Assert.Null(Przelewy24TextHelper.Phone("+48 600 700 800 900 1", "PL"));

        // ORDER_NR and STORE_NAME are replaced. A template without ORDER_NR gets " nr" and the
        // number appended, and markup is stripped.
        Assert.Equal("Order 12 at Demo", Przelewy24TextHelper.Description("Order ORDER_NR at STORE_NAME", "12", "Demo"));
        Assert.Equal("Payment nr 12", Przelewy24TextHelper.Description("Payment", "12", "Demo"));
        Assert.Equal("Order No: 12 script", Przelewy24TextHelper.Description("Order No: ORDER_NR <script>", "12", null));

        // Truncate trims first, so "  abcdef" cut to 3 gives abc rather than two spaces and a;
        // whitespace alone gives null.
        Assert.Equal("abc", Przelewy24TextHelper.Truncate("  abcdef", 3));
        Assert.Null(Przelewy24TextHelper.Truncate("   ", 3));
        // The first address is malformed, and the well-formed 57-character second one is refused
        // too, so null. A null first falls through to the trimmed second.
        Assert.Null(Przelewy24TextHelper.PickEmail("not-an-email", new string('a', 45) + "@example.com"));
        Assert.Equal("jan@example.com", Przelewy24TextHelper.PickEmail(null, " jan@example.com "));
    }

    [Fact]
    public void Cart_fingerprint_is_stable_for_the_same_cart_and_changes_with_what_drives_the_total()
    {
        // Only quantity, total, currency and shipping address vary, so each NotEqual below
        // isolates one input.
        string Compute(int quantity, decimal total, string currency = "PLN", int? shippingAddress = 5) =>
            Przelewy24CartFingerprint.Compute(
                new[] { new Przelewy24CartFingerprint.Item(2, null, quantity, 0, null, null), new Przelewy24CartFingerprint.Item(1, "<a/>", 1, 0, null, null) },
                null, "Courier|fixed", "", 4, shippingAddress, "|", false, total, currency);

        var first = Compute(1, 100m);
        Assert.Equal(first, Compute(1, 100m));
        // The fingerprint is expected to be 16 characters long.
        Assert.Equal(16, first.Length);
        Assert.NotEqual(first, Compute(2, 100m));
        Assert.NotEqual(first, Compute(1, 100.01m));
        Assert.NotEqual(first, Compute(1, 100m, "EUR"));
        Assert.NotEqual(first, Compute(1, 100m, shippingAddress: 6));
    }

    [Fact]
    public async Task Order_lock_stays_exclusive_after_a_waiter_gave_up()
    {
        var order = Guid.NewGuid();
        var first = await Przelewy24OrderLock.LockAsync(order);
        // With a 10 limit this attempt gives up while first is held, yet still returns a
        // disposable handle.
        var gaveUp = await Przelewy24OrderLock.LockAsync(order, 10);
        first.Dispose();
        var second = await Przelewy24OrderLock.LockAsync(order);
        // Disposing the handle of the waiter that gave up must not free the lock second holds, so
        // third must stay pending until second is disposed.
        gaveUp.Dispose();
        var third = Przelewy24OrderLock.LockAsync(order);
        Assert.False(third.IsCompleted);
        second.Dispose();
        (await third).Dispose();
    }
}
