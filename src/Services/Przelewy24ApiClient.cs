/*
 * Wraps the Przelewy24 REST API behind one private send routine. Each public call builds a
 * relative URL and an optional body, and SendAsync checks credentials, picks the sandbox or live
 * base URL, adds Basic authentication and returns the raw response text. Deserialize then turns
 * that text into typed objects, while statuses of 400 and above become Przelewy24Exception through
 * ParseError and ExtractErrorText. Calls flagged idempotent get at most one retry on transport or
 * 5xx failures, every call gets at most one retry on 429, and lookups map not-found errors to
 * empty or null results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Nop.Core.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Low-level Przelewy24 REST client. HTTP-level failures are surfaced as
/// <see cref="Przelewy24Exception"/> so callers can distinguish validation / not-found / transport errors.
/// </summary>
public class Przelewy24ApiClient : IPrzelewy24ApiClient
{
    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Copied once from settings in the constructor, so a later settings change does not switch
    /// logging on or off for this instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    /// <summary>
    /// Used for both request serialization and response parsing: null properties are left out of
    /// request bodies, and DateParseHandling.None keeps date-like strings as plain strings instead
    /// of DateTime values.
    /// </summary>
    private static readonly JsonSerializerSettings jsonSerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None,
    };

    #endregion

    #region Ctor

    public Przelewy24ApiClient(
        IHttpClientFactory httpClientFactory,
        Przelewy24PaymentSettings przelewy24PaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _showDebugInfo = przelewy24PaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Helpers

    private async Task LogDebugAsync(string message)
    {
        // Logging needs both the flag and a non-null logger; SendAsync also checks the flag first
        // so it does not build large message strings for nothing.
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    private static string BaseUrl(Przelewy24PaymentSettings settings) =>
        settings.UseSandbox ? Przelewy24Defaults.ApiBaseUrlSandbox : Przelewy24Defaults.ApiBaseUrlLive;

    /// <summary>
    /// A PosId of zero or less falls back to MerchantId, e.g. PosId 0 with MerchantId 12345 gives
    /// 12345; the result is used in Basic auth and in the verify body.
    /// </summary>
    private static int ResolvePosId(Przelewy24PaymentSettings settings) =>
        settings.PosId > 0 ? settings.PosId : settings.MerchantId;

    /// <summary>Validates the merchant credentials; <paramref name="withCrc"/> additionally requires the CRC key.</summary>
    private static void EnsureCredentials(Przelewy24PaymentSettings settings, bool withCrc)
    {
        // Null settings are reported as missing credentials with status 401 instead of failing
        // with a null reference.
        if (settings == null ||
            settings.MerchantId <= 0 ||
            string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            throw new Przelewy24Exception(401, "Przelewy24 credentials are not configured (Merchant ID / API Key).");
        }

        // Only signed calls need the CRC key; register and verify pass signed = true.
        if (withCrc && string.IsNullOrWhiteSpace(settings.CrcKey))
        {
            throw new Przelewy24Exception(401, "Przelewy24 CRC key is not configured - cannot sign the request.");
        }
    }

    private static string Encoded(string value, string name)
    {
        // A blank value is rejected with status 400 before any request is made.
        if (string.IsNullOrWhiteSpace(value))
            throw new Przelewy24Exception(400, $"P24 API: parameter '{name}' is required.");

        // The trimmed value is percent-escaped so it stays a single path segment, e.g. "a b/c"
        // becomes "a%20b%2Fc".
        return Uri.EscapeDataString(value.Trim());
    }

    private async Task<string> SendAsync(
        HttpMethod method,
        string relativeUrl,
        object body,
        Przelewy24PaymentSettings settings,
        bool signed,
        bool retryIdempotent,
        bool allowRetryOn429 = true)
    {
        // Runs again on every retry, since each retry re-enters this method, so missing
        // credentials always fail before any network call.
        EnsureCredentials(settings, signed);

        var url = BaseUrl(settings) + relativeUrl;
        // A null body means the request carries no content at all.
        var json = body != null ? JsonConvert.SerializeObject(body, jsonSerializerSettings) : null;
        var posId = ResolvePosId(settings);

        if (_showDebugInfo)
            await LogDebugAsync($"P24 API [{method} {url}] pos:{posId} key:{Przelewy24TextHelper.Mask(settings.ApiKey)}{(json != null ? Environment.NewLine + json : "")}");

        int statusCode;
        string reasonPhrase;
        TimeSpan? retryAfter;
        string responseBody;

        try
        {
            var httpClient = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);

            using (var request = new HttpRequestMessage(method, url))
            {
                // Basic credentials are "posId:apiKey" encoded as UTF-8 and then Base64, with the
                // key trimmed so stray whitespace from settings is not sent.
                var authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{posId}:{settings.ApiKey.Trim()}"));

                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authToken);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.TryAddWithoutValidation("User-Agent", Przelewy24Defaults.UserAgent);
                if (json != null)
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                // Each attempt gets its own timeout token, so a retry gets the full timeout again;
                // a timeout throws and is handled by the catch below.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(Przelewy24Defaults.RequestTimeoutSeconds)))
                using (var response = await httpClient.SendAsync(request, timeoutCts.Token))
                {
                    // Everything needed later is copied out here, before the response is disposed.
                    statusCode = (int)response.StatusCode;
                    reasonPhrase = response.ReasonPhrase;
                    // Only the delta form of Retry-After is read; a header in date form gives null
                    // and so the default wait below.
                    retryAfter = response.Headers.RetryAfter?.Delta;
                    responseBody = response.Content != null ? await response.Content.ReadAsStringAsync() : string.Empty;
                }
            }
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogDebugAsync($"P24 API [{method} {url}] TRANSPORT ERROR: {exc.Message}");

            // The retry passes retryIdempotent = false, which limits transport retries to one, and
            // carries the 429 flag over unchanged.
            if (retryIdempotent)
            {
                await Task.Delay(1000);

                return await SendAsync(method, relativeUrl, body, settings, signed, false, allowRetryOn429);
            }

            // Without a retry, the failure is wrapped with the original exception kept as the
            // inner exception.
            throw new Przelewy24Exception($"P24 request failed: {exc.Message}", exc);
        }

        if (_showDebugInfo)
            await LogDebugAsync($"P24 API [{method} {url}] {statusCode}{Environment.NewLine}{responseBody}");

        // Rate-limited requests are re-issued once after the provider's Retry-After delay (capped at 10 seconds).
        if (statusCode == 429 && allowRetryOn429)
        {
            // With no usable Retry-After header the wait is 2 seconds; e.g. a header of 30 seconds
            // becomes 10.
            var wait = retryAfter ?? TimeSpan.FromSeconds(2);
            if (wait > TimeSpan.FromSeconds(10))
                wait = TimeSpan.FromSeconds(10);

            await Task.Delay(wait);
            // The retry turns off further 429 retries but keeps the idempotent flag, so a 5xx
            // after a 429 can still be retried once.
            return await SendAsync(method, relativeUrl, body, settings, signed, retryIdempotent, false);
        }

        // Transient provider errors on idempotent calls get a single retry.
        if (statusCode >= 500 && retryIdempotent)
        {
            await Task.Delay(1000);
            return await SendAsync(method, relativeUrl, body, settings, signed, false, allowRetryOn429);
        }

        // Any status below 400 returns the body text as it is.
        if (statusCode >= 400)
            throw ParseError(statusCode, reasonPhrase, responseBody);

        return responseBody;
    }

    private static T Deserialize<T>(string json)
    {
        // An empty body gives default(T), which is null for the response classes here; callers
        // treat it as missing data.
        if (string.IsNullOrWhiteSpace(json))
            return default;

        try
        {
            return JsonConvert.DeserializeObject<T>(json, jsonSerializerSettings);
        }
        catch (Exception exc)
        {
            // Reported with status 200 because the HTTP call itself succeeded, and the raw JSON is
            // kept on the exception.
            throw new Przelewy24Exception(200, $"P24 API: unexpected response format: {exc.Message}", null, json);
        }
    }

    private static Przelewy24Exception ParseError(int statusCode, string reasonPhrase, string body)
    {
        P24Error error = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(body))
                error = JsonConvert.DeserializeObject<P24Error>(body, jsonSerializerSettings);
        }
        catch
        {
            error = null;
        }

        // Message order: text from Error, then from Data, then the trimmed raw body, the reason
        // phrase, and last the status enum name, e.g. 503 with no body and no phrase gives
        // "ServiceUnavailable".
        var message = ExtractErrorText(error?.Error);
        if (string.IsNullOrWhiteSpace(message))
            message = ExtractErrorText(error?.Data);

        if (string.IsNullOrWhiteSpace(message))
        {
            message = !string.IsNullOrWhiteSpace(body)
                ? body.Trim()
                : !string.IsNullOrWhiteSpace(reasonPhrase)
                    ? reasonPhrase
                    : ((HttpStatusCode)statusCode).ToString();

            // Only the fallback text is cut to 500 characters; messages taken from Error or Data
            // keep their full length.
            if (message.Length > 500)
                message = message.Substring(0, 500);
        }

        // Code takes priority over ResponseCode as the provider error code, and the raw body is
        // kept on the exception.
        return new Przelewy24Exception(statusCode, message, error?.Code ?? error?.ResponseCode, body);
    }

    /// <summary>
    /// P24 returns error payloads in several shapes: a plain string, a ValidationException object
    /// ({ Message, Errors[{ Message, ... }] }) or an array of such error objects.
    /// This flattens all of them into readable text.
    /// </summary>
    private static string ExtractErrorText(JToken token)
    {
        if (token == null)
            return null;

        switch (token.Type)
        {
            case JTokenType.Array:
                // Object items give their Message or message and other items give their raw text;
                // blanks and duplicates are dropped and the rest joined with spaces, e.g. two
                // "Invalid amount" entries give one "Invalid amount".
                var parts = token.Children()
                    .Select(item =>
                    {
                        if (item is not JObject obj)
                            return item.ToString();

                        return obj["Message"]?.ToString() ?? obj["message"]?.ToString();
                    })
                    .Where(part => !string.IsNullOrWhiteSpace(part))
                    .Distinct()
                    .ToList();

                return parts.Any() ? string.Join(" ", parts) : null;

            case JTokenType.Object:
                // An object without a message falls back to its compact JSON.
                return token["Message"]?.ToString() ?? token["message"]?.ToString() ?? token.ToString(Formatting.None);

            case JTokenType.String:
                return (string)token;
        }

        // Numbers, booleans and null tokens give null, which lets ParseError move on to its next
        // source.
        return null;
    }

    #endregion

    #region API methods

    public virtual async Task<bool> TestAccessAsync(Przelewy24PaymentSettings settings)
    {
        var response = Deserialize<P24TestAccessResponse>(
            await SendAsync(HttpMethod.Get, "/testAccess", null, settings, false, true));

        // A missing body or missing Data counts as no access rather than an error.
        return response?.Data ?? false;
    }

    public virtual async Task<IList<P24PaymentMethod>> GetPaymentMethodsAsync(Przelewy24PaymentSettings settings, string lang, long? amount, string currency)
    {
        // Any language other than "en", including null, is sent as "pl".
        lang = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "pl";

        var queryParts = new List<string>();
        // A zero or negative amount is left out, and the currency is trimmed and upper-cased, e.g.
        // 1999 and " pln " give "/payment/methods/pl?amount=1999&currency=PLN".
        if (amount.HasValue && amount.Value > 0)
            queryParts.Add("amount=" + amount.Value.ToString(CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(currency))
            queryParts.Add("currency=" + Uri.EscapeDataString(currency.Trim().ToUpperInvariant()));

        var url = "/payment/methods/" + lang + (queryParts.Any() ? "?" + string.Join("&", queryParts) : "");

        try
        {
            var response = Deserialize<P24PaymentMethodsResponse>(
                await SendAsync(HttpMethod.Get, url, null, settings, false, true));

            // Entries that are null or have an Id of 0 or less are filtered out.
            return (response?.Data ?? new List<P24PaymentMethod>()).Where(m => m != null && m.Id > 0).ToList();
        }
        catch (Przelewy24Exception exc) when (exc.IsNotFound)
        {
            // A not-found response gives an empty list instead of an exception.
            return new List<P24PaymentMethod>();
        }
    }

    public virtual async Task<string> RegisterTransactionAsync(Przelewy24PaymentSettings settings, P24RegisterTransactionRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        // Neither transport nor 5xx failures are retried here, because a repeated register call
        // would be a new registration.
        var json = await SendAsync(HttpMethod.Post, "/transaction/register", request, settings, true, false);

        var response = Deserialize<P24Response<P24TokenData>>(json);
        var token = response?.Data?.Token;

        // A success status with no token is still an error, raised with status 200 and the raw
        // JSON.
        if (string.IsNullOrWhiteSpace(token))
            throw new Przelewy24Exception(200, "P24 API: no transaction token in the response.", response?.ResponseCode, json);

        return token.Trim();
    }

    public virtual async Task VerifyTransactionAsync(Przelewy24PaymentSettings settings, string sessionId, long orderId, long amount, string currency)
    {
        // Checked here as well as in SendAsync because CrcKey is read to build the sign before the
        // request is sent.
        EnsureCredentials(settings, true);

        // The sign covers sessionId, orderId, amount, currency and the trimmed CRC key, so these
        // values must match the body fields exactly.
        var request = new P24VerifyTransactionRequest
        {
            MerchantId = settings.MerchantId,
            PosId = ResolvePosId(settings),
            SessionId = sessionId,
            Amount = amount,
            Currency = currency,
            OrderId = orderId,
            Sign = Przelewy24SignHelper.VerifySign(sessionId, orderId, amount, currency, settings.CrcKey.Trim()),
        };

        // Verify is flagged idempotent, so a transport or 5xx failure is retried once.
        var json = await SendAsync(HttpMethod.Put, "/transaction/verify", request, settings, true, true);

        var response = Deserialize<P24Response<P24VerifyData>>(json);
        // Only a Data.Status of "SUCCESS" in any letter case passes; anything else, including an
        // empty body, throws.
        if (!string.Equals(response?.Data?.Status, "SUCCESS", StringComparison.OrdinalIgnoreCase))
            throw new Przelewy24Exception(200, $"P24 transaction verification failed (status: {response?.Data?.Status}).", response?.ResponseCode, json);
    }

    public virtual async Task<P24TransactionInfo> GetTransactionBySessionIdAsync(Przelewy24PaymentSettings settings, string sessionId)
    {
        try
        {
            // Encoded throws a 400 error for a blank session ID, and the not-found filter below
            // does not catch it.
            var response = Deserialize<P24Response<P24TransactionInfo>>(
                await SendAsync(HttpMethod.Get, "/transaction/by/sessionId/" + Encoded(sessionId, "sessionId"), null, settings, false, true));

            return response?.Data;
        }
        catch (Przelewy24Exception exc) when (exc.IsNotFound)
        {
            // An unknown session ID gives null.
            return null;
        }
    }

    public virtual async Task<P24RefundResponse> RefundAsync(Przelewy24PaymentSettings settings, P24RefundRequest request)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));

        string json;
        try
        {
            // Sent with signed and retryIdempotent both false, so SendAsync does not retry
            // transport or 5xx failures; the transport case is handled below.
            json = await SendAsync(HttpMethod.Post, "/transaction/refund", request, settings, false, false);
        }
        catch (Przelewy24Exception exc) when (exc.IsTransport)
        {
            // The refund may have reached the provider despite the transport error: retry once and treat a rejected duplicate requestId as accepted.
            await Task.Delay(1000);

            try
            {
                // The second attempt reuses the same request object and so the same RequestId.
                json = await SendAsync(HttpMethod.Post, "/transaction/refund", request, settings, false, false);
            }
            catch (Przelewy24Exception nextEx) when (nextEx.IsValidation && (nextEx.Message ?? "").Contains("requestid", StringComparison.OrdinalIgnoreCase))
            {
                await LogDebugAsync($"P24 refund [reqId:{request.RequestId}] likely reached the provider despite the transport error ({exc.Message}) - deferred to the scheduled status check.");

                // Each requested item is echoed back with Status true and the message
                // REFUND_PROCESSING, instead of a provider response.
                return new P24RefundResponse
                {
                    Data = (request.Refunds ?? new List<P24RefundItem>()).Select(r => new P24RefundItem
                    {
                        OrderId = r.OrderId,
                        SessionId = r.SessionId,
                        Amount = r.Amount,
                        Description = r.Description,
                        Status = true,
                        Message = "REFUND_PROCESSING"
                    }).ToList()
                };
            }
        }

        // An empty body gives an empty response object rather than null.
        return Deserialize<P24RefundResponse>(json) ?? new P24RefundResponse();
    }

    public virtual async Task<P24RefundInfo> GetRefundsByOrderIdAsync(Przelewy24PaymentSettings settings, long orderId)
    {
        // Order IDs of zero or less return null without calling the API.
        if (orderId <= 0)
            return null;

        try
        {
            var response = Deserialize<P24Response<P24RefundInfo>>(
                await SendAsync(HttpMethod.Get, "/transaction/refund/orderId/" + orderId.ToString(CultureInfo.InvariantCulture), null, settings, false, true));

            return response?.Data;
        }
        catch (Przelewy24Exception exc) when (exc.IsNotFound)
        {
            // No refunds found for the order gives null.
            return null;
        }
    }

    #endregion
}
