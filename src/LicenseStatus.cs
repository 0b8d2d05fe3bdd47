namespace MelveVo.Plugin.Payments.Przelewy24Payment;

/// <summary>
/// State of the plugin license.
/// </summary>
public enum LicenseStatus
{
    Unregistered = 0,
    Registered = 1,
    Expired = 3,
    BadProof = 4,
    BadSerialNumber = 5,
    Development = 6,
    ContactToSupport = 7,
    TrialExpired = 8,
}
