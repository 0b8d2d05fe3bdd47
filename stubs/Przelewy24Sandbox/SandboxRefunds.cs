// Stand-in for the Przelewy24 payment gateway's REST server (an outside server that can't be had here),
// used by the example host. Refund API endpoints: register refunds and list a transaction's refunds.
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using static Przelewy24Sandbox.SandboxExtensions;

namespace Przelewy24Sandbox;

internal static class SandboxRefunds
{
    public static async Task<IResult> Refund(HttpContext ctx, SandboxStore store)
    {
        var (account, body, error) = await ReadAuthenticated(ctx, store);
        if (error != null)
            return error;
        var requestId = Str(body, "requestId");
        var refundsUuid = Str(body, "refundsUuid");
        var urlStatus = Str(body, "urlStatus");
        if (string.IsNullOrWhiteSpace(requestId))
            return Error(400, "Invalid requestId: required");
        if (string.IsNullOrWhiteSpace(refundsUuid) || refundsUuid.Length > 35)
            return Error(400, "Invalid refundsUuid: required, at most 35 characters");
        if (body["refunds"] is not JArray items || items.Count == 0 || items.Any(i => i is not JObject))
            return Error(400, "Invalid refunds: a non-empty list of refund items is required");

        lock (store.Sync)
        {
            if (store.Refunds.Any(r => r.MerchantId == account.MerchantId && r.RequestId == requestId))
                return Error(400, "Refund with this requestId already exists");

            var results = new List<object>();
            var failures = new List<object>();
            var accepted = new List<SandboxRefund>();
            foreach (JObject item in items)
            {
                var orderId = Long(item, "orderId") ?? 0;
                var sessionId = Str(item, "sessionId");
                var amount = Long(item, "amount") ?? 0;
                var description = Str(item, "description");
                var t = store.ByOrderId(orderId);
                string message = null;
                if (t == null || t.MerchantId != account.MerchantId || t.SessionId != sessionId)
                    message = "Transaction not found";
                else if (t.Status != SandboxStatus.Verified)
                    message = "Transaction not verified";
                else if (amount <= 0)
                    message = "Invalid amount: must be positive";
                else
                {
                    // items earlier in this same request count against the remaining amount too
                    var left = store.Remaining(t) - accepted.Where(r => r.OrderId == t.OrderId).Sum(r => r.Amount);
                    if (amount > left)
                        message = $"Amount exceeds the amount left to refund ({left})";
                    else
                        accepted.Add(new SandboxRefund
                        {
                            RequestId = requestId,
                            RefundsUuid = refundsUuid,
                            UrlStatus = urlStatus,
                            MerchantId = account.MerchantId,
                            OrderId = orderId,
                            SessionId = sessionId,
                            Amount = amount,
                            Currency = t.Currency,
                            Description = description,
                            Status = SandboxRefundStatus.Pending,
                            CreatedAt = DateTime.Now,
                        });
                }
                (message == null ? results : failures).Add(
                    new { orderId, sessionId, amount, description, status = message == null, message = message ?? "success" });
            }
            if (failures.Count > 0)
                return Error(400, failures);

            var batchId = store.NextBatchId();
            accepted.ForEach(r => r.BatchId = batchId);
            store.Refunds.AddRange(accepted);
            return Ok(results, 201);
        }
    }

    public static IResult RefundList(HttpContext ctx, SandboxStore store, long orderId)
    {
        var account = store.Authenticate(ctx);
        if (account == null)
            return Unauthorized();
        lock (store.Sync)
        {
            var t = store.ByOrderId(orderId);
            var refunds = t == null || t.MerchantId != account.MerchantId ? new List<SandboxRefund>() : store.RefundsOf(t).ToList();
            if (refunds.Count == 0)
                return Error(404, "Refund not found");
            return Ok(new
            {
                orderId = t.OrderId,
                sessionId = t.SessionId,
                amount = t.Amount,
                currency = t.Currency,
                refunds = refunds.Select(r => new
                {
                    batchId = r.BatchId,
                    requestId = r.RequestId,
                    date = SandboxStore.FormatDate(r.CreatedAt),
                    login = "",
                    description = r.Description,
                    status = r.Status,
                    amount = r.Amount,
                }),
            });
        }
    }
}
