/*
 * Builds the gateway's cart lines in the payment currency, with two overloads. One overload reads
 * live shopping cart items and prices them through the cart and tax services. If the quote uses
 * another currency, it converts those prices from the primary store currency. The other overload
 * reads an order's stored items and multiplies their prices by a given rate. Both overloads round
 * each price with RoundAmountAsync, convert it to minor units, use the localized product name,
 * fall back to "prod_" plus the product id when the SKU is blank, and pass each line to
 * CreateCartItem.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.Przelewy24Payment.Data;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;
using MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Services
{
    public partial class Przelewy24PaymentManager : IPrzelewy24PaymentManager
    {
        /// <summary>
        ///     Komponuje pozycje koszyka w dokladnej walucie Przelewy24 (<c>quote.Currency</c>). Ceny produktow sa
        ///     pierwotnie w walucie sklepu i konwertuje je przez <see cref="Nop.Services.Directory.ICurrencyService" />.
        /// </summary>
        public async Task<List<P24CartItem>> BuildCartAsync(Przelewy24CartQuote quote, IList<ShoppingCartItem> cart,
            Nop.Core.Domain.Customers.Customer customer, Nop.Core.Domain.Stores.Store store)
        {
            var items = new List<P24CartItem>();
            var language = await GetLanguageAsync(quote.LanguageId);

            foreach (var shoppingCartItem in cart)
            {
                var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
                // A cart item whose product no longer exists is left out of the gateway cart.
                if (product == null)
                    continue;

                var subTotal = await _shoppingCartService.GetSubTotalAsync(shoppingCartItem, true);
                // The cart service's figure is passed through the tax service with tax included,
                // for this customer.
                var unitPrice = (await _taxService.GetProductPriceAsync(product, subTotal.subTotal, true, customer)).price;

                // The price is converted only when there is a quote currency and its rate is not
                // 1. Otherwise it stays in the primary store currency.
                var unitPriceInQuoteCurrency = quote.Currency != null && quote.Rate != 1m ?
                    await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(unitPrice, quote.Currency) :
                    unitPrice;

                // Rounds in the target currency, then scales to minor units away from zero. For
                // example, 19.99 becomes 1999.
                var amount = Przelewy24Amount.ToMinor(await RoundAmountAsync(unitPriceInQuoteCurrency, quote.Currency));

                // When no language was found, language id 0 is passed.
                var name = await _localizationService.GetLocalizedAsync(product, x => x.Name, language?.Id ?? 0);
                // A product with id 42 and a blank SKU becomes "prod_42".
                var sku = !string.IsNullOrWhiteSpace(product.Sku) ? product.Sku : $"prod_{product.Id}";

                items.Add(CreateCartItem(store, name, null, shoppingCartItem.Quantity, amount, sku));
            }

            return items;
        }

        /// <summary>
        ///     Komponuje pozycje koszyka dla doplaty do platnosci cyklicznej z pozycji <c>order</c>.
        ///     Ceny zapamietane w <see cref="OrderItem" /> sa przeliczane do waluty platnosci przez
        ///     <paramref name="rate" />/<paramref name="currency" />.
        /// </summary>
        public async Task<List<P24CartItem>> BuildCartAsync(Nop.Core.Domain.Orders.Order order, decimal rate,
            Nop.Core.Domain.Directory.Currency currency, Nop.Core.Domain.Stores.Store store)
        {
            var items = new List<P24CartItem>();

            // Prices come from the stored order items, not from the current catalog, so later
            // price changes do not affect them.
            foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
            {
                var product = await _productService.GetProductByIdAsync(orderItem.ProductId);

                // If the product was deleted, the line keeps a null name, and the SKU falls back
                // to the order item's product id.
                var name = product != null
                    ? await _localizationService.GetLocalizedAsync(product, x => x.Name, order.CustomerLanguageId)
                    : null;
                // For example, PriceInclTax 10.00 at rate 4.3 gives 43.00, which becomes 4300
                // minor units.
                var amount = Przelewy24Amount.ToMinor(await RoundAmountAsync(orderItem.PriceInclTax * rate, currency));
                var sku = !string.IsNullOrWhiteSpace(product?.Sku) ? product.Sku : $"prod_{orderItem.ProductId}";

                items.Add(CreateCartItem(store, name, null, orderItem.Quantity, amount, sku));
            }

            return items;
        }
    }
}
