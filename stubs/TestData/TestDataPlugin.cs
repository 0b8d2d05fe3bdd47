// Stand-in for the maker's licence client (its licence server can't be had here). It ALWAYS REFUSES:
// there is no key, no trial and no way past it. Without a serial number the plug-in is unregistered, with one
// the serial number is refused; the plug-in's own checks then decide what is shown or blocked.
using System.Text;
using MelveVo.Plugin.Payments.Przelewy24Payment;
using Nop.Core;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.TestData;

public class TestDataPlugin
{
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();

    public TestDataPlugin(ISettingService settingService, IWebHelper webHelper)
    {
        _settingService = settingService;
        _webHelper = webHelper;
    }

    private async Task<string> SerialNumberAsync() =>
        (await _settingService.LoadSettingAsync<Przelewy24PaymentSettings>()).SerialNumber?.Trim();

    private void Refuse(string error)
    {
        _errors.Add(error);
        _debug.AppendLine($"{DateTime.UtcNow:O} licence: {error}");
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync() =>
        string.IsNullOrEmpty(await SerialNumberAsync()) ? LicenseStatus.Unregistered : LicenseStatus.BadSerialNumber;

    public async Task<string> GetMessageAboutLicenceAsync() =>
        await GetLicenseStatusAsync() == LicenseStatus.Unregistered
            ? "The Przelewy24 payment plug-in is not registered: enter the serial number of your licence."
            : $"The Przelewy24 payment plug-in is not registered: the serial number {await SerialNumberAsync()} was refused.";

    public Task<string> GetStoreUrlAsync() => Task.FromResult(_webHelper.GetStoreLocation());

    public string GetTrialPeriodEnd() => string.Empty;

    public Task<bool> RenewTrialPeriodAsync()
    {
        Refuse("The trial period cannot be extended: the licence server refused the request.");
        return Task.FromResult(false);
    }

    public async Task RefreshRegisterAsync()
    {
        var serialNumber = await SerialNumberAsync();
        Refuse(string.IsNullOrEmpty(serialNumber)
            ? "The plug-in could not be registered: no serial number was given."
            : $"The plug-in could not be registered: the licence server refused the serial number {serialNumber}.");
    }

    public bool HasErrors() => _errors.Count > 0;

    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug.ToString();
}
