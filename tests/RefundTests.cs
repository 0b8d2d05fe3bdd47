/*
 * Drives the payment host end to end to check the plug-in's refund handling. It checks refunds
 * requested from the admin order page, refunds made at the gateway alone, gateway notifications,
 * the amount limits, and the scheduled reconciliation task. Each test sets up orders through
 * OrderAsync, acts through the admin pages or the sandbox gateway's operator endpoints, then reads
 * the plug-in's tables with raw SQL and the host's data for orders and notes. Every test starts
 * with ConfigureAsync, and the uninstall test installs the plug-in again at its end, because the
 * class fixture shares one host across all tests.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.Przelewy24Payment;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Przelewy24.Tests;

/// <summary>Refunds from the admin, refund notifications, reconciliation and the refund amount rules, through the host.</summary>
public class RefundTests : IClassFixture<BusyDatabaseHostFactory>
{
    /// <summary>
    /// Sent as urlStatus with refunds made in the sandbox, so that the gateway posts its refund
    /// notification back to the plug-in.
    /// </summary>
    private const string RefundNotificationUrl = "http://localhost/Plugins/PaymentPrzelewy24/RefundNotification";
    /// <summary>
    /// StatusId values that the tests expect in the refund table, named here so the assertions can
    /// compare them directly.
    /// </summary>
    private const int Requested = 0, Completed = 10, Rejected = 20;
    private readonly HostFactory _host;

    public RefundTests(BusyDatabaseHostFactory host) => _host = host;

    /// <summary>
    /// One row of the plug-in's refund table. RequestId and Message are the only columns read as
    /// nullable; Amount is in minor units of Currency, and AmountPrimary is in the store's primary
    /// currency.
    /// </summary>
    private record RefundRow(string Uuid, string RequestId, string SessionId, long Amount, string Currency, decimal AmountPrimary, int Status, string Message);

    private List<object[]> Sql(string sql, params object[] args)
    {
        using var connection = new SqliteConnection($"Data Source={_host.DatabaseFile};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < args.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", args[i]);
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        // GetValues fills a fresh array per row, so each entry in rows keeps its own values.
        for (object[] row; reader.Read(); rows.Add(row))
            reader.GetValues(row = new object[reader.FieldCount]);
        return rows;
    }

    /// <summary>
    /// Rows come back in Id order, which is request order, so tests can index them as first, second
    /// and third refund. SQLite returns integers as Int64, hence the (int)(long) cast for StatusId;
    /// Convert.ToDecimal accepts whatever numeric type the reader gives for AmountPrimary.
    /// </summary>
    private List<RefundRow> Refunds(int orderId) =>
        Sql("SELECT RefundsUuid, RequestId, SessionId, Amount, CurrencyCode, AmountPrimary, StatusId, Message FROM ZENDATRA_Przelewy24Refund WHERE OrderId=@p0 ORDER BY Id", orderId)
            .Select(r => new RefundRow((string)r[0], r[1] as string, (string)r[2], (long)r[3], (string)r[4], Convert.ToDecimal(r[5]), (int)(long)r[6], r[7] as string)).ToList();

    /// <summary>
    /// Single() throws unless exactly one transaction row exists for the session.
    /// </summary>
    private long TransactionStatus(string session) => (long)Sql("SELECT StatusId FROM ZENDATRA_Przelewy24Transaction WHERE SessionId=@p0", session).Single()[0];

    /// <summary>
    /// Moves a row's creation time the given number of minutes into the past, so the reconciliation
    /// task treats it as old. Only the key and the time are parameters, while table and column are
    /// written into the SQL. For example, minutes 20 stores the current UTC time less 20 minutes in
    /// the form yyyy-MM-dd HH:mm:ss.fff.
    /// </summary>
    private void Backdate(string table, string column, string key, int minutes) =>
        Sql($"UPDATE {table} SET CreatedOnUtc=@p0 WHERE {column}=@p1", DateTime.UtcNow.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), key);

    private List<string> Notes(int orderId) => _host.Data.OrderNotes.Where(n => n.OrderId == orderId).Select(n => n.Note).ToList();

    /// <summary>
    /// Converts to minor units by multiplying by 100 and truncating, so 50m gives 5000 and 49.99m
    /// gives 4999.
    /// </summary>
    private static long Minor(decimal amount) => (long)(amount * 100);

    /// <summary>Customer 1 (2: in EUR) checks out the backpack and acts on the payment page; gives the order and the payment's session.</summary>
    private async Task<(Order Order, string Session)> OrderAsync(string action = "pay", bool notify = true, bool eur = false, int product = 2)
    {
        // Customer 2 switches the shop to EUR before checkout, so the order is placed in that
        // currency.
        var customer = await _host.CustomerWithCartAsync(eur ? 2 : 1, product);
        if (eur)
            await customer.GetAsync("/Shop/SetCurrency/EUR");
        var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(customer);
        // The order and session are looked up by the checkout token before paying, so they are
        // known even when the gateway sends no notification.
        var row = Sql("SELECT OrderId, SessionId FROM ZENDATRA_Przelewy24Transaction WHERE Token=@p0", token).Single();
        await _host.PayAtGatewayAsync(token, action, notify);
        return (_host.Data.Orders.GetById((int)(long)row[0]), (string)row[1]);
    }

    /// <summary>The order page's partial refund; gives the refund errors the page then shows.</summary>
    private async Task<string> RefundAsync(int orderId, decimal amount)
    {
        var admin = _host.Browser();
        // The amount is formatted with the invariant culture so the form always receives a dot as
        // the decimal separator.
        var html = await admin.GetStringAsync(await HostFactory.PostFormAsync(admin, $"/Admin/Order/Refund/{orderId}", ("amount", amount.ToString(CultureInfo.InvariantCulture))));
        // Groups[1].Value is empty when the paragraph is missing as well as when it is empty, so
        // "" means the page showed no refund error.
        return WebUtility.HtmlDecode(Regex.Match(html, "<p id=\"refund-errors\">(.*?)</p>", RegexOptions.Singleline).Groups[1].Value);
    }

    private async Task<JObject> OperatorAsync(string path)
    {
        var response = await _host.Browser().PostAsync("/p24sandbox/operator/" + path, null);
        // Fails the test with the response body as its message when the sandbox rejects the
        // operator call.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>A refund made in the gateway's merchant panel alone and notified to the plug-in; gives its refundsUuid.</summary>
    private async Task<string> GatewayRefundAsync(string session, long minor) =>
        (string)(await OperatorAsync($"transactions/{session}/refund?amount={minor}&urlStatus={Uri.EscapeDataString(RefundNotificationUrl)}"))["refundsUuid"];

    private async Task<List<JObject>> GatewayRefundsAsync() =>
        JObject.Parse(await _host.Browser().GetStringAsync("/p24sandbox/operator/state"))["refunds"]!.Cast<JObject>().ToList();

    private async Task<JObject> GatewayRefundStateAsync(string uuid) => (await GatewayRefundsAsync()).Single(r => (string)r["refundsUuid"] == uuid);

    private async Task RunReconciliationAsync()
    {
        // Exactly one scheduled task must match the reconciliation task's type name; it is then
        // run through the admin's RunNow action.
        var task = Assert.Single(_host.Data.ScheduleTasks.All(), t => t.Type.Contains("Przelewy24ReconciliationTask"));
        Assert.Contains("has run", await (await _host.Browser().PostAsync($"/Admin/ScheduleTask/RunNow/{task.Id}", null)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Admin_partial_refund_is_requested_at_the_gateway_and_after_it_completes_the_rest_refunds_the_order()
    {
        await _host.ConfigureAsync();
        var (order, session) = await OrderAsync();
        // 50.00 PLN is stored as 5000 minor units with status Requested, and the host already
        // books it as refunded while the gateway still shows status 0.
        Assert.Equal("", await RefundAsync(order.Id, 50m));
        var first = Assert.Single(Refunds(order.Id));
        Assert.Equal((session, 5000L, "PLN", 50m, Requested), (first.SessionId, first.Amount, first.Currency, first.AmountPrimary, first.Status));
        var atGateway = await GatewayRefundStateAsync(first.Uuid);
        Assert.Equal((first.RequestId, session, 5000L, 0), ((string)atGateway["requestId"], (string)atGateway["sessionId"], (long)atGateway["amount"], (int)atGateway["status"]));
        Assert.Contains(Notes(order.Id), n => n.StartsWith($"Przelewy24 refund request sent. RefundsUuid: {first.Uuid}, amount: 50.00 PLN"));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 50m), (order.PaymentStatus, order.RefundedAmount));

        await OperatorAsync($"refunds/{first.Uuid}/complete");
        // Completing the first refund at the gateway lets the remainder, the order total less
        // 50.00, be requested, which brings the host's refunded amount up to the full total.
        Assert.Equal("", await RefundAsync(order.Id, order.OrderTotal - 50m));

        var rest = Refunds(order.Id)[1];
        Assert.Equal((session, Minor(order.OrderTotal) - 5000, Requested), (rest.SessionId, rest.Amount, rest.Status));
        Assert.Equal((PaymentStatus.Refunded, order.OrderTotal), (order.PaymentStatus, order.RefundedAmount));
    }

    [Fact]
    public async Task Admin_refund_refuses_a_repeat_of_a_pending_amount_and_the_host_refuses_more_than_is_left()
    {
        await _host.ConfigureAsync();
        var (order, session) = await OrderAsync();
        Assert.Equal("", await RefundAsync(order.Id, 20m));
        // The second request for the same 20.00 while the first is pending is refused by the
        // plug-in, and the host records that refusal as an order note.
        Assert.Equal("A refund of 20.00 PLN has already been requested and is waiting for confirmation.", await RefundAsync(order.Id, 20m));
        Assert.Contains("Unable to refund order. A refund of 20.00 PLN has already been requested and is waiting for confirmation.", Notes(order.Id));
        // One cent over the host's remaining balance is refused by the host itself, so neither a
        // refund row nor a gateway refund is created.
        Assert.Equal("Cannot do partial refund for order.", await RefundAsync(order.Id, order.OrderTotal - 20m + 0.01m));
        Assert.Single(Refunds(order.Id));
        Assert.Single(await GatewayRefundsAsync(), r => (string)r["sessionId"] == session);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 20m), (order.PaymentStatus, order.RefundedAmount));
    }

    [Fact]
    public async Task The_rest_is_the_registered_amount_minus_requested_and_completed_refunds()
    {
        await _host.ConfigureAsync();
        var (order, session) = await OrderAsync();
        var total = Minor(order.OrderTotal);
        foreach (var amount in new[] { 30m, 40m })
            await RefundAsync(order.Id, amount);
        await OperatorAsync($"refunds/{Refunds(order.Id)[1].Uuid}/reject");
        //30.00 is still pending: the rest is the payment less 30.00, although the host counts the rejected 40.00 as refunded
        Assert.Equal("", await RefundAsync(order.Id, order.OrderTotal - 70m));
        var rest = Refunds(order.Id)[2];
        // The stored amount is the registered total less 3000, so only the pending 30.00 is kept
        // back from the rest and the rejected 40.00 is not.
        Assert.Equal((session, total - 3000, Requested), (rest.SessionId, rest.Amount, rest.Status));
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
    }

    [Fact]
    public async Task Eur_payment_refunds_convert_at_the_orders_currency_rate()
    {
        await _host.ConfigureAsync(("SupportMultiCurrency", "true"));
        var (order, session) = await OrderAsync(eur: true);
        Assert.Equal(("EUR", 0.23m), (order.CustomerCurrencyCode, order.CurrencyRate));
        // At a rate of 0.23, the 10.00 PLN request becomes 2.30 EUR, stored as 230 minor units in
        // EUR with AmountPrimary 10.
        Assert.Equal("", await RefundAsync(order.Id, 10m));
        var requested = Assert.Single(Refunds(order.Id));
        Assert.Equal((230L, "EUR", 10m), (requested.Amount, requested.Currency, requested.AmountPrimary));
        var atGateway = await GatewayRefundStateAsync(requested.Uuid);
        Assert.Equal((230L, "EUR"), ((long)atGateway["amount"], (string)atGateway["currency"]));
        // A refund of 230 EUR minor units made at the gateway alone converts back at the same rate
        // to 10.00 PLN, so the host's refunded amount becomes 20.00: 10.00 from the admin and
        // 10.00 from the gateway.
        var uuid = await GatewayRefundAsync(session, 230);
        var registered = Assert.Single(Refunds(order.Id), r => r.Uuid == uuid);
        Assert.Equal((230L, "EUR", 10m, Completed), (registered.Amount, registered.Currency, registered.AmountPrimary, registered.Status));
        Assert.Equal(20m, order.RefundedAmount);
        //all of a payment refunded at the gateway alone refunds the order, though 11.50 EUR converts back to 50.00 PLN of 49.99
        var (mug, mugSession) = await OrderAsync(eur: true, product: 1);
        await GatewayRefundAsync(mugSession, 1150);
        Assert.Equal((PaymentStatus.Refunded, 49.99m), (mug.PaymentStatus, mug.RefundedAmount));
    }

    [Fact]
    public async Task Operator_completing_and_rejecting_requested_refunds_settles_their_rows_without_refunding_the_order_again()
    {
        await _host.ConfigureAsync();
        var (order, _) = await OrderAsync();
        foreach (var amount in new[] { 10m, 20m })
            await RefundAsync(order.Id, amount);
        var (ten, twenty) = (Refunds(order.Id)[0], Refunds(order.Id)[1]);
        // The notified field is the HTTP status with which the plug-in answered the sandbox's
        // notification.
        Assert.Equal(200, (int)(await OperatorAsync($"refunds/{ten.Uuid}/complete"))["notified"]!);
        Assert.Equal(200, (int)(await OperatorAsync($"refunds/{twenty.Uuid}/reject"))["notified"]!);
        Assert.Equal(new[] { Completed, Rejected }, Refunds(order.Id).Select(r => r.Status));
        Assert.Contains($"Przelewy24 - zwrot {ten.Uuid} w kwocie 10.00 PLN został zatwierdzony przez Przelewy24.", Notes(order.Id));
        Assert.Contains(Notes(order.Id), n => n.StartsWith($"Przelewy24 - zwrot {twenty.Uuid} w kwocie 20.00 PLN został odrzucony przez Przelewy24"));
        // Both amounts were booked by the host at request time, so completing one and rejecting
        // the other leaves RefundedAmount at 30.00 and adds no marked-as-refunded note.
        Assert.Equal((PaymentStatus.PartiallyRefunded, 30m), (order.PaymentStatus, order.RefundedAmount));
        Assert.DoesNotContain(Notes(order.Id), n => Regex.IsMatch(n, "marked as (partially )?refunded"));
    }

    [Fact]
    public async Task Refund_notification_that_fails_on_a_locked_database_is_answered_500_and_the_refund_stays_requested()
    {
        await _host.ConfigureAsync();
        var (order, _) = await OrderAsync();
        await RefundAsync(order.Id, 10m);
        var uuid = Refunds(order.Id)[0].Uuid;
        using (_host.LockDatabase())
            Assert.Equal(500, (int)(await OperatorAsync($"refunds/{uuid}/complete"))["notified"]!);
        Assert.Equal(Requested, Assert.Single(Refunds(order.Id)).Status);
    }

    [Fact]
    public async Task Refund_made_at_the_gateway_alone_is_registered_once_and_a_wrongly_signed_notification_is_refused()
    {
        await _host.ConfigureAsync();
        var (order, session) = await OrderAsync();
        var uuid = await GatewayRefundAsync(session, 5000);
        var row = Assert.Single(Refunds(order.Id));
        // A gateway-only refund of 5000 minor units is stored directly as Completed with 50.00 in
        // the primary currency, and the host books it as a partial refund once.
        Assert.Equal((uuid, session, 5000L, 50m, Completed), (row.Uuid, row.SessionId, row.Amount, row.AmountPrimary, row.Status));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 50m), (order.PaymentStatus, order.RefundedAmount));
        Assert.Single(Notes(order.Id), n => n.StartsWith("Order has been marked as partially refunded"));

        //the same notification again (signed as the gateway signs it) changes nothing
        var state = await GatewayRefundStateAsync(uuid);
        // Builds a notification body. The sign is the lowercase hex SHA-384 of the compact JSON of
        // the signed fields, crc included, in the order they were added. The body itself carries
        // those fields without crc, plus requestId and status. Changing the merchant id or the crc
        // therefore yields a sign that does not match the plug-in's own.
        JObject Body(long merchantId, string crc)
        {
            var signed = new JObject { ["merchantId"] = merchantId, ["orderId"] = state["orderId"], ["refundsUuid"] = uuid, ["sessionId"] = session, ["amount"] = 5000, ["currency"] = "PLN", ["timestamp"] = 1700000000, ["crc"] = crc };
            var body = new JObject(signed.Properties().Where(p => p.Name != "crc")) { ["requestId"] = state["requestId"], ["status"] = 0 };
            body["sign"] = Convert.ToHexString(SHA384.HashData(Encoding.UTF8.GetBytes(signed.ToString(Formatting.None)))).ToLowerInvariant();
            return body;
        }
        async Task<int> PostAsync(JObject body) => (int)(await _host.Browser().PostAsync("/Plugins/PaymentPrzelewy24/RefundNotification", new StringContent(body.ToString()))).StatusCode;
        var notes = Notes(order.Id).Count;
        // A correctly signed repeat of an already registered refund is answered 200, but it adds
        // no row, no note and no refunded amount.
        Assert.Equal(200, await PostAsync(Body(100001, HostFactory.CrcKey)));
        Assert.Single(Refunds(order.Id));
        Assert.Equal((50m, notes), (order.RefundedAmount, Notes(order.Id).Count));
        // A sign made with a different crc key, or for a different merchant id, is answered 400.
        Assert.Equal(400, await PostAsync(Body(100001, "another-crc")));
        Assert.Equal(400, await PostAsync(Body(100002, HostFactory.CrcKey)));

        //a refund of the whole payment at the gateway marks a paid order refunded
        var (paid, paidSession) = await OrderAsync();
        // Refunding the whole order total in minor units at the gateway moves the order to
        // Refunded.
        await GatewayRefundAsync(paidSession, Minor(paid.OrderTotal));
        Assert.Equal((PaymentStatus.Refunded, paid.OrderTotal), (paid.PaymentStatus, paid.RefundedAmount));
        Assert.Contains(Notes(paid.Id), n => n.StartsWith("Order has been marked as refunded"));
    }

    [Fact]
    public async Task Gateway_refund_over_the_hosts_balance_is_noted_and_the_plugin_refuses_more_than_the_payment_has_left()
    {
        await _host.ConfigureAsync();
        var (order, session) = await OrderAsync();
        await RefundAsync(order.Id, 100m);
        await OperatorAsync($"refunds/{Refunds(order.Id)[0].Uuid}/reject");
        //the host still counts the rejected 100.00: it cannot book 200.00 refunded at the gateway
        await GatewayRefundAsync(session, 20000);
        Assert.Equal(Completed, Refunds(order.Id)[1].Status);
        // The gateway refund of 20000 minor units is stored as Completed and noted, but the host's
        // refunded amount stays at the rejected 100.00.
        Assert.Contains(Notes(order.Id), n => n.StartsWith($"Przelewy24 refund registered, sessionId={session}, amount=200.00 PLN, order payment status=PartiallyRefunded"));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 100m), (order.PaymentStatus, order.RefundedAmount));

        //the host allows 100.00 of its 164.00 balance, the payment has 64.00 left
        Assert.Equal($"Invalid refund amount 100.00 PLN. The amount still refundable is 64.00 PLN (sessionId: {session}).", await RefundAsync(order.Id, 100m));
        Assert.Equal(2, Refunds(order.Id).Count);
    }

    [Fact]
    public async Task Reconciliation_confirms_a_payment_whose_notification_never_came()
    {
        await _host.ConfigureAsync();
        var (order, session) = await OrderAsync(notify: false);
        // The payment was made without a notification, and its transaction is backdated 20 minutes
        // so the task checks it at the gateway.
        Backdate("ZENDATRA_Przelewy24Transaction", "SessionId", session, 20);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        await RunReconciliationAsync();
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // After reconciliation the order is Paid and the transaction row holds StatusId 10.
        Assert.Equal(10, TransactionStatus(session));
    }

    [Fact]
    public async Task Reconciliation_expires_old_unpaid_rejects_declined_and_leaves_young_payments_alone()
    {
        // With a TimeLimit of 15, the test expects the abandoned payment backdated 120 minutes to
        // get StatusId 40. The one backdated 20 minutes stays at 0, the declined one gets 20, and
        // the fresh paid one, not backdated, stays 0 with its order Pending.
        await _host.ConfigureAsync(("TimeLimit", "15"));
        var (_, old) = await OrderAsync("abandon");
        var (_, waiting) = await OrderAsync("abandon");
        var (_, declined) = await OrderAsync("decline");
        var (young, paidNow) = await OrderAsync(notify: false);
        foreach (var (session, minutes) in new[] { (old, 120), (waiting, 20), (declined, 20) })
            Backdate("ZENDATRA_Przelewy24Transaction", "SessionId", session, minutes);
        await RunReconciliationAsync();

        Assert.Equal((40, 0, 20, 0), (TransactionStatus(old), TransactionStatus(waiting), TransactionStatus(declined), TransactionStatus(paidNow)));
        Assert.Equal(PaymentStatus.Pending, young.PaymentStatus);
    }

    [Fact]
    public async Task Reconciliation_settles_requested_refunds_from_the_gateways_list_once_they_are_old_enough()
    {
        await _host.ConfigureAsync();
        var (order, _) = await OrderAsync();
        foreach (var amount in new[] { 10m, 20m, 30m })
            await RefundAsync(order.Id, amount);
        var refunds = Refunds(order.Id);
        //settled at the gateway without a notification; the third is too young for the task
        foreach (var (refund, action) in refunds.Zip(new[] { "complete", "reject", "complete" }))
            await OperatorAsync($"refunds/{refund.Uuid}/{action}?notify=0");
        // Only the first two refunds are backdated 60 minutes; the third keeps its current
        // creation time and stays Requested.
        refunds.Take(2).ToList().ForEach(refund => Backdate("ZENDATRA_Przelewy24Refund", "RefundsUuid", refund.Uuid, 60));
        await RunReconciliationAsync();
        Assert.Equal(new[] { Completed, Rejected, Requested }, Refunds(order.Id).Select(r => r.Status));
        Assert.Contains($"Przelewy24 - zwrot {refunds[0].Uuid} w kwocie 10.00 PLN został zatwierdzony przez Przelewy24.", Notes(order.Id));
        Assert.Contains(Notes(order.Id), n => n.StartsWith($"Przelewy24 - zwrot {refunds[1].Uuid} w kwocie 20.00 PLN został odrzucony"));
        // A refund settled by the task records that fact in its Message.
        Assert.Contains("reconciliation", Refunds(order.Id)[0].Message);
    }

    [Fact]
    public async Task Reconciliation_task_does_nothing_when_the_plugin_is_uninstalled()
    {
        var admin = await _host.ConfigureAsync();
        await admin.PostAsync("/Admin/Plugin/Uninstall?systemName=Payments.Przelewy24", null);
        // Counts error log entries before running the task, so the test can show the run adds
        // none.
        var errors = _host.Data.Logs.Where(l => l.LogLevel == LogLevel.Error).Count;
        using (var scope = _host.Services.CreateScope())
            await ActivatorUtilities.CreateInstance<Przelewy24ReconciliationTask>(scope.ServiceProvider).ExecuteAsync();
        Assert.Equal(errors, _host.Data.Logs.Where(l => l.LogLevel == LogLevel.Error).Count);
        // Installs the plug-in again, because the shared fixture's later tests expect it to be
        // installed.
        await _host.InstallAsync();
    }
}
