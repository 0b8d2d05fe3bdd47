// Stand-in host part: the public pages of the demo shop that the plug-in's jobs need - customer and currency
// switch, cart, checkout payment info (the plug-in's view component), confirm order, order pages, topics.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;

namespace NopHost.Controllers;

public record CheckoutModel(IPaymentMethod PaymentMethod, decimal? Total, IList<string> Errors);

public class ShopController : Controller
{
    private const string PaymentMethodSystemName = "Payments.Przelewy24";

    private readonly HostData _data;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IGenericAttributeService _genericAttributeService;

    public ShopController(HostData data, IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService, IOrderProcessingService orderProcessingService, IOrderService orderService,
        IPaymentPluginManager paymentPluginManager, IGenericAttributeService genericAttributeService)
    {
        _data = data;
        _workContext = workContext;
        _storeContext = storeContext;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _orderProcessingService = orderProcessingService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _genericAttributeService = genericAttributeService;
    }

    private async Task<IList<ShoppingCartItem>> CartAsync() =>
        await _shoppingCartService.GetShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id);

    private async Task<IPaymentMethod> PaymentMethodAsync()
    {
        var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(PaymentMethodSystemName);
        return paymentMethod != null && _paymentPluginManager.IsPluginActive(paymentMethod) ? paymentMethod : null;
    }

    public async Task<IActionResult> Index() => View(await CartAsync());

    public IActionResult SwitchCustomer(int id)
    {
        var customer = _data.Customers.GetById(id);
        if (customer == null)
            return NotFound();
        Response.Cookies.Append(WebWorkContext.CustomerCookieName, customer.CustomerGuid.ToString());
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> SetCurrency(string id)
    {
        var currency = _data.Currencies.Where(c => c.CurrencyCode.Equals(id, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (currency == null)
            return NotFound();
        await _workContext.SetWorkingCurrencyAsync(currency);
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> SetLanguage(int id)
    {
        await _workContext.SetWorkingLanguageAsync(_data.Languages.GetById(id));
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> AddToCart(int id, int quantity = 1)
    {
        var product = _data.Products.GetById(id);
        if (product == null)
            return NotFound();
        var warnings = await _shoppingCartService.AddToCartAsync(await _workContext.GetCurrentCustomerAsync(), product,
            ShoppingCartType.ShoppingCart, (await _storeContext.GetCurrentStoreAsync()).Id, quantity);
        return warnings.Any() ? View("Message", string.Join(" ", warnings)) : RedirectToRoute("ShoppingCart");
    }

    public async Task<IActionResult> ClearCart()
    {
        await _shoppingCartService.ClearShoppingCartAsync(await _workContext.GetCurrentCustomerAsync(), (await _storeContext.GetCurrentStoreAsync()).Id);
        return RedirectToRoute("ShoppingCart");
    }

    public async Task<IActionResult> Cart()
    {
        var cart = await CartAsync();
        return View(new CheckoutModel(null, (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal, new List<string>()));
    }

    [HttpGet]
    public async Task<IActionResult> PaymentInfo()
    {
        var paymentMethod = await PaymentMethodAsync();
        if (paymentMethod == null)
            return View("Message", "The Przelewy24 payment method is not installed or not active.");

        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
            NopCustomerDefaults.SelectedPaymentMethodAttribute, PaymentMethodSystemName, (await _storeContext.GetCurrentStoreAsync()).Id);
        if (paymentMethod.SkipPaymentInfo)
        {
            await _orderProcessingService.SetProcessPaymentRequestAsync(new ProcessPaymentRequest(), true);
            return RedirectToAction(nameof(Confirm));
        }

        var cart = await CartAsync();
        return View(new CheckoutModel(paymentMethod, (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal, new List<string>()));
    }

    [HttpPost]
    [ActionName(nameof(PaymentInfo))]
    public async Task<IActionResult> PaymentInfoPost()
    {
        var paymentMethod = await PaymentMethodAsync();
        if (paymentMethod == null)
            return RedirectToAction(nameof(PaymentInfo));
        // The form goes straight into the payment request without ValidatePaymentFormAsync, unlike
        // nopCommerce's checkout, which calls it first and stays on the payment info page with its
        // warnings.
        await _orderProcessingService.SetProcessPaymentRequestAsync(await paymentMethod.GetPaymentInfoAsync(Request.Form), true);
        return RedirectToAction(nameof(Confirm));
    }

    [HttpGet]
    public async Task<IActionResult> Confirm()
    {
        var cart = await CartAsync();
        return View(new CheckoutModel(await PaymentMethodAsync(), (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal, new List<string>()));
    }

    [HttpPost]
    [ActionName(nameof(Confirm))]
    public async Task<IActionResult> ConfirmPost(bool termsAccepted, [FromServices] OrderSettings orderSettings)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var paymentMethod = await PaymentMethodAsync();
        var errors = new List<string>();
        if (paymentMethod == null)
            errors.Add("The Przelewy24 payment method is not installed or not active.");
        else if (orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
            errors.Add("Please accept the terms of service.");

        if (!errors.Any())
        {
            var request = await _orderProcessingService.GetProcessPaymentRequestAsync() ?? new ProcessPaymentRequest();
            request.StoreId = store.Id;
            request.CustomerId = customer.Id;
            request.PaymentMethodSystemName = PaymentMethodSystemName;
            var result = await _orderProcessingService.PlaceOrderAsync(request);
            if (result.Success)
            {
                await _orderProcessingService.SetProcessPaymentRequestAsync(null);
                // The plug-in's PostProcessPaymentAsync is called directly, so the paid-order
                // check that nopCommerce's payment service makes before calling it does not happen
                // here.
                await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
                if (Response.StatusCode is 301 or 302)
                    return new EmptyResult();
                return RedirectToRoute("OrderConfirmedRedirection", new { orderId = result.PlacedOrder.Id });
            }
            errors.AddRange(result.Errors);
        }

        var cart = await CartAsync();
        return View(new CheckoutModel(paymentMethod, (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal, errors));
    }

    private async Task<Order> CustomerOrderAsync(int orderId)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        return order != null && order.CustomerId == (await _workContext.GetCurrentCustomerAsync()).Id ? order : null;
    }

    public async Task<IActionResult> Completed(int orderId)
    {
        var order = await CustomerOrderAsync(orderId);
        return order == null ? NotFound() : View("OrderDetails", order);
    }

    public async Task<IActionResult> OrderDetails(int orderId)
    {
        var order = await CustomerOrderAsync(orderId);
        return order == null ? NotFound() : View(order);
    }

    [HttpPost]
    public async Task<IActionResult> RePostPayment(int id)
    {
        var order = await CustomerOrderAsync(id);
        var paymentMethod = await PaymentMethodAsync();
        if (order == null || paymentMethod == null || !await paymentMethod.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId = id });
        await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return Response.StatusCode is 301 or 302 ? new EmptyResult() : RedirectToRoute("OrderDetails", new { orderId = id });
    }

    public IActionResult Login(string returnUrl) => View("Message", $"Sign-in is not part of the example host; this page is not yours ({returnUrl}).");

    public IActionResult Error() => View("Message", "An error occurred.");

    public IActionResult Topic(string seName, string systemName) =>
        View("Message", $"{seName ?? systemName}: the demo store's terms of service.");
}
