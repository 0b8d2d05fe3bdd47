/*
 * Static helpers inside the payment manager. One turns a method name into a short tagged
 * description by testing substrings in a fixed order. The other accepts a notification JSON object
 * only when all of its status fields are present and usable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Components;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using MelveVo.Plugin.Payments.Przelewy24Payment.Services;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

/// <summary>
/// Przelewy24 payment manager implementation
/// </summary>
public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    /// <summary>
    /// Matching is case-insensitive and the first match wins, so a name containing both
    /// "Transaction" and "Refund" gets the transaction text. A name matching no keyword gets the
    /// generic internal-method text, and a null or whitespace-only name yields an empty string.
    /// </summary>
    private static string DescribeMethodDetails(string method)
    {
        var m = (method ?? "").Trim();

        if (m.Contains("showCheckout", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: wyswietlanie strony Checkout (" + m + ")";

        if (m.Contains("Transaction", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: logika platnosci (tworzenie i obsluga transakcji) (" + m + ")";

        if (m.Contains("processNotification", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: obsluga powiadomienia od P24 (" + m + ")";

        if (m.Contains("PaymentMethod", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: lista metod platnosci (" + m + ")";

        if (m.Contains("Refund", StringComparison.OrdinalIgnoreCase) || m.Contains("Verify", StringComparison.OrdinalIgnoreCase))
            return "[MD] szczegoly: obsluga zwrotow i weryfikacji (" + m + ")";

        if (!string.IsNullOrWhiteSpace(m))
            return "[MD] szczegoly: metoda wewnetrzna " + m;

        return "";
    }

    /// <summary>
    /// Returns false, with info set to a new empty JObject, unless all five fields pass the check
    /// below. On success info is the same json instance, not a copy.
    /// </summary>
    private static bool TryGetStatusBody(JObject json, out JObject info)
    {
        info = new JObject();

        var orderIdInBasket = json["orderIdInBasket"]?.Value<string>() ?? "";
        // orderIdInBasket must also parse as a non-zero int. For example "0" or "A12" leaves
        // refundsUuid at 0 and fails the check below, even though the string itself is non-blank.
        _ = int.TryParse(orderIdInBasket, out var refundsUuid);

        var sessionId = json["sessionId"]?.Value<string>() ?? "";
        var orderId = json["orderId"]?.Value<long>() ?? 0;
        var status = json["status"]?.Value<string>() ?? "";

        if (string.IsNullOrWhiteSpace(orderIdInBasket) || string.IsNullOrWhiteSpace(sessionId) || orderId == 0 || refundsUuid == 0 || string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        info = json;

        return true;
    }
}
