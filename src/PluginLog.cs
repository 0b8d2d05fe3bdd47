namespace MelveVo.Plugin.Payments.Przelewy24Payment;

/// <summary>
/// Names and fixed log texts of the plugin.
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Gets the plugin system name (as in plugin.json).
    /// </summary>
    public const string SystemName = "Payments.Przelewy24";

    /// <summary>
    /// Gets the plugin folder, as the host lays plugins out.
    /// </summary>
    public const string Folder = "~/Plugins/Payments.Przelewy24";

    /// <summary>
    /// Gets the base name of the plugin's log file.
    /// </summary>
    public const string File = "Przelewy24";

    public const string Message = "Przelewy24:";
    public const string Przelewy24ErrorMessage = "Przelewy24: the reconciliation of payments failed.";
    public const string ControllerNotRequestedOrder = "Przelewy24 payment method is not active: the order cannot be paid with it.";
    public const string ControllerNotActive = "Przelewy24 payment method is not active.";
    public const string ControllerNotRequestedCancel = "Przelewy24 payment method is not active: the return from the gateway cannot be handled.";
    public const string ReturnHandlerLog = "Przelewy24 payment confirmed on the customer's return";
    public const string PrzelewProccesException = "Przelewy24 registration failed: ";
}
