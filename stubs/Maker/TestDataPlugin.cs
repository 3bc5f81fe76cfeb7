// Stand-in for the plugin maker's licence-manager component (a licence-server client).
// No licence server is reachable here, so this stand-in always refuses: it never reports
// LicenseStatus.Registered (no serial number: Unregistered; any serial number: BadSerialNumber),
// refuses trial renewal and registration refresh with an error listed by GetErrors, and grants no trial end.
using System.Text;
using Nop.Services.Configuration;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Payments.PostFinanceCheckout;

public class TestDataPlugin
{
    //nopCommerce stores PostFinanceCheckoutSettings.SerialNumber under this key
    private const string SerialNumberSettingKey = "postfinancecheckoutsettings.serialnumber";

    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();

    public TestDataPlugin(ISettingService settingService, IWebHelper webHelper)
    {
        _settingService = settingService;
        _webHelper = webHelper;
    }

    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        try
        {
            var serialNumber = await _settingService.GetSettingByKeyAsync<string>(SerialNumberSettingKey);
            return string.IsNullOrWhiteSpace(serialNumber) ? LicenseStatus.Unregistered : LicenseStatus.BadSerialNumber;
        }
        catch (Exception ex)
        {
            _debug.AppendLine("GetLicenseStatusAsync: " + ex.Message);
            return LicenseStatus.Unregistered;
        }
    }

    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    //no trial period is granted
    public string GetTrialPeriodEnd()
    {
        return string.Empty;
    }

    public Task<bool> RenewTrialPeriodAsync()
    {
        Refuse("RenewTrialPeriodAsync", "The trial period cannot be extended: no licence server is available.");
        return Task.FromResult(false);
    }

    public Task RefreshRegisterAsync()
    {
        Refuse("RefreshRegisterAsync", "The registration cannot be refreshed: no licence server is available.");
        return Task.CompletedTask;
    }

    public async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() == LicenseStatus.BadSerialNumber
            ? "The plugin is not licensed: the serial number is not valid."
            : "The plugin is not licensed: no serial number is registered.";
    }

    public bool HasErrors()
    {
        return _errors.Count > 0;
    }

    public IEnumerable<string> GetErrors()
    {
        return _errors.ToList();
    }

    public string GetDebug()
    {
        return _debug.ToString();
    }

    private void Refuse(string operation, string error)
    {
        _errors.Clear();
        _errors.Add(error);
        _debug.AppendLine(operation + ": refused, " + error);
    }
}
