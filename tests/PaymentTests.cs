/*
 * Exercises the payment flow end to end: seeded customers fill carts, checkout or StartPayment
 * registers a transaction at the gateway served under /p24sandbox, and the tests then pay, notify
 * or return. Each payment is checked from three sides: the plug-in's transaction row read straight
 * from SQLite, the gateway's own state from its operator endpoint, and the shop's orders and notes
 * through HostData. Each test calls ConfigureAsync first, which posts the full defaults plus its
 * overrides, so it does not depend on what an earlier test in the same fixture saved. Nested
 * classes get their own host factories for a locked database or a faked client address.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace Przelewy24.Tests;

/// <summary>Payment info, payment with the order before or after it, notifications and the customer's return.</summary>
public class PaymentTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _host;

    public PaymentTests(HostFactory host) => _host = host;

    // ---- helpers ----

    /// <summary>A seeded customer shopping in the given currency with the given products in the cart.</summary>
    private static async Task<HttpClient> CustomerAsync(HostFactory host, int id, string currency, params int[] products)
    {
        // The currency is set after the cart is filled; it only changes the charge when
        // SupportMultiCurrency is on, as the EUR tests show.
        var browser = await host.CustomerWithCartAsync(id, products);
        await browser.GetAsync($"/Shop/SetCurrency/{currency}");
        return browser;
    }

    /// <summary>
    /// The answer is JSON carrying either redirectUrl or error; method 181 is the same default as
    /// CheckoutBeforePaymentAsync uses.
    /// </summary>
    private static async Task<JObject> StartPaymentAsync(HttpClient customer, bool termsAccepted = true) =>
        JObject.Parse(await HostFactory.PostFormAsync(customer, "/Plugins/PaymentPrzelewy24/StartPayment",
            ("method", "181"), ("regulationAccept", "false"), ("termsAccepted", termsAccepted ? "true" : "false")));

    /// <summary>
    /// Takes the hex token at the very end of redirectUrl; when the answer holds an error or a url
    /// that is not a payment page, such as /cart, the match fails and no token is found.
    /// </summary>
    private static async Task<string> StartPaymentTokenAsync(HttpClient customer) =>
        Regex.Match((string)(await StartPaymentAsync(customer))["redirectUrl"] ?? "", "trnRequest/([0-9A-F]+)$").Groups[1].Value;

    /// <summary>The plug-in's transaction rows matching the condition, oldest first.</summary>
    private static List<Dictionary<string, object>> Transactions(HostFactory host, string where)
    {
        using var connection = new SqliteConnection($"Data Source={host.DatabaseFile};Pooling=False");
        connection.Open();
        // ORDER BY Id gives insertion order, which Transactions(...).Last() relies on to pick the
        // newest row.
        using var command = new SqliteCommand($"SELECT * FROM ZENDATRA_Przelewy24Transaction WHERE {where} ORDER BY Id", connection);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
        return rows;
    }

    /// <summary>
    /// Assert.Single makes a missing or duplicated token fail right here rather than in a later
    /// assertion.
    /// </summary>
    private static Dictionary<string, object> Transaction(HostFactory host, string token) => Assert.Single(Transactions(host, $"Token = '{token}'"));

    /// <summary>
    /// Rebuilds the GUID from the stored bytes so it can be compared with Order.OrderGuid.
    /// </summary>
    private static Guid OrderGuid(Dictionary<string, object> row) => new((byte[])row["OrderGuid"]);

    /// <summary>
    /// Reads the gateway's whole state and picks the transaction with this session id; Single fails
    /// if the gateway holds it zero times or more than once.
    /// </summary>
    private static async Task<JObject> GatewayAsync(HostFactory host, string sessionId) =>
        (JObject)JObject.Parse(await host.Browser().GetStringAsync("/p24sandbox/operator/state"))["transactions"]!
            .Single(t => (string)t["sessionId"] == sessionId);

    /// <summary>
    /// The gateway's state is keyed by session id, so the token is first mapped to the row's
    /// SessionId.
    /// </summary>
    private static async Task<JObject> GatewayOfTokenAsync(HostFactory host, string token) =>
        await GatewayAsync(host, (string)Transaction(host, token)["SessionId"]);

    /// <summary>A payment notification of the gateway's transaction, validly signed with the account's CRC key.</summary>
    private static JObject Notification(JObject gateway, long? amount = null, int posId = 100001)
    {
        // Without an amount the notification reports what the gateway registered; passing one
        // fakes a different paid amount with everything else unchanged.
        var paid = amount ?? (long)gateway["amount"];
        // JObject keeps insertion order and ToString(Formatting.None) writes the fields as added,
        // so the hash depends on this exact order; reordering the initializer changes the sign.
        var body = new JObject
        {
            ["sessionId"] = gateway["sessionId"], ["orderId"] = gateway["orderId"], ["amount"] = paid, ["originAmount"] = paid,
            ["currency"] = gateway["currency"], ["orderIdOrigin"] = gateway["orderId"], ["methodId"] = gateway["methodId"],
            ["statement"] = gateway["statement"], ["merchantId"] = 100001, ["crc"] = HostFactory.CrcKey
        };
        // The sign is the lowercase hex SHA-384 of the compact JSON, with crc included as the last
        // field.
        var sign = Convert.ToHexStringLower(SHA384.HashData(Encoding.UTF8.GetBytes(body.ToString(Formatting.None))));
        // crc is only hashed, never sent; posId and sign are added after hashing, so posId lies
        // outside the signature and a body with a foreign posId still carries a valid sign.
        body.Remove("crc");
        body["posId"] = posId;
        body["sign"] = sign;
        return body;
    }

    private static async Task<int> NotifyAsync(HostFactory host, JObject body, string clientIp = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/Plugins/PaymentPrzelewy24/Notification")
            { Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json") };
        // The header only takes effect in hosts that register ClientIpFilter, which replaces the
        // connection's address with it.
        if (clientIp != null)
            request.Headers.Add(ClientIpFilter.Header, clientIp);
        // A new Browser for each call, so no customer cookies travel with the notification.
        return (int)(await host.Browser().SendAsync(request)).StatusCode;
    }

    private Order LastOrder(int customerId) => _host.Data.Orders.Where(o => o.CustomerId == customerId).Last();

    /// <summary>
    /// Finds the order by the GUID stored with the transaction, which also works in mode 2, where
    /// the row's OrderId stays 0 until the order exists.
    /// </summary>
    private Order OrderOf(Dictionary<string, object> row) => Assert.Single(_host.Data.Orders.Where(o => o.OrderGuid == OrderGuid(row)));

    private List<string> Notes(int orderId) => _host.Data.OrderNotes.Where(n => n.OrderId == orderId).Select(n => n.Note).ToList();

    // ---- payment info ----

    [Fact]
    public async Task Payment_info_shows_the_tip_the_regulation_and_the_methods_for_the_cart_amount()
    {
        // ShowPaymentMethods lists the methods the gateway offers for the cart amount;
        // AcceptP24TermsInStore adds the regulation checkbox.
        await _host.ConfigureAsync(("ShowPaymentMethods", "true"), ("AcceptP24TermsInStore", "true"));
        var cheap = await (await CustomerAsync(_host, 1, "PLN", 3)).GetStringAsync("/Shop/PaymentInfo");
        Assert.Contains("After you confirm the order you will be redirected to Przelewy24 to pay.", cheap);
        Assert.Contains("<input type=\"checkbox\" name=\"p24_regulation_accept\" value=\"true\" />", cheap);
        Assert.Contains("name=\"p24_method\" value=\"181\"", cheap);
        Assert.DoesNotContain("name=\"p24_method\" value=\"227\"", cheap); //PayPo from 40 PLN only
        Assert.DoesNotContain("id=\"p24-pay\"", cheap);
        // Product 1 costs 49.99 PLN, above the 40 PLN threshold, so method 227 now appears.
        var dearer = await (await CustomerAsync(_host, 1, "PLN", 1)).GetStringAsync("/Shop/PaymentInfo");
        Assert.Contains("name=\"p24_method\" value=\"227\"", dearer);
        // ConfigureAsync with no overrides restores the defaults, turning both options off for the
        // plain page.
        await _host.ConfigureAsync();
        var plain = await (await CustomerAsync(_host, 1, "PLN", 1)).GetStringAsync("/Shop/PaymentInfo");
        Assert.DoesNotContain("p24_method", plain);
        Assert.DoesNotContain("p24_regulation_accept", plain);
    }

    [Fact]
    public async Task Payment_info_after_payment_shows_the_pay_button_or_the_cart_warnings()
    {
        // Mode 2 swaps the redirection tip for a Pay button that posts to StartPayment, with its
        // own terms checkbox.
        await _host.ConfigureAsync(("CreateOrderModeId", "2"));
        var page = await (await CustomerAsync(_host, 1, "PLN", 1)).GetStringAsync("/Shop/PaymentInfo");
        Assert.Contains("<button type=\"button\" id=\"p24-pay\" data-url=\"http://localhost/Plugins/PaymentPrzelewy24/StartPayment\">Pay</button>", page);
        Assert.Contains("id=\"p24-terms-accepted\"", page);
        // A guest with no billing address gets the cart warnings instead of the button.
        var guest = _host.Browser();
        await guest.GetAsync("/Shop/AddToCart/1");
        var guestPage = await guest.GetStringAsync("/Shop/PaymentInfo");
        Assert.Contains("<li>Enter your billing address.</li>", guestPage);
        Assert.DoesNotContain("id=\"p24-pay\"", guestPage);
    }

    [Fact]
    public async Task Order_total_includes_the_fixed_or_percentage_payment_fee()
    {
        async Task<string> TotalAsync(int product)
        {
            var customer = await CustomerAsync(_host, 1, "PLN", product);
            await customer.GetAsync("/Shop/PaymentInfo");
            return Regex.Match(await customer.GetStringAsync("/cart"), "<strong id=\"order-total\">([^<]*)</strong>").Groups[1].Value;
        }
        await _host.ConfigureAsync(("AdditionalFee", "5"));
        // 49.99 for product 1 plus the fixed fee of 5 gives 54.99.
        Assert.Equal("54.99", await TotalAsync(1));
        // With the percentage on, 10% of the 249.00 of items is 24.90, and 249.00 + 15.00 + 24.90
        // = 288.90; shipping is outside the percentage base.
        await _host.ConfigureAsync(("AdditionalFee", "10"), ("AdditionalFeePercentage", "true"));
        Assert.Equal("288.90", await TotalAsync(2)); //249.00 + 15.00 shipping + 10% of the items
    }

    [Fact]
    public async Task Payment_methods_come_back_once_the_gateway_answers_again()
    {
        // A wrong API key makes the method lookup fail, and the page then shows no method list
        // rather than an error.
        await _host.ConfigureAsync(("ShowPaymentMethods", "true"), ("ApiKey", "wrong-key"));
        var customer = await CustomerAsync(_host, 1, "PLN", 2, 3);
        Assert.DoesNotContain("p24_method", await customer.GetStringAsync("/Shop/PaymentInfo"));
        // With the key restored, the same customer and cart see the methods on the next page load,
        // so the failed lookup is not kept.
        await _host.ConfigureAsync(("ShowPaymentMethods", "true"));
        Assert.Contains("name=\"p24_method\" value=\"181\"", await customer.GetStringAsync("/Shop/PaymentInfo"));
    }

    /// <summary>
    /// xUnit creates class fixtures per test class, so this class gets its own HostFactory and a
    /// fresh database where the plug-in is installed but never configured.
    /// </summary>
    public class Unconfigured(HostFactory host) : IClassFixture<HostFactory>
    {
        [Fact]
        public async Task Without_credentials_payment_info_warns_and_StartPayment_refuses()
        {
            await host.InstallAsync();
            var customer = await CustomerAsync(host, 1, "PLN", 1);
            var page = await customer.GetStringAsync("/Shop/PaymentInfo");
            Assert.Contains("<li>Przelewy24 is not configured yet: the merchant ID, CRC key and API key are missing.</li>", page);
            Assert.DoesNotContain("p24-redirection-tip", page);
            // Mode 2 is needed because in mode 0 StartPayment only answers /cart; a zero merchant
            // ID and empty keys count as not configured.
            await host.ConfigureAsync(("CreateOrderModeId", "2"), ("MerchantId", "0"), ("CrcKey", ""), ("ApiKey", ""));
            Assert.Equal("Przelewy24 payments are not configured.", (string)(await StartPaymentAsync(customer))["error"]);
            // The refusal comes before anything is written; 1 = 1 selects every row.
            Assert.Empty(Transactions(host, "1 = 1"));
        }
    }

    // ---- order before the payment, order after the payment ----

    [Fact]
    public async Task Checkout_before_payment_registers_the_order_and_its_cart_at_the_gateway()
    {
        // SendCart makes the registration carry the cart lines checked below.
        await _host.ConfigureAsync(("SendCart", "true"));
        var (token, location) = await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(_host, 1, "PLN", 1, 2));
        // The payment page url names the public sandbox host, while PayAtGatewayAsync reaches the
        // same token under /p24sandbox on the test server.
        Assert.Equal($"https://sandbox.przelewy24.pl/trnRequest/{token}", location);
        var (order, row) = (LastOrder(1), Transaction(_host, token));
        // In mode 0 the row is tied to the order at once, and its StatusId stays 0 until a
        // notification arrives.
        Assert.Equal(((long)order.Id, order.OrderGuid, 0L), ((long)row["OrderId"], OrderGuid(row), (long)row["StatusId"]));
        var gateway = await GatewayAsync(_host, (string)row["SessionId"]);
        // Amounts go in the smallest unit: 49.99 + 249.00 + 15.00 shipping = 313.99 PLN, sent as
        // 31399.
        Assert.Equal((31399L, "PLN", 181), ((long)gateway["amount"], (string)gateway["currency"], (int)gateway["method"]));
        // Shipping is sent as a cart line of its own, priced 1500.
        Assert.Equal(new[] { "Coffee mug 1 4999", "Travel backpack 1 24900", "Shipping 1 1500" },
            gateway["cart"]!.Select(line => $"{line["name"]} {line["quantity"]} {line["price"]}"));
        Assert.Contains(Notes(order.Id), note => note.StartsWith($"Przelewy24 transaction prepared. SessionId: {row["SessionId"]}, amount: "));
    }

    [Fact]
    public async Task StartPayment_registers_the_cart_and_reuses_its_order_guid_while_the_cart_is_unchanged()
    {
        await _host.ConfigureAsync(("CreateOrderModeId", "2"));
        var customer = await CustomerAsync(_host, 1, "PLN", 1);
        Assert.Matches("^https://sandbox.przelewy24.pl/trnRequest/[0-9A-F]+$", (string)(await StartPaymentAsync(customer))["redirectUrl"]);
        // Last() is the newest row because Transactions orders by Id.
        var one = Transactions(_host, "CustomerId = 1").Last();
        var two = Transaction(_host, await StartPaymentTokenAsync(customer));
        // The cart is unchanged, so the order GUID is reused, yet every start gets a new session
        // id and therefore a new gateway transaction.
        Assert.Equal(OrderGuid(one), OrderGuid(two));
        Assert.NotEqual(one["SessionId"], two["SessionId"]);
        // In mode 2 no order exists yet, so OrderId is 0; 4999 is product 1 alone.
        Assert.Equal((2L, 0L, 4999L), ((long)two["ModeId"], (long)two["OrderId"], (long)two["Amount"]));
        Assert.Equal(4999L, (long)(await GatewayAsync(_host, (string)two["SessionId"]))["amount"]);
        // Registering the payment must not create an order with that GUID.
        Assert.Empty(_host.Data.Orders.Where(o => o.OrderGuid == OrderGuid(one)));
        // Adding a product changes the cart, and StartPayment then uses a new order GUID.
        await customer.GetAsync("/Shop/AddToCart/3");
        Assert.NotEqual(OrderGuid(one), OrderGuid(Transaction(_host, await StartPaymentTokenAsync(customer))));
    }

    [Fact]
    public async Task StartPayment_sends_an_empty_cart_or_the_BeforePayment_mode_back_and_refuses_unaccepted_terms()
    {
        await _host.ConfigureAsync(("CreateOrderModeId", "2"));
        // Customer 2 is given no products, so the cart is empty.
        var customer = await CustomerAsync(_host, 2, "PLN");
        var before = Transactions(_host, "CustomerId = 2").Count;
        // An empty cart is answered with a redirect back to /cart, not an error.
        Assert.Equal("/cart", (string)(await StartPaymentAsync(customer))["redirectUrl"]);
        await customer.GetAsync("/Shop/AddToCart/1");
        // With an item in the cart, unaccepted terms give an error text instead of a redirect.
        Assert.Equal("Please accept the terms of service.", (string)(await StartPaymentAsync(customer, termsAccepted: false))["error"]);
        // Back in mode 0, StartPayment sends the browser to /cart even with a full cart.
        await _host.ConfigureAsync();
        Assert.Equal("/cart", (string)(await StartPaymentAsync(customer))["redirectUrl"]);
        // None of the three calls wrote a transaction row.
        Assert.Equal(before, Transactions(_host, "CustomerId = 2").Count);
    }

    // ---- notification, return ----

    [Fact]
    public async Task Paid_order_before_payment_is_marked_paid_once_and_the_return_leads_to_it()
    {
        await _host.ConfigureAsync(); //no multi-currency: a customer shopping in EUR pays in PLN
        var customer = await CustomerAsync(_host, 2, "EUR", 2);
        var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(customer);
        var back = await _host.PayAtGatewayAsync(token);
        var (order, row) = (LastOrder(2), Transaction(_host, token));
        var gateway = await GatewayAsync(_host, (string)row["SessionId"]);
        // 26400 is 249.00 + 15.00 shipping for product 2, charged in PLN although the customer
        // shops in EUR.
        Assert.Equal((26400L, "PLN", 2), ((long)gateway["amount"], (string)gateway["currency"], (int)gateway["status"]));
        Assert.Equal((10L, (long)gateway["orderId"]), ((long)row["StatusId"], (long)row["P24OrderId"]));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // Exactly one note names both the gateway's statement and the session id.
        Assert.Single(Notes(order.Id), note => note.Contains((string)gateway["statement"]) && note.Contains((string)row["SessionId"]));
        // Following the return url with the paying customer's cookies leads to the completed-order
        // page.
        var returned = await customer.GetAsync(back);
        Assert.Equal((HttpStatusCode.Redirect, $"/checkout/completed/{order.Id}"), (returned.StatusCode, returned.Headers.Location?.ToString()));
        // Another customer following the same url gets a confirmation with no link to the order
        // details.
        var elsewhere = await (await CustomerAsync(_host, 1, "PLN")).GetStringAsync(back);
        Assert.Contains($"<li>Order #{order.CustomOrderNumber} has been paid. Thank you.</li>", elsewhere);
        Assert.DoesNotContain("/orderdetails/", elsewhere);
        //the same signed notification again changes nothing
        var orders = _host.Data.Orders.All().Count;
        // The repeated notification is still answered 200, yet it creates no order and adds
        // neither a second payment note nor a second paid note.
        Assert.Equal(200, await NotifyAsync(_host, Notification(gateway)));
        Assert.Equal(orders, _host.Data.Orders.All().Count);
        Assert.Single(Notes(order.Id), note => note.Contains((string)gateway["statement"]));
        Assert.Single(Notes(order.Id), note => note == "Order has been marked as paid");
        // For an order that is already paid, RedirectHandler reports it as handled rather than
        // starting another payment.
        var handled = WebUtility.HtmlDecode(await customer.GetStringAsync($"/Plugins/PaymentPrzelewy24/RedirectHandler?orderId={order.Id}"));
        Assert.Contains($"Order #{order.CustomOrderNumber} has already been handled (payment status: ", handled);
    }

    [Fact]
    public async Task Orders_paid_at_the_same_moment_are_all_confirmed()
    {
        await _host.ConfigureAsync();
        var tokens = new List<string>();
        // Two orders come from the same customer, so overlapping confirmations for one customer
        // are covered too.
        foreach (var customerId in new[] { 1, 1, 2 })
            tokens.Add((await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(_host, customerId, "PLN", 1))).Token);
        // All three payments run in parallel, so their notifications reach the plug-in at the same
        // time; each order must still end up Paid.
        await Task.WhenAll(tokens.Select(token => _host.PayAtGatewayAsync(token)));
        Assert.All(tokens, token => Assert.Equal(PaymentStatus.Paid, OrderOf(Transaction(_host, token)).PaymentStatus));
    }

    [Fact]
    public async Task Paid_cart_after_payment_becomes_a_paid_order_charged_in_the_customers_currency()
    {
        // SupportMultiCurrency makes the charge use the customer's currency.
        await _host.ConfigureAsync(("CreateOrderModeId", "2"), ("SupportMultiCurrency", "true"));
        var token = await StartPaymentTokenAsync(await CustomerAsync(_host, 2, "EUR", 1));
        await _host.PayAtGatewayAsync(token);
        var row = Transaction(_host, token);
        var gateway = await GatewayAsync(_host, (string)row["SessionId"]);
        Assert.Equal((1150L, "EUR", 2), ((long)gateway["amount"], (string)gateway["currency"], (int)gateway["status"])); //49.99 PLN at 0.23
        var order = OrderOf(row);
        // The order keeps its total in the primary currency, 49.99, and records EUR as the
        // customer's currency.
        Assert.Equal((PaymentStatus.Paid, 49.99m, "EUR"), (order.PaymentStatus, order.OrderTotal, order.CustomerCurrencyCode));
        // In mode 2 the row's OrderId is filled in only once the paid cart becomes an order.
        Assert.Equal((10L, (long)order.Id), ((long)row["StatusId"], (long)row["OrderId"]));
        Assert.Single(Notes(order.Id), note => note.Contains((string)gateway["statement"]));
        // Placing the order empties customer 2's cart.
        Assert.Empty(_host.Data.CartItems.Where(item => item.CustomerId == 2));
    }

    [Fact]
    public async Task Notification_with_a_wrong_sign_or_a_foreign_pos_is_refused()
    {
        await _host.ConfigureAsync();
        var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(_host, 1, "PLN", 1));
        // notify: false stops the gateway from notifying, so only the notifications built here
        // reach the plug-in.
        await _host.PayAtGatewayAsync(token, notify: false);
        var gateway = await GatewayOfTokenAsync(_host, token);
        var forged = Notification(gateway);
        // The sign comes from a notification for an amount of 1, so it does not match this body's
        // fields.
        forged["sign"] = Notification(gateway, amount: 1)["sign"];
        Assert.Equal(400, await NotifyAsync(_host, forged));
        // posId is outside the signed fields, so this sign is valid and only the posId check can
        // refuse the body.
        Assert.Equal(400, await NotifyAsync(_host, Notification(gateway, posId: 100002)));
        Assert.Equal(0L, Transaction(_host, token)["StatusId"]);
        Assert.Equal(PaymentStatus.Pending, LastOrder(1).PaymentStatus);
        // The gateway transaction keeps status 1: the refused notifications led to no verification
        // at the gateway.
        Assert.Equal(1, (int)(await GatewayOfTokenAsync(_host, token))["status"]);
    }

    [Fact]
    public async Task Return_without_payment_waits_until_the_attempts_run_out_and_unknown_orders_are_not_found()
    {
        await _host.ConfigureAsync();
        var customer = await CustomerAsync(_host, 1, "PLN", 1);
        var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(customer);
        // abandon leaves the payment open at the gateway, so the return finds no result yet.
        var back = await _host.PayAtGatewayAsync(token, "abandon");
        var pending = WebUtility.HtmlDecode(await customer.GetStringAsync(back)); //attempt 0 asks the gateway for ~4.5 s
        Assert.Contains("We are waiting for the result of your payment.", pending);
        // The waiting page refreshes after 3 seconds to the same url with attempt raised by one.
        Assert.Contains($"<meta http-equiv=\"refresh\" content=\"3;url={back}&attempt=1\" />", pending);
        Assert.Contains($"<a href=\"/orderdetails/{LastOrder(1).Id}\">Back to the order</a>", pending);
        // At attempt 20 the attempts have run out: a final message and no further refresh.
        var finished = await customer.GetStringAsync(back + "&attempt=20");
        Assert.Contains("The payment result has not arrived yet. We will let you know by email.", finished);
        Assert.DoesNotContain("http-equiv=\"refresh\"", finished);
        // Another customer sees the waiting text but no link to the order.
        var elsewhere = await (await CustomerAsync(_host, 2, "PLN")).GetStringAsync(back + "&attempt=1");
        Assert.Contains("We are waiting for the result of your payment.", elsewhere);
        Assert.DoesNotContain("/orderdetails/", elsewhere);
        // A known customer GUID with an unknown order GUID finds no transaction.
        var customerGuid = _host.Data.Customers.GetById(1).CustomerGuid;
        Assert.Contains("No Przelewy24 payment was found for this order.",
            await customer.GetStringAsync($"/Plugins/PaymentPrzelewy24/BackFromP24?customerGuid={customerGuid}&orderGuid={Guid.NewGuid()}&attempt=1"));
        var (declinedToken, _) = await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(_host, 1, "PLN", 1));
        // A declined payment is reported as such when the customer returns.
        var declined = await _host.PayAtGatewayAsync(declinedToken, "decline");
        Assert.Contains("<li>The payment was cancelled or declined.</li>", await customer.GetStringAsync(declined + "&attempt=1"));
    }

    [Fact]
    public async Task Return_before_the_notification_confirms_the_payment_and_places_the_order()
    {
        await _host.ConfigureAsync(("CreateOrderModeId", "2"));
        var customer = await CustomerAsync(_host, 1, "PLN", 2);
        var token = await StartPaymentTokenAsync(customer);
        // No notification is sent, so the return itself has to confirm the payment and place the
        // order.
        var back = await _host.PayAtGatewayAsync(token, notify: false);
        var returned = await customer.GetAsync(back + "&attempt=1");
        var row = Transaction(_host, token);
        var order = OrderOf(row);
        Assert.Equal($"/checkout/completed/{order.Id}", returned.Headers.Location?.ToString());
        // 264 is 249.00 + 15.00 shipping for product 2; StatusId 10 matches the rows of the
        // notified payments above.
        Assert.Equal((PaymentStatus.Paid, 264m, 10L), (order.PaymentStatus, order.OrderTotal, (long)row["StatusId"]));
        // Status 2 at the gateway shows that the return verified the transaction.
        Assert.Equal(2, (int)(await GatewayOfTokenAsync(_host, token))["status"]);
    }

    // ---- confirmation rules ----

    [Fact]
    public async Task Notification_with_an_amount_other_than_the_registered_one_rejects_the_transaction_without_verifying()
    {
        await _host.ConfigureAsync();
        var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(_host, 1, "PLN", 1));
        await _host.PayAtGatewayAsync(token, notify: false);
        // 4899 is 1.00 below the registered 4999; the notification is still answered 200, but the
        // row is rejected with a note.
        Assert.Equal(200, await NotifyAsync(_host, Notification(await GatewayOfTokenAsync(_host, token), amount: 4899)));
        var row = Transaction(_host, token);
        Assert.Equal(20L, row["StatusId"]);
        Assert.Contains("the paid amount 48.99 PLN differs from the registered 49.99 PLN", (string)row["Note"]);
        Assert.Equal(PaymentStatus.Pending, LastOrder(1).PaymentStatus);
        // The gateway keeps status 1 because the mismatched transaction is never verified.
        Assert.Equal(1, (int)(await GatewayOfTokenAsync(_host, token))["status"]);
    }

    [Fact]
    public async Task Order_that_cannot_be_placed_after_payment_counts_its_attempts()
    {
        await _host.ConfigureAsync(("CreateOrderModeId", "2"));
        var customer = await CustomerAsync(_host, 1, "PLN", 1);
        var token = await StartPaymentTokenAsync(customer);
        // Clearing the cart after registration leaves nothing to turn into an order when the
        // payment arrives.
        await customer.GetAsync("/Shop/ClearCart");
        await _host.PayAtGatewayAsync(token, notify: false);
        var body = Notification(await GatewayOfTokenAsync(_host, token));
        // The same notification is sent twice; each delivery adds one to OrderAttempts, the status
        // stays 30 and no order appears.
        for (var attempt = 1L; attempt <= 2; attempt++)
        {
            Assert.Equal(200, await NotifyAsync(_host, body));
            var row = Transaction(_host, token);
            Assert.Equal((30L, attempt), ((long)row["StatusId"], (long)row["OrderAttempts"]));
            Assert.Contains("The shopping cart is empty: the order cannot be placed.", (string)row["Note"]);
            Assert.Empty(_host.Data.Orders.Where(o => o.OrderGuid == OrderGuid(row)));
        }
    }

    /// <summary>
    /// A separate fixture class, so the one-second database timeout only applies to this test.
    /// </summary>
    public class BusyDatabase(BusyDatabaseHostFactory host) : IClassFixture<BusyDatabaseHostFactory>
    {
        [Fact]
        public async Task Notification_that_fails_on_a_locked_database_is_answered_500_and_its_repeat_marks_the_order_paid()
        {
            await host.ConfigureAsync();
            var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(host, 1, "PLN", 1));
            var order = host.Data.Orders.Where(o => o.CustomerId == 1).Last();
            // While the exclusive lock is held, the notification sent during the payment fails;
            // the lock is released when the using block ends.
            using (host.LockDatabase())
                await host.PayAtGatewayAsync(token);
            var gateway = await GatewayOfTokenAsync(host, token);
            // The gateway records the 500 it received, which is what makes a repeat worthwhile.
            Assert.Equal(500, (int)gateway["notifyStatusCode"]);
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
            Assert.Equal(200, await NotifyAsync(host, Notification(gateway)));
            // The same Order object read before the payment is checked, so it must show the status
            // written by the repeated notification.
            Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        }
    }

    // ---- notification address check ----

    /// <summary>Test only: sets the request's client address from a header.</summary>
    public class ClientIpFilter : IStartupFilter
    {
        public const string Header = "X-Test-Client-Ip";

        /// <summary>
        /// As a startup filter this runs before the app's own pipeline is built; calling next after
        /// Use puts this middleware first, so the address is set before the plug-in reads it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                // A missing or unparsable header leaves the connection's address unchanged.
                if (IPAddress.TryParse(context.Request.Headers[Header].ToString(), out var address))
                    context.Connection.RemoteIpAddress = address;
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    public class ClientIpHostFactory : HostFactory
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // The filter is added to the test services only in this factory, so only this host
            // honours the header.
            builder.ConfigureTestServices(services => services.AddSingleton<IStartupFilter, ClientIpFilter>());
        }
    }

    public class NotificationAddress(ClientIpHostFactory host) : IClassFixture<ClientIpHostFactory>
    {
        [Fact]
        public async Task With_the_address_check_on_only_a_listed_gateway_address_is_heard()
        {
            // CheckNotificationIp makes the plug-in accept notifications only from listed
            // addresses.
            await host.ConfigureAsync(("CheckNotificationIp", "true"));
            var (token, _) = await HostFactory.CheckoutBeforePaymentAsync(await CustomerAsync(host, 1, "PLN", 1));
            await host.PayAtGatewayAsync(token, notify: false);
            var body = Notification(await GatewayOfTokenAsync(host, token));
            var order = host.Data.Orders.Where(o => o.CustomerId == 1).Last();
            // With no header the request keeps the test server's own address, which is refused, as
            // is the loopback address next.
            Assert.Equal(403, await NotifyAsync(host, body));
            Assert.Equal(403, await NotifyAsync(host, body, "127.0.0.1"));
            // A refused notification leaves the order unpaid.
            Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
            Assert.Equal(200, await NotifyAsync(host, body, "91.216.191.181"));
            Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        }
    }
}
