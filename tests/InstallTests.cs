/*
 * Drives the plug-in's install, route mapping and uninstall through the shared host, and reads the
 * SQLite file directly to see which tables and indexes exist. The single test runs in a fixed
 * order: install, check, probe every route, uninstall, check again, then install once more.
 */
using Microsoft.Data.Sqlite;

namespace Przelewy24.Tests;

/// <summary>Install / uninstall and the routes, through the example host.</summary>
public class InstallTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _host;

    public InstallTests(HostFactory host) => _host = host;

    /// <summary>
    /// Lists every sqlite_master entry whose name contains Przelewy24, sorted by name, so indexes
    /// are counted as well as tables. Each call opens its own connection with pooling off, so
    /// disposing it really closes the file and the schema is read fresh every time.
    /// </summary>
    private List<string> SchemaObjects()
    {
        using var connection = new SqliteConnection($"Data Source={_host.DatabaseFile};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE name LIKE '%Przelewy24%' ORDER BY name";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        return names;
    }

    [Fact]
    public async Task Install_creates_tables_settings_resources_and_task_and_uninstall_removes_them()
    {
        var admin = await _host.InstallAsync();

        Assert.Contains("ZENDATRA_Przelewy24Transaction", SchemaObjects());
        Assert.Contains("ZENDATRA_Przelewy24Refund", SchemaObjects());
        Assert.Contains("IX_ZENDATRA_Przelewy24Transaction_Status_CreatedOnUtc", SchemaObjects());
        Assert.Contains(_host.Data.Settings.All(), s => s.Name == "przelewy24paymentsettings.description" && s.Value == "Order No: ORDER_NR");
        Assert.Contains(_host.Data.Resources.All(), r => r.ResourceName == "plugins.payments.przelewy24.paybutton");
        var task = Assert.Single(_host.Data.ScheduleTasks.All());
        // The schedule task is run on demand through the admin route, and the answer must report
        // that it has run, so the task the plug-in registered can actually execute.
        Assert.Contains("has run", await (await admin.PostAsync($"/Admin/ScheduleTask/RunNow/{task.Id}", null)).Content.ReadAsStringAsync());

        //the five routes answer once the start-up has mapped them
        Assert.Equal(400, (int)(await admin.PostAsync("/Plugins/PaymentPrzelewy24/Notification", new StringContent("{}"))).StatusCode);
        Assert.Equal(400, (int)(await admin.PostAsync("/Plugins/PaymentPrzelewy24/RefundNotification", new StringContent("{}"))).StatusCode);
        // An unknown order id still gets a redirect (302) rather than an error status.
        Assert.Equal(302, (int)(await admin.GetAsync("/Plugins/PaymentPrzelewy24/RedirectHandler?orderId=999")).StatusCode);
        Assert.Contains("redirectUrl", await (await admin.PostAsync("/Plugins/PaymentPrzelewy24/StartPayment", null)).Content.ReadAsStringAsync());
        Assert.Contains("No Przelewy24 payment", await admin.GetStringAsync($"/Plugins/PaymentPrzelewy24/BackFromP24?customerGuid={Guid.NewGuid()}&orderGuid={Guid.NewGuid()}"));

        // The checks below cover each thing install created: schema objects, settings under the
        // plug-in's prefix, resources and the task.
        await admin.PostAsync("/Admin/Plugin/Uninstall?systemName=Payments.Przelewy24", null);

        // Must be empty, not just free of the two tables, because the LIKE query also matches the
        // index, so uninstall has to drop it too.
        Assert.Empty(SchemaObjects());
        Assert.DoesNotContain(_host.Data.Settings.All(), s => s.Name.StartsWith("przelewy24paymentsettings."));
        Assert.DoesNotContain(_host.Data.Resources.All(), r => r.ResourceName.StartsWith("plugins.payments.przelewy24"));
        Assert.Empty(_host.Data.ScheduleTasks.All());

        //a second install works on the dropped schema
        await _host.InstallAsync();
        Assert.Contains("ZENDATRA_Przelewy24Refund", SchemaObjects());
    }
}
