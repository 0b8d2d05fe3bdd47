// Stand-in for the Przelewy24 payment gateway's REST server (an outside server that can't be had here),
// used by the example host. The customer's payment page and the operator (gateway staff) endpoints.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;
using static Przelewy24Sandbox.SandboxExtensions;

namespace Przelewy24Sandbox;

internal static class SandboxPages
{
    public static void Map(RouteGroupBuilder g)
    {
        g.MapGet("/trnRequest/{token}", PaymentPage);
        g.MapPost("/operator/refunds/{refundsUuid}/{action}", ResolveRefunds);
        g.MapPost("/operator/transactions/{sessionId}/refund", OperatorRefund);
        g.MapGet("/operator/state", State);
    }

    private static string H(object value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

    private static string Money(long minor, string currency) =>
        (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " " + currency;

    private static IResult Html(string body, int status = 200) =>
        Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Przelewy24 sandbox</title></head><body>"
            + body + "</body></html>", "text/html", Encoding.UTF8, status);

    private static async Task<IResult> PaymentPage(HttpContext ctx, SandboxStore store, string token)
    {
        var action = ctx.Request.Query["action"].ToString();
        JObject notification = null;
        SandboxTransaction t;
        lock (store.Sync)
        {
            t = store.ByToken(token);
            if (t == null)
                return Html("<h1>404</h1><p>Unknown transaction token.</p>", 404);
            if (action == "")
                return Html(Page(t));
            if (action != "pay" && action != "abandon" && action != "decline")
                return Html("<h1>400</h1><p>Unknown action.</p>", 400);

            // Unlike the real Przelewy24 payment form, no payment is made here: pay marks the
            // transaction paid at once. If neither the registration nor the query names a method,
            // the method defaults to 181.
            if (t.Status == SandboxStatus.Registered && action == "decline")
                t.Status = SandboxStatus.Returned;
            else if (t.Status == SandboxStatus.Registered && action == "pay")
            {
                int.TryParse(ctx.Request.Query["method"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var queryMethod);
                t.Status = SandboxStatus.Paid;
                t.OrderId = store.NextOrderId();
                t.MethodId = t.Method is > 0 ? t.Method.Value : queryMethod > 0 ? queryMethod : 181;
                var hex = SandboxStore.Random(9, false);
                t.Statement = $"p24-{hex[..3]}-{hex[3..6]}-{hex[6..]}";
                t.PaidAt = DateTime.Now;
                if (ctx.Request.Query["notify"] != "0" && !string.IsNullOrWhiteSpace(t.UrlStatus))
                    notification = store.PaymentNotification(t);
            }
        }
        if (notification != null)
        {
            var code = await Notify(ctx, t.UrlStatus, notification);
            lock (store.Sync)
                t.NotifyStatusCode = code;
        }
        return Results.Redirect(t.UrlReturn);
    }

    private static string Page(SandboxTransaction t)
    {
        var sb = new StringBuilder();
        sb.Append($"<h1>Przelewy24 sandbox payment</h1><p>Merchant: {H(t.MerchantId)} (POS {H(t.PosId)})</p>");
        sb.Append($"<p>Amount: <b>{H(Money(t.Amount, t.Currency))}</b></p><p>Description: {H(t.Description)}</p>");
        sb.Append($"<p>Session: {H(t.SessionId)} &middot; Status: {H(t.Status)}</p>");
        if (t.Cart is { Count: > 0 })
        {
            sb.Append("<table border=\"1\"><tr><th>Name</th><th>Quantity</th><th>Price</th></tr>");
            foreach (var line in t.Cart.OfType<JObject>())
                sb.Append($"<tr><td>{H(line["name"])}</td><td>{H(line["quantity"])}</td>"
                    + $"<td>{H(Money(line.Value<long?>("price") ?? 0, t.Currency))}</td></tr>");
            sb.Append("</table>");
        }
        if (t.Status != SandboxStatus.Registered)
            return sb.Append($"<p>This transaction is no longer awaiting payment. <a href=\"{H(t.UrlReturn)}\">Back to the shop</a></p>").ToString();
        sb.Append("<ul><li><a href=\"?action=pay\">Pay</a>");
        if (t.Method is not > 0)
            foreach (var m in SandboxMethod.All.Where(m => m.Currencies.Contains(t.Currency) && t.Amount >= m.MinAmount && t.Amount <= m.MaxAmount))
                sb.Append($" &middot; <a href=\"?action=pay&amp;method={m.Id}\">{H(m.NameEn)}</a>");
        sb.Append("</li><li><a href=\"?action=abandon\">Abandon (back to the shop without paying)</a></li>");
        sb.Append("<li><a href=\"?action=decline\">Decline</a></li></ul>");
        return sb.ToString();
    }

    private static async Task<IResult> ResolveRefunds(HttpContext ctx, SandboxStore store, string refundsUuid, string action)
    {
        if (action != "complete" && action != "reject")
            return Error(404, "Unknown operator action");
        var notifications = new List<(SandboxRefund Refund, JObject Body)>();
        lock (store.Sync)
        {
            var pending = store.Refunds.Where(r => r.RefundsUuid == refundsUuid && r.Status == SandboxRefundStatus.Pending).ToList();
            if (pending.Count == 0)
                return Error(404, "No pending refund with this refundsUuid");
            foreach (var r in pending)
            {
                r.Status = action == "complete" ? SandboxRefundStatus.Completed : SandboxRefundStatus.Rejected;
                r.ResolvedAt = DateTime.Now;
                if (ctx.Request.Query["notify"] != "0" && !string.IsNullOrWhiteSpace(r.UrlStatus))
                    notifications.Add((r, store.RefundNotification(r)));
            }
        }
        int? notified = null;
        foreach (var (refund, body) in notifications)
        {
            notified = await Notify(ctx, refund.UrlStatus, body);
            lock (store.Sync)
                refund.NotifyStatusCode = notified;
        }
        return Json(new { refundsUuid, status = action == "complete" ? "completed" : "rejected", notified });
    }

    private static async Task<IResult> OperatorRefund(HttpContext ctx, SandboxStore store, string sessionId)
    {
        if (!long.TryParse(ctx.Request.Query["amount"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return Error(400, "Invalid amount: a positive amount in minor units is required");
        var urlStatus = ctx.Request.Query["urlStatus"].ToString();
        SandboxRefund refund;
        JObject body = null;
        lock (store.Sync)
        {
            var t = store.BySession(sessionId);
            if (t == null)
                return Error(404, "Transaction does not exist");
            if (t.Status != SandboxStatus.Verified)
                return Error(400, "Transaction not verified");
            var left = store.Remaining(t);
            if (amount > left)
                return Error(400, $"Amount exceeds the amount left to refund ({left})");
            refund = new SandboxRefund
            {
                BatchId = store.NextBatchId(),
                RequestId = SandboxStore.Random(32, true),
                RefundsUuid = SandboxStore.Random(32, true),
                UrlStatus = urlStatus == "" ? null : urlStatus,
                MerchantId = t.MerchantId,
                OrderId = t.OrderId,
                SessionId = t.SessionId,
                Amount = amount,
                Currency = t.Currency,
                Description = "Refund made in the Przelewy24 merchant panel",
                Status = SandboxRefundStatus.Completed,
                FromOperator = true,
                CreatedAt = DateTime.Now,
                ResolvedAt = DateTime.Now,
            };
            store.Refunds.Add(refund);
            if (refund.UrlStatus != null && ctx.Request.Query["notify"] != "0")
                body = store.RefundNotification(refund);
        }
        int? notified = null;
        if (body != null)
        {
            notified = await Notify(ctx, refund.UrlStatus, body);
            lock (store.Sync)
                refund.NotifyStatusCode = notified;
        }
        return Json(new { refundsUuid = refund.RefundsUuid, requestId = refund.RequestId, notified });
    }

    private static IResult State(SandboxStore store)
    {
        lock (store.Sync)
            return Json(new { transactions = store.Transactions, refunds = store.Refunds });
    }
}
