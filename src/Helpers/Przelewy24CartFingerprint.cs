/*
 * Builds a short, order-independent hash of everything that shapes a checkout total. Each cart
 * item becomes one pipe-joined line, and the lines are sorted on every field they contain, so the
 * input order does not matter. The sorted lines are then followed by newline-separated
 * checkout-level values. The text is hashed with SHA256, and only a prefix of the digest is
 * returned as uppercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public static class Przelewy24CartFingerprint
{
    /// <summary>
    /// Deterministic SHA256 hash over the fields that influence the final order total and confirm request.
    /// Two calls with the same input produce the same hash. If cart content, totals, currency,
    /// or pricing drivers change, the hash differs.
    /// </summary>
    public static string Compute(
        IEnumerable<Item> items,
        string checkoutAttributesXml,
        string shippingKey,
        string pickupKey,
        int? billingAddressId,
        int? shippingAddressId,
        string couponCodes,
        bool useRewardPoints,
        decimal orderTotal,
        string currencyCode)
    {
        // Invariant culture keeps numbers and dates formatted the same on every server locale.
        var ci = System.Globalization.CultureInfo.InvariantCulture;

        // Null items are skipped. The sort keys cover every field that is serialized, so items
        // that tie on all keys produce identical lines and the result is fully determined.
        var lines = (items ?? Enumerable.Empty<Item>())
            .Where(i => i != null)
            .OrderBy(i => i.ProductId)
            .ThenBy(i => i.AttributesXml ?? "", StringComparer.Ordinal)
            .ThenBy(i => i.Quantity)
            .ThenBy(i => i.CustomerEnteredPrice)
            .ThenBy(i => i.RentalStart ?? DateTime.MinValue)
            .ThenBy(i => i.RentalEnd ?? DateTime.MinValue)
            .Select(i => string.Join("|", new[]
            {
                i.ProductId.ToString(ci),
                i.AttributesXml ?? "",
                i.Quantity.ToString(ci),
                i.CustomerEnteredPrice.ToString("F4", ci),
                i.RentalStart?.ToString("O", ci) ?? "",
                i.RentalEnd?.ToString("O", ci) ?? ""
            }));

        var sb = new StringBuilder();
        // The 0x1E record separator joins item lines, while newlines separate the trailing fields.
        // An empty cart yields an empty first segment.
        sb.Append(string.Join("\x1E", lines));
        sb.Append('\n').Append(checkoutAttributesXml ?? "");
        sb.Append('\n').Append(shippingKey ?? "");
        sb.Append('\n').Append(pickupKey ?? "");
        sb.Append('\n').Append(billingAddressId?.ToString(ci) ?? "");
        sb.Append('\n').Append(shippingAddressId?.ToString(ci) ?? "");
        sb.Append('\n').Append(couponCodes ?? "");
        sb.Append('\n').Append(useRewardPoints ? "1" : "0");
        // F4 fixes the scale, so 10.5 and 10.50 both become "10.5000" and hash the same.
        sb.Append('\n').Append(orderTotal.ToString("F4", ci));
        // The currency is trimmed and upper-cased, so " eur" and "EUR" give the same fingerprint.
        sb.Append('\n').Append((currencyCode ?? "").Trim().ToUpperInvariant());

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Only the first 8 of the 32 digest bytes are kept, which gives a 16-character hex string.
        return Convert.ToHexString(bytes, 0, 8).ToUpperInvariant();
    }

    /// <summary>
    /// Immutable snapshot of one cart line, with exactly the values the fingerprint reads.
    /// </summary>
    public sealed class Item
    {
        public Item(int productId, string attributesXml, int quantity, decimal customerEnteredPrice, DateTime? rentalStart, DateTime? rentalEnd)
        {
            ProductId = productId;
            AttributesXml = attributesXml;
            Quantity = quantity;
            CustomerEnteredPrice = customerEnteredPrice;
            RentalStart = rentalStart;
            RentalEnd = rentalEnd;
        }

        public int ProductId { get; }
        public string AttributesXml { get; }
        public int Quantity { get; }
        public decimal CustomerEnteredPrice { get; }
        public DateTime? RentalStart { get; }
        public DateTime? RentalEnd { get; }
    }
}
