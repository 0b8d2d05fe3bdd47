// Stand-in for the host shop's cart, order, payment and plug-in services (Nop.Services.Orders / Payments / Plugins):
// cart totals with the payment method's fee, order placement from the cart through the payment method,
// mark-as-paid, refunds through the payment method and offline, and the plug-in list.
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Orders
{
    public class AppliedGiftCard
    {
        public decimal AmountCanBeUsed { get; set; }
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true,
            bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true);
        Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task ClearShoppingCartAsync(Customer customer, int storeId);
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);
        Task<decimal?> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<bool> IsFreeShippingAsync(IList<ShoppingCartItem> cart);
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task UpdateOrderAsync(Order order);
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
        public void AddError(string error) => Errors.Add(error);
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);
        Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync();
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<bool> CanRefundAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly HostData _data;
        private readonly IProductService _productService;

        public ShoppingCartService(HostData data, IProductService productService)
        {
            _data = data;
            _productService = productService;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(_data.CartItems.Where(i => i.CustomerId == customer.Id &&
                (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)));

        public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1)
        {
            // The existing line is matched by product only, unlike nopCommerce, which also matches
            // attributes, so attributes play no part when quantities are merged here; the merged
            // quantity is what gets checked, e.g. 3 in the cart plus 2 added tests 5.
            var item = (await GetShoppingCartAsync(customer, shoppingCartType, storeId)).FirstOrDefault(i => i.ProductId == product.Id);
            var newQuantity = (item?.Quantity ?? 0) + quantity;
            var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, null, 0, quantity: newQuantity);
            if (warnings.Any())
                return warnings;
            if (item != null)
                item.Quantity = newQuantity;
            else
                _data.CartItems.Insert(new ShoppingCartItem { CustomerId = customer.Id, ProductId = product.Id, StoreId = storeId, ShoppingCartType = shoppingCartType, Quantity = quantity, CreatedOnUtc = DateTime.UtcNow });
            return warnings;
        }

        /// <summary>
        /// Only an empty cart or a cart spanning several stores gives a warning here; both
        /// checkout-attribute arguments are ignored, while nopCommerce also validates checkout
        /// attributes.
        /// </summary>
        public Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            IList<string> warnings = new List<string>();
            if (!shoppingCart.Any())
                warnings.Add("Your Shopping Cart is empty!");
            else if (shoppingCart.Select(i => i.StoreId).Distinct().Count() > 1)
                warnings.Add("Your cart holds items of several stores.");
            return Task.FromResult(warnings);
        }

        /// <summary>
        /// Only the standard checks run in this stub; the attribute, gift card, required-product
        /// and rental flags and arguments are ignored, though nopCommerce runs those checks too.
        /// </summary>
        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0, bool getStandardWarnings = true,
            bool getAttributesWarnings = true, bool getGiftCardWarnings = true, bool getRequiredProductWarnings = true, bool getRentalWarnings = true)
        {
            IList<string> warnings = new List<string>();
            if (product == null || product.Deleted)
                warnings.Add("Product is deleted.");
            else if (getStandardWarnings)
            {
                if (!product.Published)
                    warnings.Add($"Product '{product.Name}' is not published.");
                if (quantity < product.OrderMinimumQuantity)
                    warnings.Add($"The minimum quantity allowed for '{product.Name}' is {product.OrderMinimumQuantity}.");
                if (quantity > product.OrderMaximumQuantity)
                    warnings.Add($"The maximum quantity allowed for '{product.Name}' is {product.OrderMaximumQuantity}.");
                if (product.ManageInventory && quantity > product.StockQuantity)
                    warnings.Add(product.StockQuantity <= 0 ? $"'{product.Name}' is out of stock." : $"Only {product.StockQuantity} of '{product.Name}' are in stock.");
            }
            return Task.FromResult(warnings);
        }

        /// <summary>
        /// Discounts are never applied here, whatever includeDiscounts says: the line is the
        /// customer-entered price if above zero, else the product price, times the quantity, e.g. 2
        /// × 12.50 = 25.00 with a zero discount, while nopCommerce also applies discounts and
        /// attribute prices.
        /// </summary>
        public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
        {
            var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
            var unitPrice = shoppingCartItem.CustomerEnteredPrice > 0 ? shoppingCartItem.CustomerEnteredPrice : product?.Price ?? 0;
            return (unitPrice * shoppingCartItem.Quantity, 0, new List<Discount>(), null);
        }

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await _productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }

        public Task ClearShoppingCartAsync(Customer customer, int storeId)
        {
            _data.CartItems.DeleteWhere(i => i.CustomerId == customer.Id && i.StoreId == storeId && i.ShoppingCartType == ShoppingCartType.ShoppingCart);
            return Task.CompletedTask;
        }
    }

    /// <summary>Total = items + selected shipping option + the selected payment method's fee, rounded.</summary>
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly HostData _data;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPriceCalculationService _priceCalculationService;

        public OrderTotalCalculationService(HostData data, IShoppingCartService shoppingCartService, IGenericAttributeService genericAttributeService,
            IPaymentPluginManager paymentPluginManager, IPriceCalculationService priceCalculationService)
        {
            _data = data;
            _shoppingCartService = shoppingCartService;
            _genericAttributeService = genericAttributeService;
            _paymentPluginManager = paymentPluginManager;
            _priceCalculationService = priceCalculationService;
        }

        private Customer CartCustomer(IList<ShoppingCartItem> cart) => cart.Any() ? _data.Customers.GetById(cart[0].CustomerId) : null;

        public async Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await _shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
            return subTotal;
        }

        public async Task<decimal?> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart)
        {
            if (!await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
                return 0;
            // Shipping cost is only the rate stored on the customer's selected shipping option,
            // whereas nopCommerce computes it through its shipping services; no selection gives
            // null, which callers treat as shipping not yet chosen.
            var option = await _genericAttributeService.GetAttributeAsync<ShippingOption>(CartCustomer(cart), NopCustomerDefaults.SelectedShippingOptionAttribute, cart[0].StoreId);
            return option?.Rate;
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            // The percentage is taken of the item subtotal only, so a 2% fee on items of 50.00
            // gives 1.00 before rounding; nopCommerce takes it of the cart total without the fee.
            if (usePercentage && fee > 0)
                fee = await GetShoppingCartSubTotalAsync(cart) * fee / 100m;
            return await _priceCalculationService.RoundPriceAsync(fee);
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, List<AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            // No tax, discounts, gift cards or reward points enter this total, and those parts of
            // the result are always zero or empty, while nopCommerce's service calculates them.
            var empty = (new List<Discount>(), new List<AppliedGiftCard>());
            var shipping = cart.Any() ? await GetShoppingCartShippingTotalAsync(cart) : 0;
            if (shipping == null)
                return (null, 0, empty.Item1, empty.Item2, 0, 0);

            var fee = 0m;
            if (usePaymentMethodAdditionalFee && cart.Any())
            {
                var systemName = await _genericAttributeService.GetAttributeAsync<string>(CartCustomer(cart), NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
                if (paymentMethod != null && _paymentPluginManager.IsPluginActive(paymentMethod))
                    fee = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            }

            var total = await _priceCalculationService.RoundPriceAsync(await GetShoppingCartSubTotalAsync(cart) + shipping.Value + fee);
            return (Math.Max(total, 0), 0, empty.Item1, empty.Item2, 0, 0);
        }

        public async Task<bool> IsFreeShippingAsync(IList<ShoppingCartItem> cart) =>
            !await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
    }

    public class OrderService : IOrderService
    {
        private readonly HostData _data;
        public OrderService(HostData data) => _data = data;

        public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(_data.Orders.GetById(orderId));

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(orderGuid == Guid.Empty ? null : _data.Orders.Where(o => o.OrderGuid == orderGuid).FirstOrDefault());

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            Task.FromResult<IList<OrderItem>>(_data.OrderItems.Where(i => i.OrderId == orderId));

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
            Task.FromResult<IList<OrderNote>>(_data.OrderNotes.Where(n => n.OrderId == orderId));

        public Task InsertOrderNoteAsync(OrderNote orderNote)
        {
            _data.OrderNotes.Insert(orderNote);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing in this stub: orders live in memory, so changes made to an Order object are
        /// already kept, while nopCommerce writes the order to its database.
        /// </summary>
        public Task UpdateOrderAsync(Order order) => Task.CompletedTask;
    }

    /// <summary>Places orders from the cart through the payment method, and pays and refunds them.</summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private const string PaymentRequestSessionKey = "OrderPaymentInfo";

        private readonly HostData _data;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IOrderService _orderService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IProductService _productService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ISettingService _settingService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public OrderProcessingService(HostData data, IShoppingCartService shoppingCartService, IOrderTotalCalculationService orderTotalCalculationService,
            IOrderService orderService, IPaymentPluginManager paymentPluginManager, IProductService productService,
            IGenericAttributeService genericAttributeService, ISettingService settingService, IHttpContextAccessor httpContextAccessor)
        {
            _data = data;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderService = orderService;
            _paymentPluginManager = paymentPluginManager;
            _productService = productService;
            _genericAttributeService = genericAttributeService;
            _settingService = settingService;
            _httpContextAccessor = httpContextAccessor;
        }

        private Task AddNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// Checks gather their errors so one call lists them all; only a missing customer or an
        /// unselected shipping option returns at once. Unlike nopCommerce, taxes, discounts, gift
        /// cards and reward points play no part and no order-placed event is published.
        /// </summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new PlaceOrderResult();
            var customer = _data.Customers.GetById(processPaymentRequest.CustomerId);
            if (customer == null)
            {
                result.AddError("Customer is not set");
                return result;
            }
            if (customer.BillingAddressId == null)
                result.AddError("Billing address is not provided");

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart, null, true))
                result.AddError(warning);
            foreach (var item in cart)
                foreach (var warning in await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType,
                             await _productService.GetProductByIdAsync(item.ProductId), item.StoreId, item.AttributesXml, item.CustomerEnteredPrice, quantity: item.Quantity))
                    result.AddError(warning);
            if (!await ValidateMinOrderSubtotalAmountAsync(cart) || !await ValidateMinOrderTotalAmountAsync(cart))
                result.AddError("The order total is below the minimum");

            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod))
                result.AddError("Payment method couldn't be loaded");
            if (!result.Success)
                return result;

            var subTotal = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart);
            var shipping = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart);
            if (shipping == null)
            {
                result.AddError("Shipping method is not selected");
                return result;
            }
            var fee = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            var total = subTotal + shipping.Value + fee;

            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            processPaymentRequest.OrderTotal = total;
            // The payment method is always called, even for a zero total, whereas nopCommerce
            // skips the payment step for such an order and marks it paid.
            var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            if (!paymentResult.Success)
            {
                foreach (var error in paymentResult.Errors)
                    result.AddError(error);
                return result;
            }

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>();
            var primary = _data.Currencies.GetById(currencySettings.PrimaryStoreCurrencyId);
            var currency = (customer.CurrencyId is int currencyId ? _data.Currencies.GetById(currencyId) : null) ?? primary;
            var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, Nop.Core.Domain.Customers.NopCustomerDefaults.SelectedShippingOptionAttribute, processPaymentRequest.StoreId);
            var order = _data.Orders.Insert(new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId!.Value,
                ShippingAddressId = customer.ShippingAddressId,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = paymentResult.NewPaymentStatus,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CustomerCurrencyCode = currency.CurrencyCode,
                CurrencyRate = primary == null || primary.Rate == 0 ? 1 : currency.Rate / primary.Rate,
                CustomerLanguageId = customer.LanguageId ?? _data.Languages.All().OrderBy(l => l.DisplayOrder).First().Id,
                OrderSubtotalInclTax = subTotal,
                OrderShippingInclTax = shipping.Value,
                ShippingMethod = shippingOption?.Name,
                PaymentMethodAdditionalFeeInclTax = fee,
                OrderTotal = total,
                AuthorizationTransactionId = paymentResult.AuthorizationTransactionId,
                CaptureTransactionId = paymentResult.CaptureTransactionId,
                CustomValuesXml = processPaymentRequest.CustomValues.SerializeToXml(),
                CreatedOnUtc = DateTime.UtcNow
            });
            // The order number is just the id here; nopCommerce builds it from the custom order
            // number mask in its order settings.
            order.CustomOrderNumber = order.Id.ToString();

            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                var line = (await _shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
                _data.OrderItems.Insert(new OrderItem { OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity, UnitPriceInclTax = line / item.Quantity, PriceInclTax = line });
                if (product.ManageInventory)
                    product.StockQuantity -= item.Quantity;
            }

            await _shoppingCartService.ClearShoppingCartAsync(customer, processPaymentRequest.StoreId);
            await AddNoteAsync(order, "Order placed");
            // OrderStatus stays Pending even when the payment result is Paid; nopCommerce moves a
            // paid or authorized pending order on to Processing.
            if (order.PaymentStatus == PaymentStatus.Paid)
                order.PaidDateUtc = DateTime.UtcNow;
            result.PlacedOrder = order;
            return result;
        }

        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
        {
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session == null)
                return;
            if (processPaymentRequest == null)
            {
                await session.RemoveAsync(PaymentRequestSessionKey);
                return;
            }
            if (useNewOrderGuid)
                processPaymentRequest.OrderGuid = Guid.NewGuid();
            // Only the custom values, as strings, and the order guid are kept in the session,
            // while nopCommerce stores the whole request, so a request read back by
            // GetProcessPaymentRequestAsync here lacks its store, customer, total and payment
            // method.
            await session.SetAsync(PaymentRequestSessionKey, new Dictionary<string, string>(
                processPaymentRequest.CustomValues.Select(v => new KeyValuePair<string, string>(v.Name, v.Value?.ToString())))
            { ["__orderGuid"] = processPaymentRequest.OrderGuid.ToString() });
        }

        public async Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync()
        {
            var session = _httpContextAccessor.HttpContext?.Session;
            var values = session == null ? null : await session.GetAsync<Dictionary<string, string>>(PaymentRequestSessionKey);
            if (values == null)
                return null;
            var request = new ProcessPaymentRequest { OrderGuid = Guid.Parse(values["__orderGuid"]) };
            foreach (var (key, value) in values.Where(v => v.Key != "__orderGuid"))
                request.CustomValues[key] = value;
            return request;
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            !cart.Any() || await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart) >= (await _settingService.LoadSettingAsync<OrderSettings>()).MinOrderSubtotalAmount;

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            var minimum = (await _settingService.LoadSettingAsync<OrderSettings>()).MinOrderTotalAmount;
            var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
            return !cart.Any() || minimum <= 0 || total >= minimum;
        }

        public bool CanMarkOrderAsPaid(Order order) =>
            order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized && order.OrderStatus != OrderStatus.Cancelled;

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            if (order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
            await AddNoteAsync(order, "Order has been marked as paid");
        }

        private async Task<IPaymentMethod> PaymentMethodAsync(Order order) =>
            await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

        public async Task<bool> CanRefundAsync(Order order) =>
            order.OrderTotal > 0 && order.PaymentStatus == PaymentStatus.Paid && (await PaymentMethodAsync(order))?.SupportRefund == true;

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund) =>
            order.OrderTotal > 0 && amountToRefund > 0 && amountToRefund <= order.OrderTotal - order.RefundedAmount &&
            order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded &&
            (await PaymentMethodAsync(order))?.SupportPartiallyRefund == true;

        private async Task<IList<string>> RefundThroughPaymentMethodAsync(Order order, decimal amount, bool partial)
        {
            var refundResult = await (await PaymentMethodAsync(order)).RefundAsync(new RefundPaymentRequest
            {
                Order = order,
                AmountToRefund = amount,
                IsPartialRefund = partial
            });
            if (!refundResult.Success)
            {
                await AddNoteAsync(order, $"Unable to refund order. {string.Join(". ", refundResult.Errors)}");
                return refundResult.Errors;
            }
            order.RefundedAmount += amount;
            order.PaymentStatus = refundResult.NewPaymentStatus;
            await AddNoteAsync(order, $"Order has been {(partial ? "partially " : "")}refunded. Amount = {amount:0.00}");
            return refundResult.Errors;
        }

        public async Task<IList<string>> RefundAsync(Order order) =>
            await CanRefundAsync(order)
                ? await RefundThroughPaymentMethodAsync(order, order.OrderTotal, false)
                : new List<string> { "Cannot do refund for order." };

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund) =>
            await CanPartiallyRefundAsync(order, amountToRefund)
                ? await RefundThroughPaymentMethodAsync(order, amountToRefund, true)
                : new List<string> { "Cannot do partial refund for order." };

        public bool CanRefundOffline(Order order) => order.OrderTotal > 0 && order.PaymentStatus == PaymentStatus.Paid;

        public async Task RefundOfflineAsync(Order order)
        {
            if (!CanRefundOffline(order))
                throw new NopException("You can't refund this order");
            var amount = order.OrderTotal - order.RefundedAmount;
            order.RefundedAmount = order.OrderTotal;
            order.PaymentStatus = PaymentStatus.Refunded;
            await AddNoteAsync(order, $"Order has been marked as refunded. Amount = {amount:0.00}");
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) =>
            order.OrderTotal > 0 && amountToRefund > 0 && amountToRefund <= order.OrderTotal - order.RefundedAmount &&
            order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefundOffline(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await AddNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");
        }
    }
}

