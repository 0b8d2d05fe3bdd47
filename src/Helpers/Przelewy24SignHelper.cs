/*
 * Builds and checks signatures for payment requests and notifications. Each signature is the
 * SHA384 of a compact JSON object whose property order is fixed, with the CRC key last, written as
 * lowercase hex. Incoming bodies are parsed with InboundSettings so values re-serialize as they
 * were sent. SignEquals compares signatures in constant time.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public static class Przelewy24SignHelper
{
    /// <summary>
    /// The array order sets the JSON property order, and therefore the hash, so it must not be
    /// rearranged.
    /// </summary>
    public static readonly string[] NotificationKeys =
    {
        "sessionId", "orderId", "amount", "originAmount", "currency",
        "orderIdOrigin", "methodId", "statement", "merchantId"
    };

    public static readonly string[] RefundNotificationKeys =
    {
        "merchantId", "orderId", "refundsUuid", "sessionId", "amount", "currency", "timestamp"
    };

    /// <summary>Register: {sessionId, merchantId, amount, currency, crc}.</summary>
    public static string RegisterSign(string sessionId, int merchantId, long amount, string currency, string crc)
    {
        // For sessionId "s", merchantId 1, amount 1234, currency "PLN" and crc "c", the hashed
        // text is {"sessionId":"s","merchantId":1,"amount":1234,"currency":"PLN","crc":"c"}.
        var obj = new JObject
        {
            ["sessionId"] = sessionId,
            ["merchantId"] = merchantId,
            ["amount"] = amount,
            ["currency"] = currency,
            ["crc"] = crc
        };
        return CreateSign(obj);
    }

    /// <summary>Verify: {sessionId, orderId, amount, currency, crc}.</summary>
    public static string VerifySign(string sessionId, long orderId, long amount, string currency, string crc)
    {
        var obj = new JObject
        {
            ["sessionId"] = sessionId,
            ["orderId"] = orderId,
            ["amount"] = amount,
            ["currency"] = currency,
            ["crc"] = crc
        };
        return CreateSign(obj);
    }

    /// <summary>
    /// Webhook: {&lt;keys order&gt;, "crc": &lt;crc&gt;}, taken from the parsed body and
    /// re-serialized at Formatting.None.
    /// </summary>
    public static string FromBody(JObject body, string[] keys, string crc)
    {
        var obj = new JObject();
        foreach (var k in keys)
            obj[k] = body?[k]?.DeepClone() ?? JValue.CreateNull();
        obj["crc"] = crc;
        return CreateSign(obj);
    }

    public static bool SignEquals(string expected, string received)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrWhiteSpace(received))
            return false;

        // Lowercasing both sides makes the hex comparison case-insensitive. FixedTimeEquals
        // returns false when the lengths differ.
        var leftBytes = Encoding.ASCII.GetBytes(expected.ToLowerInvariant());
        var rightBytes = Encoding.ASCII.GetBytes(received.Trim().ToLowerInvariant());

        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    public static JObject ParseBody(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // Malformed JSON, or JSON that is not an object, makes deserialization throw, and the
            // catch turns that into null.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(json, InboundSettings);
        }
        catch
        {
            return null;
        }
    }

    private static string CreateSign(JObject obj)
    {
        // SHA384 gives 48 bytes, which become 96 lowercase hex characters.
        var serialized = obj.ToString(Newtonsoft.Json.Formatting.None);
        var bytes = SHA384.HashData(Encoding.UTF8.GetBytes(serialized));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Inbound parsing: dates stay strings and floats are read as decimal, so re-serialization
    /// for signature verification keeps the values as sent.
    /// </summary>
    public static readonly Newtonsoft.Json.JsonSerializerSettings InboundSettings = new()
    {
        DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
        FloatParseHandling = Newtonsoft.Json.FloatParseHandling.Decimal
    };
}
