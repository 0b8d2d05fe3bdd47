/*
 * Maps a culture name to a supported two-letter payment-page language, with English as the
 * fallback.
 */
namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public static class Przelewy24LanguageHelper
{
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture) || languageCulture.Trim().Length < 2)
            return P24Language.En;

        // For example, "de-AT" becomes "de". Any Portuguese culture is switched to the PtBr code
        // before the supported-list check.
        var code = languageCulture.Trim().Substring(0, 2).ToLowerInvariant();
        if (code == "pt")
            code = P24Language.PtBr;

        return Przelewy24Defaults.SupportedLanguages.Contains(code, StringComparer.Ordinal)
            ? code
            : P24Language.En;
    }

    public static string MethodsLanguage(string languageCulture)
    {
        // Payment methods are listed only in Polish or English: any culture starting with "pl",
        // such as "pl-PL", gets Polish.
        if (string.IsNullOrWhiteSpace(languageCulture) || !languageCulture.Trim().StartsWith("pl", StringComparison.OrdinalIgnoreCase))
            return P24Language.En;

        return P24Language.Pl;
    }
}
