// Stand-in for the Przelewy24 payment gateway's REST server (an outside server that can't be had here),
// used by the example host. Service registration, endpoint mapping and the merchant API endpoints.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Przelewy24Sandbox;

public static class SandboxExtensions
{
    public const string NotifyClientName = "Przelewy24Sandbox.Notify";

    internal static readonly string[] Currencies = { "PLN", "EUR", "GBP", "CZK" };

    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Formatting = Formatting.None,
    };

    /// <summary>Binds accounts from <paramref name="section"/>, registers the state store and the notification HttpClient.</summary>
    public static IServiceCollection AddPrzelewy24Sandbox(this IServiceCollection services, IConfiguration section)
    {
        services.Configure<SandboxOptions>(section);
        services.AddSingleton<SandboxStore>();
        services.AddHttpClient(NotifyClientName);
        return services;
    }

    /// <summary>Maps the sandbox's REST API, payment page and operator endpoints under <paramref name="prefix"/>.</summary>
    public static IEndpointRouteBuilder MapPrzelewy24Sandbox(this IEndpointRouteBuilder app, string prefix = "/p24sandbox")
    {
        var g = app.MapGroup(prefix ?? "");
        g.MapGet("/testAccess", TestAccess);
        g.MapGet("/payment/methods/{lang}", PaymentMethods);
        g.MapPost("/transaction/register", Register);
        g.MapPut("/transaction/verify", Verify);
        g.MapGet("/transaction/by/sessionId/{sessionId}", BySessionId);
        g.MapPost("/transaction/refund", SandboxRefunds.Refund);
        g.MapGet("/transaction/refund/orderId/{orderId}", SandboxRefunds.RefundList);
        SandboxPages.Map(g);
        return app;
    }

    // ---- shared helpers -------------------------------------------------------------------------

    internal static IResult Json(object value, int status = 200) =>
        Results.Content(JsonConvert.SerializeObject(value, JsonSettings), "application/json", Encoding.UTF8, status);

    internal static IResult Ok(object data, int status = 200) => Json(new { data, responseCode = 0 }, status);

    internal static IResult Error(int code, object error) => Json(new { error, code }, code);

    internal static IResult Unauthorized() => Error(401, "Incorrect authentication");

    internal static async Task<JObject> ReadBody(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        try
        {
            return JsonConvert.DeserializeObject(text) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static async Task<(SandboxAccount Account, JObject Body, IResult Error)> ReadAuthenticated(HttpContext ctx, SandboxStore store)
    {
        var account = store.Authenticate(ctx);
        if (account == null)
            return (null, null, Unauthorized());
        var body = await ReadBody(ctx);
        return body == null ? (account, null, Error(400, "Invalid JSON body")) : (account, body, null);
    }

    internal static string Str(JObject o, string key) =>
        o[key] is JValue { Type: JTokenType.String or JTokenType.Integer or JTokenType.Float } v ? v.ToString(CultureInfo.InvariantCulture) : null;

    internal static long? Long(JObject o, string key) =>
        o[key] is JValue { Type: JTokenType.Integer } v ? Convert.ToInt64(v.Value, CultureInfo.InvariantCulture) : null;

    internal static int? Int(JObject o, string key) => Long(o, key) is long l and >= int.MinValue and <= int.MaxValue ? (int)l : null;

    internal static ILogger Logger(HttpContext ctx) =>
        ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Przelewy24Sandbox");

    /// <summary>POSTs a notification with the named client; answers the HTTP status, or null when the call failed.</summary>
    internal static async Task<int?> Notify(HttpContext ctx, string url, JObject body)
    {
        var log = Logger(ctx);
        try
        {
            var client = ctx.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient(NotifyClientName);
            using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(url, content);
            log.LogInformation("P24 sandbox notification to {Url} answered {Status}", url, (int)response.StatusCode);
            return (int)response.StatusCode;
        }
        catch (Exception exc)
        {
            log.LogWarning(exc, "P24 sandbox notification to {Url} failed", url);
            return null;
        }
    }

    // ---- merchant API ---------------------------------------------------------------------------

    private static IResult TestAccess(HttpContext ctx, SandboxStore store) =>
        store.Authenticate(ctx) == null ? Unauthorized() : Json(new { data = true, error = "" });

    private static IResult PaymentMethods(HttpContext ctx, SandboxStore store, string lang)
    {
        if (store.Authenticate(ctx) == null)
            return Unauthorized();
        if (lang != "pl" && lang != "en")
            return Error(400, "Invalid lang: use pl or en");
        long? amount = null;
        var amountText = ctx.Request.Query["amount"].ToString();
        if (amountText != "")
        {
            if (!long.TryParse(amountText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var a))
                return Error(400, "Invalid amount");
            amount = a;
        }
        var currency = ctx.Request.Query["currency"].ToString();
        // The list comes from this stub's fixed method table, filtered only by amount and
        // currency. Every method is reported with status true, and agreements are always empty,
        // whereas the real Przelewy24 server answers with the methods enabled for the merchant's
        // account.
        var data = SandboxMethod.All
            .Where(m => amount == null || (amount >= m.MinAmount && amount <= m.MaxAmount))
            .Where(m => currency == "" || m.Currencies.Contains(currency))
            .Select(m => new
            {
                name = lang == "pl" ? m.NamePl : m.NameEn,
                id = m.Id,
                group = m.Group,
                subgroup = m.Subgroup,
                status = true,
                imgUrl = "https://static.przelewy24.pl/payment-form-logo/svg/" + m.Id,
                mobileImgUrl = "https://mobile.przelewy24.pl/payment-form-logo/svg/" + m.Id,
                mobile = m.Mobile,
            })
            .ToList();
        return Json(new { data, agreements = Array.Empty<object>(), responseCode = 0 });
    }

    private static async Task<IResult> Register(HttpContext ctx, SandboxStore store)
    {
        var (account, body, error) = await ReadAuthenticated(ctx, store);
        if (error != null)
            return error;

        var sessionId = Str(body, "sessionId");
        var amount = Long(body, "amount");
        var currency = Str(body, "currency");
        string problem = null;
        if (Int(body, "merchantId") != account.MerchantId)
            problem = "Invalid merchantId: does not match the authenticated account";
        else if (Int(body, "posId") != account.PosId)
            problem = "Invalid posId: does not match the authenticated account";
        else if (string.IsNullOrEmpty(sessionId))
            problem = "Invalid sessionId: required";
        else if (sessionId.Length > 100)
            problem = "Invalid sessionId: longer than 100 characters";
        else if (amount is not > 0)
            problem = "Invalid amount: must be a positive integer (minor units)";
        else if (!Currencies.Contains(currency))
            problem = "Invalid currency: use one of " + string.Join(", ", Currencies);
        else
            problem = new[] { "description", "email", "country", "language", "urlReturn" }
                .Where(k => string.IsNullOrWhiteSpace(Str(body, k)))
                .Select(k => $"Invalid {k}: required")
                .FirstOrDefault();
        if (problem == null)
        {
            var expected = SandboxStore.Sign(("sessionId", sessionId), ("merchantId", account.MerchantId), ("amount", amount.Value),
                ("currency", currency), ("crc", account.CrcKey ?? ""));
            if (!string.Equals(expected, Str(body, "sign"), StringComparison.OrdinalIgnoreCase))
                problem = "Incorrect sign";
        }
        if (problem != null)
            return Error(400, problem);

        var t = new SandboxTransaction
        {
            Token = SandboxStore.Random(35, false),
            MerchantId = account.MerchantId,
            PosId = account.PosId,
            SessionId = sessionId,
            Amount = amount.Value,
            Currency = currency,
            Description = Str(body, "description"),
            Email = Str(body, "email"),
            Client = Str(body, "client"),
            Address = Str(body, "address"),
            Zip = Str(body, "zip"),
            City = Str(body, "city"),
            Country = Str(body, "country"),
            Phone = Str(body, "phone"),
            Language = Str(body, "language"),
            Method = Int(body, "method"),
            UrlReturn = Str(body, "urlReturn"),
            UrlStatus = Str(body, "urlStatus"),
            TimeLimit = Int(body, "timeLimit"),
            Channel = Int(body, "channel"),
            Cart = body["cart"] as JArray,
            CreatedAt = DateTime.Now,
            Status = SandboxStatus.Registered,
        };
        lock (store.Sync)
        {
            if (store.BySession(sessionId) != null)
                return Error(400, "Invalid sessionId: a transaction with this sessionId is already registered");
            store.Transactions.Add(t);
        }
        return Ok(new { token = t.Token });
    }

    private static async Task<IResult> Verify(HttpContext ctx, SandboxStore store)
    {
        var (account, body, error) = await ReadAuthenticated(ctx, store);
        if (error != null)
            return error;
        var sessionId = Str(body, "sessionId");
        var orderId = Long(body, "orderId");
        var amount = Long(body, "amount");
        var currency = Str(body, "currency");
        if (Int(body, "merchantId") != account.MerchantId || Int(body, "posId") != account.PosId)
            return Error(400, "Invalid merchantId or posId: does not match the authenticated account");

        lock (store.Sync)
        {
            var t = store.BySession(sessionId);
            if (t == null || t.MerchantId != account.MerchantId)
                return Error(404, "Transaction does not exist");
            if (t.OrderId == 0)
                return Error(400, "Transaction not paid");
            if (orderId != t.OrderId)
                return Error(400, "Invalid orderId");
            if (amount != t.Amount)
                return Error(400, "Invalid amount: does not match the registered amount");
            if (currency != t.Currency)
                return Error(400, "Invalid currency: does not match the registered currency");
            var expected = SandboxStore.Sign(("sessionId", sessionId), ("orderId", t.OrderId), ("amount", t.Amount),
                ("currency", currency), ("crc", account.CrcKey ?? ""));
            if (!string.Equals(expected, Str(body, "sign"), StringComparison.OrdinalIgnoreCase))
                return Error(400, "Incorrect sign");
            if (t.Status != SandboxStatus.Paid && t.Status != SandboxStatus.Verified)
                return Error(400, "Transaction not paid");
            if (t.Status == SandboxStatus.Paid)
            {
                t.Status = SandboxStatus.Verified;
                t.VerifiedAt = DateTime.Now;
            }
        }
        return Ok(new { status = "success" });
    }

    private static IResult BySessionId(HttpContext ctx, SandboxStore store, string sessionId)
    {
        var account = store.Authenticate(ctx);
        if (account == null)
            return Unauthorized();
        lock (store.Sync)
        {
            var t = store.BySession(sessionId);
            if (t == null || t.MerchantId != account.MerchantId)
                return Error(404, "Transaction does not exist");
            // accountMD5, batchId and fee are fixed ("", 0 and "0") in this stub, where the real
            // Przelewy24 server reports values taken from the actual payment.
            return Ok(new
            {
                statement = t.Statement ?? "",
                orderId = t.OrderId,
                sessionId = t.SessionId,
                status = t.Status,
                amount = t.Amount,
                currency = t.Currency,
                date = SandboxStore.FormatDate(t.CreatedAt),
                dateOfTransaction = SandboxStore.FormatDate(t.PaidAt),
                clientEmail = t.Email,
                accountMD5 = "",
                paymentMethod = t.OrderId == 0 ? 0 : t.MethodId,
                description = t.Description,
                clientName = t.Client ?? "",
                clientAddress = t.Address ?? "",
                clientCity = t.City ?? "",
                clientPostcode = t.Zip ?? "",
                batchId = 0,
                fee = "0",
            });
        }
    }
}
