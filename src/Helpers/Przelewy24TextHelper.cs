/*
 * Normalizes customer and order text to the length and format limits set in Przelewy24Defaults.
 * Blank results come back as null, so the fields can be omitted downstream.
 */
using System.Text;
using Nop.Core;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public static class Przelewy24TextHelper
{
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        // The text is cut at maxLength and then trimmed again, so the result can be shorter than
        // maxLength but never longer.
        return value.Length <= maxLength ? value : value.Substring(0, maxLength).TrimEnd();
    }

    public static string PickEmail(params string[] candidates)
    {
        // Returns the first candidate that is non-empty, within the length limit and a valid
        // email, in argument order.
        foreach (var candidate in candidates ?? Array.Empty<string>())
        {
            var email = candidate?.Trim();
            if (string.IsNullOrEmpty(email))
                continue;

            if (email.Length <= Przelewy24Defaults.EmailMaxLength && CommonHelper.IsValidEmail(email))
                return email;
        }

        return null;
    }

    /// <summary>
    /// A blank last name leaves a trailing space, which Truncate trims away. If both names are
    /// blank, the result is null.
    /// </summary>
    public static string Client(string firstName, string lastName) =>
        Truncate($"{firstName} {lastName}", Przelewy24Defaults.ClientMaxLength);

    /// <summary>
    /// A blank address2 leaves a trailing ", " in the value, and only the space is trimmed.
    /// </summary>
    public static string Address(string address1, string address2) =>
        Truncate($"{address1}, {address2}", Przelewy24Defaults.AddressMaxLength);

    /// <summary>
    /// Keeps only digits. "+48 600 100 200" gives "48600100200", and "0048…" loses its "00". A
    /// 9-digit number with country PL gets "48" prefixed.
    /// </summary>
    public static string Phone(string phone, string countryCode)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return null;

        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00", StringComparison.Ordinal))
            digits = digits.Substring(2);

        if (digits.Length == 9 && string.Equals(countryCode, "PL", StringComparison.OrdinalIgnoreCase))
            digits = "48" + digits;

        return digits.Length > 0 && digits.Length <= Przelewy24Defaults.PhoneMaxLength ? digits : null;
    }

    public static string Description(string template, string orderNumber, string storeName)
    {
        if (string.IsNullOrWhiteSpace(template))
            template = Przelewy24Defaults.DefaultDescriptionTemplate;

        // If the template has no order-number token, the order number is appended as " nr
        // <number>".
        var result = template.Contains(Przelewy24Defaults.OrderNumberToken, StringComparison.Ordinal)
            ? template.Replace(Przelewy24Defaults.OrderNumberToken, orderNumber ?? "")
            : $"{template} nr {orderNumber}";

        result = result.Replace(Przelewy24Defaults.StoreNameToken, storeName ?? "");

        var builder = new StringBuilder(result.Length);
        foreach (var ch in result)
        {
            // Angle brackets are dropped from the description.
            if (ch == '<' || ch == '>')
                continue;
            builder.Append(ch);
        }

        // If the text is blank after cleaning, the order number is used, or "Order" when that is
        // null.
        return Truncate(builder.ToString(), Przelewy24Defaults.DescriptionMaxLength) ?? orderNumber ?? "Order";
    }

    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret))
            return "";

        secret = secret.Trim();
        // For example, "abcdefgh" becomes "ab...gh". Secrets of 6 characters or fewer are fully
        // hidden as "***".
        return secret.Length > 6
            ? $"{secret.Substring(0, 2)}...{secret.Substring(secret.Length - 2)}"
            : "***";
    }
}
