/*
 * Each test gets an admin client from HostFactory.ConfigureAsync and drives the configuration page
 * with PostAsync or PageAsync. It then looks in the HTML-decoded page for notices built by Notice,
 * and after a save it reads the raw setting rows through Stored. Because of IClassFixture, xUnit
 * gives every test in the class the same HostFactory, so all of them work on one host and its
 * data. The store-scope tests switch the admin to store 1 first, and the connection test saves
 * store 1 back to the shared keys before it ends.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Przelewy24.Tests;

/// <summary>The admin configuration page, its save, connection test, log file and licence, through the host.</summary>
public class ConfigurationTests : IClassFixture<HostFactory>
{
    /// <summary>
    /// Every form here posts to this address, and the log and licence tests expect their redirects
    /// to point back to it.
    /// </summary>
    private const string ConfigureUrl = "/Admin/Przelewy24PaymentSettings/Configure";
    /// <summary>
    /// Shared fixture; its Data gives the setting rows, languages and localized properties that the
    /// assertions read.
    /// </summary>
    private readonly HostFactory _host;

    public ConfigurationTests(HostFactory host) => _host = host;

    /// <summary>Posts the form as the page would (keys left blank keep the stored ones); gives the decoded page.</summary>
    private static async Task<string> PostAsync(HttpClient admin, params (string, string)[] fields)
    {
        // Defaults for a save that changes nothing else: sandbox on, merchant and POS ID both set
        // to the host's merchant ID, PLN and EUR supported, and MethodListLoaded false.
        var form = new List<(string, string)>
        {
            ("UseSandbox", "true"), ("MerchantId", HostFactory.MerchantId), ("PosId", HostFactory.MerchantId), ("CreateOrderModeId", "0"),
            ("SupportedCurrencies", "PLN,EUR"), ("Description", "Order ORDER_NR"), ("MethodListLoaded", "false")
        };
        // A caller's field replaces the whole default of the same name. Posting ("MerchantId",
        // "0") drops the default merchant ID, while keys repeated in fields, such as several
        // SelectedChannels, all reach the form.
        form.RemoveAll(f => fields.Any(e => e.Item1 == f.Item1));
        form.AddRange(fields);
        // Decoding turns HTML entities back into plain characters, so encoded text such as quotes
        // or non-ASCII letters can be compared with plain strings.
        return WebUtility.HtmlDecode(await HostFactory.PostFormAsync(admin, ConfigureUrl, form.ToArray()));
    }

    private static async Task<string> PageAsync(HttpClient admin) => WebUtility.HtmlDecode(await admin.GetStringAsync(ConfigureUrl));

    /// <summary>
    /// Raw value held for one store, where 0 is the shared value; null means that store has no row
    /// of its own. SingleOrDefault also makes a duplicate row for one name and store fail the test.
    /// </summary>
    private string Stored(string property, int storeId) =>
        _host.Data.Settings.All().SingleOrDefault(s => s.Name == "przelewy24paymentsettings." + property && s.StoreId == storeId)?.Value;

    /// <summary>
    /// Only the opening tag followed directly by the text is matched, so a notice passes however
    /// the rest of its block is rendered.
    /// </summary>
    private static string Notice(string type, string text) => $"<div class=\"notification notification-{type}\">{text}";

    [Fact]
    public async Task Configure_page_shows_keys_urls_methods_channels_locales_licence_and_warnings()
    {
        //without a merchant ID there are no credentials: no method list, and the save says what is missing
        var admin = await _host.ConfigureAsync();
        // A merchant ID of 0 is expected to count as not given, both for loading the method list
        // and for the save's warning.
        var page = await PostAsync(admin, ("save", ""), ("MerchantId", "0"));
        Assert.Contains("<span class=\"p24-method-error\">Enter the merchant ID, CRC key and API key to load the payment methods.</span>", page);
        Assert.Contains(Notice("warning", "Enter the merchant ID."), page);

        // The checks below expect the method list to load without an error span. The block above
        // shows that this fails without a merchant ID, so these checks rest on this call setting
        // working credentials up again.
        admin = await _host.ConfigureAsync();
        page = await PageAsync(admin);
        // Only a short masked form of each key may appear; the next two lines check that neither
        // full key is in the HTML.
        Assert.Contains("<span id=\"crc-masked\">sa...01</span>", page);
        Assert.Contains("<span id=\"api-masked\">sa...01</span>", page);
        Assert.DoesNotContain(HostFactory.ApiKey, page);
        Assert.DoesNotContain(HostFactory.CrcKey, page);
        // Both URLs are built on the test server's localhost address, which is also why the
        // unreachable-notification-URL warning is expected further down.
        Assert.Contains("<code id=\"notification-url\">http://localhost/Plugins/PaymentPrzelewy24/Notification</code>", page);
        Assert.Contains("<code id=\"refund-notification-url\">http://localhost/Plugins/PaymentPrzelewy24/RefundNotification</code>", page);
        // The checkboxes for methods 181 and 25 come from the method list loaded with the
        // configured credentials.
        Assert.Contains("name=\"SelectedMethodIds\" value=\"181\"", page);
        Assert.Contains("name=\"SelectedMethodIds\" value=\"25\"", page);
        Assert.DoesNotContain("p24-method-error", page);
        Assert.Contains("name=\"SelectedChannels\" value=\"8192\"", page);
        // Exactly 11 channel checkboxes are expected, 8192 among them.
        Assert.Equal(11, Regex.Matches(page, "name=\"SelectedChannels\"").Count);
        // One locale block per language in the host's data, counted through the indexed LanguageId
        // field names.
        Assert.Equal(_host.Data.Languages.All().Count, Regex.Matches(page, @"name=""Locales\[\d+\]\.LanguageId""").Count);
        // TestDataPlugin.GetLicenseStatusAsync gives Unregistered when the stored serial number is
        // empty. For that case, its GetMessageAboutLicenceAsync gives the error text on the next
        // line.
        Assert.Contains("<strong id=\"license-status\">Unregistered</strong>", page);
        Assert.Contains(Notice("error", "The Przelewy24 payment plug-in is not registered: enter the serial number of your licence."), page);
        Assert.Contains(Notice("warning", "The notification URL points at this machine: Przelewy24 cannot reach it."), page);
        Assert.DoesNotContain("is not among the supported currencies", page);

        //the primary store currency PLN left out of the supported ones
        await PostAsync(admin, ("save", ""), ("SupportedCurrencies", "EUR"));
        // This is checked on a plain page load rather than on the save response, so the warning is
        // expected whenever the page is shown.
        Assert.Contains(Notice("warning", "The primary store currency PLN is not among the supported currencies."), await PageAsync(admin));
    }

    [Fact]
    public async Task Save_for_a_store_normalizes_values_and_keeps_only_the_overridden_ones()
    {
        var admin = await _host.ConfigureAsync();
        // From here the saves write store-1 rows, and only fields posted with their
        // _OverrideForStore box are expected to keep a row for the store.
        await admin.GetAsync("/Admin/Store/ChangeScope/1");

        // The values are out of range, mixed in case, duplicated or carry markup, and the
        // assertions below give the normalised result of each.
        var page = await PostAsync(admin, ("save", ""),
            ("TimeLimit", "150"), ("TimeLimit_OverrideForStore", "true"),
            ("SupportedCurrencies", "pln; eur,xx"), ("SupportedCurrencies_OverrideForStore", "true"),
            ("Description", "Order ORDER_NR <b>x</b>"), ("Description_OverrideForStore", "true"),
            ("SelectedChannels", "1"), ("SelectedChannels", "8192"), ("SelectedChannels", "3"), ("Channel_OverrideForStore", "true"),
            ("MethodListLoaded", "true"), ("SelectedMethodIds", "181"), ("SelectedMethodIds", "25"), ("SelectedMethodIds", "181"),
            ("EnabledMethods_OverrideForStore", "true"), ("SendCart", "true"), ("SendCart_OverrideForStore", "true"),
            ("Locales[0].LanguageId", "1"), ("Locales[0].RedirectionTip", " You will pay at Przelewy24 "),
            ("Locales[1].LanguageId", "2"), ("Locales[1].RedirectionTip", "Zapłacisz w Przelewy24"));

        Assert.Contains(Notice("success", "The settings have been saved."), page);
        // 150 is above the 99-minute limit, so 99 is saved with a warning, and the shared store-0
        // value stays 0.
        Assert.Contains(Notice("warning", "The time limit must be between 0 and 99 minutes; 99 has been saved."), page);
        Assert.Equal("99", Stored("timelimit", 1));
        Assert.Equal("0", Stored("timelimit", 0));
        // "pln; eur,xx" is expected as PLN,EUR: semicolons and commas both split, codes are
        // upper-cased and the invalid xx is dropped.
        Assert.Equal("PLN,EUR", Stored("supportedcurrencies", 1));
        // Angle brackets are expected to become spaces. The space after ORDER_NR plus the one from
        // < gives two spaces, then "b x /b" once the trailing space is trimmed.
        Assert.Equal("Order ORDER_NR  b x /b", Stored("description", 1));
        // Channels combine as a bit mask: 1 | 8192 = 8193. The 3 is expected to be ignored,
        // because OR-ing it in would give 8195.
        Assert.Equal("8193", Stored("channel", 1));
        // The repeated 181 is dropped and the first-seen order is kept.
        Assert.Equal("181,25", Stored("enabledmethods", 1));
        // The boolean is stored in its .NET ToString form.
        Assert.Equal("True", Stored("sendcart", 1));
        // MerchantId was posted without its override box, so store 1 gets no merchant ID row.
        Assert.Null(Stored("merchantid", 1));
        // The page returned by the save is expected to show the stored methods as checked.
        Assert.Matches("name=\"SelectedMethodIds\" value=\"25\" checked", page);

        // The tips are localized values of the shared store-0 setting row, looked up by that row's
        // Id, even though the save ran in store-1 scope.
        var tip = _host.Data.Settings.All().Single(s => s.Name == "przelewy24paymentsettings.redirectiontip" && s.StoreId == 0);
        var tips = _host.Data.LocalizedProperties.All().Where(p => p.LocaleKeyGroup == "Setting" && p.EntityId == tip.Id)
            .ToDictionary(p => p.LanguageId, p => p.LocaleValue);
        // The English tip is expected with its outer spaces trimmed.
        Assert.Equal("You will pay at Przelewy24", tips[1]);
        Assert.Equal("Zapłacisz w Przelewy24", tips[2]);

        //without its override box a field leaves the store; an empty description falls back to the default,
        //a list of no valid codes to PLN, and methods are kept when the page had no list loaded
        await PostAsync(admin, ("save", ""), ("Description", " <> "), ("Description_OverrideForStore", "true"),
            ("SupportedCurrencies", "x1, euro"), ("SupportedCurrencies_OverrideForStore", "true"), ("EnabledMethods_OverrideForStore", "true"),
            ("Locales[0].LanguageId", "1"), ("Locales[0].RedirectionTip", ""));

        // SendCart and TimeLimit come without override boxes this time, so their store-1 rows from
        // the first save are expected to be removed.
        Assert.Null(Stored("sendcart", 1));
        Assert.Null(Stored("timelimit", 1));
        Assert.Equal("Order No: ORDER_NR", Stored("description", 1));
        Assert.Equal("PLN", Stored("supportedcurrencies", 1));
        Assert.Equal("181,25", Stored("enabledmethods", 1));
        // An empty tip for language 1 is expected to delete its localized row rather than store an
        // empty value.
        Assert.DoesNotContain(_host.Data.LocalizedProperties.All(), p => p.EntityId == tip.Id && p.LanguageId == 1);
    }

    [Fact]
    public async Task Test_connection_uses_the_keys_stored_for_the_store_scope()
    {
        var admin = await _host.ConfigureAsync();
        // In the shared scope the stored keys are expected to pass the sandbox's check.
        Assert.Contains(Notice("success", "The connection to Przelewy24 works."), await PostAsync(admin, ("testconnection", "")));

        await admin.GetAsync("/Admin/Store/ChangeScope/1");
        // SandboxStore.Authenticate needs an ordinal match of the API key for the POS ID, so this
        // stored key gets no account.
        await PostAsync(admin, ("save", ""), ("ApiKey", "wrong-api-key"), ("ApiKey_OverrideForStore", "true"));
        // The correct key sits only in the posted form, so failure shows that the stored store-1
        // key is the one used.
        var page = await PostAsync(admin, ("testconnection", ""), ("ApiKey", HostFactory.ApiKey));

        // [^<]* lets any gateway error text come first, as long as it stays inside the same
        // notice.
        Assert.Matches(@"<div class=""notification notification-error"">The connection to Przelewy24 failed: [^<]*Incorrect authentication", page);
        Assert.DoesNotContain("The connection to Przelewy24 works.", page);

        // Saving without ApiKey_OverrideForStore removes the store-1 key row, so later uses of
        // store 1 see the shared keys again.
        await PostAsync(admin, ("save", "")); //store 1 back to the shared keys
        Assert.Null(Stored("apikey", 1));
    }

    [Fact]
    public async Task Log_file_collects_debug_lines_only_while_debug_is_on_and_can_be_cleared()
    {
        // showDebugInfo is switched on before the first logged action.
        var admin = await _host.ConfigureAsync(("showDebugInfo", "true"));
        await PostAsync(admin, ("testconnection", ""));

        var download = await admin.GetAsync("/Admin/Przelewy24PaymentSettings/GetLogFile");
        // The log is expected as plain text holding the save and API lines but neither full key.
        Assert.Equal("text/plain", download.Content.Headers.ContentType?.MediaType);
        var log = await download.Content.ReadAsStringAsync();
        Assert.Contains("Update configure settings: storeId=0", log);
        Assert.Contains("P24 API [", log);
        Assert.Contains("TestConnection OK", log);
        Assert.DoesNotContain(HostFactory.ApiKey, log);
        Assert.DoesNotContain(HostFactory.CrcKey, log);

        // Debug goes off before the clear, so nothing done after it may refill the log.
        await _host.ConfigureAsync(("showDebugInfo", "false"));
        // Clearing is a GET that redirects back to the configuration page.
        var clear = await admin.GetAsync("/Admin/Przelewy24PaymentSettings/ClearLogFile");
        Assert.Equal(HttpStatusCode.Redirect, clear.StatusCode);
        Assert.Equal(ConfigureUrl, clear.Headers.Location?.ToString());

        // A test connection and a page view, which log while debug is on, must add nothing now.
        await PostAsync(admin, ("testconnection", ""));
        await admin.GetStringAsync(ConfigureUrl);
        download = await admin.GetAsync("/Admin/Przelewy24PaymentSettings/GetLogFile");
        // Both a redirect and an empty body count as an empty log.
        Assert.True(download.StatusCode == HttpStatusCode.Redirect || (await download.Content.ReadAsStringAsync()).Length == 0);
    }

    [Fact]
    public async Task Licence_refusals_show_on_the_page_and_in_the_system_warnings()
    {
        var admin = await _host.ConfigureAsync();
        // The refusal text expected below is the one TestDataPlugin.RenewTrialPeriodAsync records.
        // It is expected on the page loaded after the redirect.
        var extend = await admin.GetAsync("/Admin/Przelewy24PaymentSettings/ExtendTrial");
        Assert.Equal(HttpStatusCode.Redirect, extend.StatusCode);
        Assert.Equal(ConfigureUrl, extend.Headers.Location?.ToString());

        var page = await PageAsync(admin);
        Assert.Contains(Notice("error", "The trial period cannot be extended: the licence server refused the request."), page);
        // A refused trial leaves the status unchanged, since there is still no serial number.
        Assert.Contains("<strong id=\"license-status\">Unregistered</strong>", page);

        // The serial number is expected to be stored trimmed. With one present, TestDataPlugin
        // reports BadSerialNumber, and the page shows the refusal recorded by RefreshRegisterAsync
        // and the message from GetMessageAboutLicenceAsync.
        page = await PostAsync(admin, ("save", ""), ("SerialNumber", " SN-0001 "));
        Assert.Equal("SN-0001", Stored("serialnumber", 0));
        Assert.Contains("<strong id=\"license-status\">BadSerialNumber</strong>", page);
        Assert.Contains(Notice("error", "The plug-in could not be registered: the licence server refused the serial number SN-0001."), page);
        Assert.Contains(Notice("error", "The Przelewy24 payment plug-in is not registered: the serial number SN-0001 was refused."), page);

        var warnings = await admin.GetStringAsync("/Admin/Common/SystemWarnings");
        // The same licence message is expected in the admin system warnings, after the plug-in
        // name.
        Assert.Contains("<li class=\"CopyrightRemovalKey\">Payments.Przelewy24 - The Przelewy24 payment plug-in is not registered: the serial number SN-0001 was refused.</li>", warnings);
    }
}
