using System.Globalization;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

/// <summary>
/// Amounts of the gateway are in minor units (grosz, cent).
/// </summary>
public static class Przelewy24Amount
{
    public static long ToMinor(decimal amount) => (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);

    public static decimal FromMinor(long amountMinor) => amountMinor / 100m;

    public static string Format(long amountMinor, string currencyCode) =>
        $"{FromMinor(amountMinor).ToString("0.00", CultureInfo.InvariantCulture)} {currencyCode}".Trim();
}
