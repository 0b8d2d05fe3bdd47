namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

/// <summary>
/// Language codes of the gateway.
/// </summary>
public static class P24Language
{
    public const string En = "en";
    public const string Pl = "pl";
    public const string PtBr = "pt";
}
