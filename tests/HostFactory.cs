using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Http;
using Nop.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Przelewy24.Tests;

/// <summary>
/// The example host with its own SQLite file; the plug-in's gateway client and the gateway's notifications
/// both go through the in-memory test server.
/// </summary>
public class HostFactory : WebApplicationFactory<Program>
{
    public const string MerchantId = "100001";
    public const string CrcKey = "sandbox-crc-key-100001";
    public const string ApiKey = "sandbox-api-key-100001";

    private readonly string _database = Path.Combine(Path.GetTempPath(), $"p24-tests-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("PluginData:ConnectionString", $"Data Source={_database};Pooling=False");
        builder.UseSetting("Przelewy24:GatewayUrl", "http://localhost/p24sandbox");
        builder.ConfigureTestServices(services =>
        {
            services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler());
            services.AddHttpClient("Przelewy24Sandbox.Notify").ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler());
        });
    }

    public HostData Data => Services.GetRequiredService<HostData>();

    public string DatabaseFile => _database;

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    public static async Task<string> PostFormAsync(HttpClient client, string url, params (string, string)[] fields)
    {
        var response = await client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));
        return response.StatusCode is HttpStatusCode.Redirect or HttpStatusCode.Found ? response.Headers.Location!.ToString() : await response.Content.ReadAsStringAsync();
    }

    public async Task<HttpClient> InstallAsync()
    {
        var admin = Browser();
        await admin.PostAsync("/Admin/Plugin/Install?systemName=Payments.Przelewy24", null);
        return admin;
    }

    /// <summary>Installs the plug-in and saves credentials of the gateway stand-in's first account.</summary>
    public async Task<HttpClient> ConfigureAsync(params (string, string)[] extra)
    {
        var admin = await InstallAsync();
        var fields = new List<(string, string)>
        {
            ("save", ""), ("UseSandbox", "true"), ("MerchantId", MerchantId), ("PosId", MerchantId), ("CrcKey", CrcKey), ("ApiKey", ApiKey),
            ("CreateOrderModeId", "0"), ("SupportedCurrencies", "PLN,EUR"), ("Description", "Order ORDER_NR"), ("MethodListLoaded", "false")
        };
        fields.RemoveAll(f => extra.Any(e => e.Item1 == f.Item1));
        fields.AddRange(extra);
        await PostFormAsync(admin, "/Admin/Przelewy24PaymentSettings/Configure", fields.ToArray());
        return admin;
    }

    /// <summary>A browser signed in as a seeded customer with the given products in the cart.</summary>
    public async Task<HttpClient> CustomerWithCartAsync(int customerId, params int[] productIds)
    {
        var browser = Browser();
        await browser.GetAsync($"/Shop/SwitchCustomer/{customerId}");
        await browser.GetAsync("/Shop/ClearCart");
        foreach (var productId in productIds)
            await browser.GetAsync($"/Shop/AddToCart/{productId}");
        return browser;
    }

    /// <summary>Confirms the order at checkout and follows the plug-in to the payment page; gives the token.</summary>
    public static async Task<(string Token, string Location)> CheckoutBeforePaymentAsync(HttpClient customer, string method = "181")
    {
        await customer.GetAsync("/Shop/PaymentInfo");
        await PostFormAsync(customer, "/Shop/PaymentInfo", ("p24_method", method));
        var redirectHandler = await PostFormAsync(customer, "/Shop/Confirm", ("termsAccepted", "true"));
        var paymentPage = (await customer.GetAsync(redirectHandler)).Headers.Location?.ToString() ?? "";
        return (Regex.Match(paymentPage, "trnRequest/([0-9A-F]+)").Groups[1].Value, paymentPage);
    }

    /// <summary>The customer acts on the gateway's payment page; gives the return url.</summary>
    public async Task<string> PayAtGatewayAsync(string token, string action = "pay", bool notify = true) =>
        (await Browser().GetAsync($"/p24sandbox/trnRequest/{token}?action={action}{(notify ? "" : "&notify=0")}")).Headers.Location!.ToString();

    /// <summary>Holds the plug-in's database locked, as another writer does for a moment, until disposed.</summary>
    public IDisposable LockDatabase()
    {
        var connection = new SqliteConnection($"Data Source={_database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "BEGIN EXCLUSIVE";
        command.ExecuteNonQuery();
        return connection;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        foreach (var file in new[] { _database, _database + "-wal", _database + "-shm" })
            if (File.Exists(file))
                File.Delete(file);
    }
}

/// <summary>The example host whose plug-in database gives up after one second, not thirty, while it is locked.</summary>
public class BusyDatabaseHostFactory : HostFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("PluginData:ConnectionString", $"Data Source={DatabaseFile};Pooling=False;Default Timeout=1");
    }
}
