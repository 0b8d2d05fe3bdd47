/*
 * Prepares the outgoing pieces of the Przelewy24 integration and settles refunds. It builds a
 * signed transaction registration request from the billing address, store, language and a prepared
 * transaction. It records the status change and order note for a refund that the gateway confirmed
 * or rejected. It also computes a fingerprint of the basket and the checkout choices. Both
 * registration paths build their request here, and the fingerprint lets a cart quote find an
 * earlier after-payment transaction made for the same basket.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services;

public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
{
    #region Methods

    /// <summary>
    /// Builds the signed transaction registration request.
    /// </summary>
    public async Task<P24RegisterTransactionRequest> BuildRegisterRequestAsync(Przelewy24PaymentSettings settings,
        Przelewy24Transaction transaction, Address billingAddress, string customerEmail, string orderNumber,
        string returnUrl, Store store, Language language)
    {
        // The country code is the billing country's ISO code, trimmed and uppercased. Anything
        // that is not exactly two characters is replaced by DefaultCountry; that covers no
        // address, no country and an empty code.
        var countryId = billingAddress?.CountryId;
        var country = countryId is not null ? await _countryService.GetCountryByIdAsync(countryId.Value) : null;
        var countryCode = country?.TwoLetterIsoCode ?? "";
        countryCode = countryCode.Trim().ToUpperInvariant();
        if (countryCode.Length != 2)
            countryCode = Przelewy24Defaults.DefaultCountry;

        // PickEmail chooses between the billing address email and the customer email. When it
        // yields null, registration stops with a localized NopException.
        var email = Przelewy24TextHelper.PickEmail(billingAddress?.Email, customerEmail)
            ?? throw new NopException(await _localizationService.GetResourceAsync("Plugins.Payments.Przelewy24.Register.EmailMissing"));

        var notificationUrl = GetNotificationUrl();
        // An overlong return or notification URL only produces a warning; the request is still
        // built with the URLs unchanged. A null returnUrl counts as length 0.
        if ((returnUrl ?? "").Length > Przelewy24Defaults.UrlMaxLength
            || notificationUrl.Length > Przelewy24Defaults.UrlMaxLength)
        {
            await _logger.WarningAsync(
                $"The Przelewy24 request holds an address longer than {Przelewy24Defaults.UrlMaxLength} characters. Return URL: {returnUrl}. Notification URL: {notificationUrl}",
                null, null);
        }

        // Method and Channel become null rather than zero or negative. TimeLimit is clamped to
        // 0..99, so 120 becomes 99 and -5 becomes 0.
        var request = new P24RegisterTransactionRequest
        {
            MerchantId = settings.MerchantId,
            PosId = GetPosId(settings),
            SessionId = transaction.SessionId,
            Amount = transaction.Amount,
            Currency = transaction.CurrencyCode,
            Description = Przelewy24TextHelper.Description(settings.Description, orderNumber, store?.Name),
            Email = email,
            Client = Przelewy24TextHelper.Client(billingAddress?.FirstName, billingAddress?.LastName),
            Address = Przelewy24TextHelper.Address(billingAddress?.Address1, billingAddress?.Address2),
            Zip = Przelewy24TextHelper.Truncate(billingAddress?.ZipPostalCode, Przelewy24Defaults.ZipMaxLength),
            City = Przelewy24TextHelper.Truncate(billingAddress?.City, Przelewy24Defaults.CityMaxLength),
            Country = countryCode,
            Phone = Przelewy24TextHelper.Phone(billingAddress?.PhoneNumber, countryCode),
            Language = Przelewy24LanguageHelper.Map(language?.LanguageCulture),
            Method = transaction.MethodId > 0 ? transaction.MethodId : null,
            UrlReturn = returnUrl,
            UrlStatus = notificationUrl,
            TimeLimit = Math.Clamp(settings.TimeLimit, 0, 99),
            Channel = settings.Channel > 0 ? settings.Channel : null,
            WaitForResult = settings.WaitForResult,
            RegulationAccept = transaction.RegulationAccept,
            Encoding = Przelewy24Defaults.DefaultEncoding
        };

        // The signature is computed last, from the request's own session id, merchant id, amount
        // and currency plus the trimmed CRC key. Changing any of those fields after this line
        // would leave Sign out of step with them.
        request.Sign = Przelewy24SignHelper.RegisterSign(request.SessionId, request.MerchantId,
            request.Amount, request.Currency, settings.CrcKey.Trim());

        return request;
    }

    /// <summary>
    /// Marks a pending refund as refunded or failed and adds an order note.
    /// </summary>
    public async Task NotifyRefundProcessedAsync(Przelewy24Refund refund, bool completed, string source, long amount)
    {
        // Only a refund still in Requested changes. A repeated notification for a settled refund
        // does nothing, so it cannot flip Completed to Rejected or add a second note.
        if (refund.Status != Przelewy24RefundStatus.Requested)
            return;

        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);

        refund.Status = completed ? Przelewy24RefundStatus.Completed : Przelewy24RefundStatus.Rejected;
        refund.Message = completed
            ? $"Zwrot potwierdzony przez Przelewy24 - {source}."
            : $"Zwrot odrzucony przez Przelewy24 - nie zgadza się suma albo waluta - {source}.";

        // The refund is saved before the missing-order check, so its new status is stored even
        // when the order no longer exists.
        await _transactionService.UpdateRefundAsync(refund);

        if (order is null)
            return;

        // The note shows the notification amount when it is positive, otherwise the stored refund
        // amount, formatted in the refund's currency.
        var sum = Przelewy24Amount.Format(amount > 0 ? amount : refund.Amount, refund.CurrencyCode);

        if (completed)
        {
            await SaveOrderNoteAsync(order,
                $"Przelewy24 - zwrot {refund.RefundsUuid} w kwocie {sum} został zatwierdzony przez Przelewy24.",
                false, false);
        }
        else
        {
            // The rejection note is flagged as an error, so SaveOrderNoteAsync also writes it to
            // the error log.
            await SaveOrderNoteAsync(order,
                $"Przelewy24 - zwrot {refund.RefundsUuid} w kwocie {sum} został odrzucony przez Przelewy24 (nie zgadza się kwota albo waluta).",
                true, false);
        }
    }

    /// <summary>
    /// Basket version for the availability filter. Changes when the cart, checkout attributes,
    /// shipping choice, addresses, discounts, reward points or the total change.
    /// </summary>
    public async Task<string> GetCartVersionAsync(Customer customer, int storeId, IList<ShoppingCartItem> cart,
        decimal orderTotal, string currencyCode)
    {
        // Checkout attributes, shipping option, pickup point and the reward-points flag are read
        // for this store. Coupon and gift card codes are read without a store id.
        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(customer,
            NopCustomerDefaults.CheckoutAttributes, storeId);

        var shipping = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);

        var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
            NopCustomerDefaults.SelectedPickupPointAttribute, storeId);

        var coupon = await _genericAttributeService.GetAttributeAsync<string>(customer,
            NopCustomerDefaults.DiscountCouponCodeAttribute);

        var giftCards = await _genericAttributeService.GetAttributeAsync<string>(customer,
            NopCustomerDefaults.GiftCardCouponCodesAttribute);

        var rewards = await _genericAttributeService.GetAttributeAsync<bool>(customer,
            NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);

        // Each cart line supplies product, attributes XML, quantity, entered price and rental
        // dates. Shipping becomes "name|system name" and pickup becomes "id|provider", or "" when
        // not chosen. Coupon and gift card codes are joined with "|". All of these, the two
        // address ids, the reward flag, the total and the currency go into
        // Przelewy24CartFingerprint.Compute.
        return Przelewy24CartFingerprint.Compute(
            cart.Select(sci => new Przelewy24CartFingerprint.Item(sci.ProductId, sci.AttributesXml, sci.Quantity,
                sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc)),
            checkoutAttributes,
            shipping == null ? "" : shipping.Name + "|" + shipping.ShippingRateComputationMethodSystemName,
            pickupPoint == null ? "" : pickupPoint.Id + "|" + pickupPoint.ProviderSystemName,
            customer.BillingAddressId, customer.ShippingAddressId, coupon + "|" + giftCards, rewards,
            orderTotal, currencyCode);
    }
    #endregion
}