namespace Nop.Services.Payments
{
    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public CustomValues CustomValues { get; set; } = new();
    }

    public class ProcessPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
        public string AuthorizationTransactionId { get; set; }
        public string CaptureTransactionId { get; set; }
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportRefund { get; }
        bool SupportPartiallyRefund { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>A payment method is active when it is installed and named in PaymentSettings.ActivePaymentMethodSystemNames.</summary>
    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly ISettingService _settingService;

        public PaymentPluginManager(IPluginService pluginService, ISettingService settingService)
        {
            _pluginService = pluginService;
            _settingService = settingService;
        }

        /// <summary>
        /// The customer and storeId arguments are ignored here, while nopCommerce loads a plug-in
        /// only if it is allowed for that customer and store; an uninstalled plug-in gives null.
        /// </summary>
        public async Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPaymentMethod>(systemName);
            return descriptor?.Installed == true ? descriptor.Instance<IPaymentMethod>() : null;
        }

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            paymentMethod?.PluginDescriptor?.Installed == true &&
            _settingService.LoadSettingAsync<PaymentSettings>().Result.ActivePaymentMethodSystemNames
                .Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase);
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }

    /// <summary>What the host reads from a plug-in's plugin.json, plus its type and install state.</summary>
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string[] SupportedVersions { get; set; }
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public Type PluginType { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public bool Installed { get; set; }

        public T Instance<T>() where T : class, IPlugin
        {
            var instance = (T)EngineContext.Current.ResolveUnregistered(PluginType);
            instance.PluginDescriptor = this;
            return instance;
        }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync();
    }

    public class PluginService : IPluginService
    {
        private readonly IList<PluginDescriptor> _descriptors;
        public PluginService(IList<PluginDescriptor> descriptors) => _descriptors = descriptors;

        public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin =>
            Task.FromResult(_descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase) &&
                                                              typeof(TPlugin).IsAssignableFrom(d.PluginType)));

        public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync() => Task.FromResult(_descriptors);
    }
}
