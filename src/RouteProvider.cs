/*
 * Maps five named controller routes to actions of the Przelewy24Payment controller, taking each
 * route name and URL pattern from Przelewy24Defaults. The notification and refund notification
 * routes use their URLs as they are. The redirect, start-payment and return routes are prefixed
 * with the language route pattern. The provider reports a priority of -100, which the framework
 * uses when ordering route providers.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using Nop.Web.Framework.Mvc.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace MelveVo.Plugin.Payments.Przelewy24Payment
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            // The language pattern is read once and prepended to three of the five URL patterns
            // below.
            var language = GetLanguageRoutePattern();

            // This route and the next have no language prefix, so their paths are exactly the
            // Przelewy24Defaults URLs whatever language pattern is in use.
            endpointRouteBuilder.MapControllerRoute(
                Przelewy24Defaults.NotificationRoute,
                Przelewy24Defaults.NotificationUrl,
                new { controller = "Przelewy24Payment", action = "Notification" });

            endpointRouteBuilder.MapControllerRoute(
                Przelewy24Defaults.RefundNotificationRoute,
                Przelewy24Defaults.RefundNotificationUrl,
                new { controller = "Przelewy24Payment", action = "RefundNotification" });

            endpointRouteBuilder.MapControllerRoute(
                Przelewy24Defaults.RedirectHandlerRoute,
                language + Przelewy24Defaults.RedirectHandlerUrl,
                new { controller = "Przelewy24Payment", action = "RedirectHandler" });

            endpointRouteBuilder.MapControllerRoute(
                Przelewy24Defaults.StartPaymentRoute,
                language + Przelewy24Defaults.StartPaymentUrl,
                new { controller = "Przelewy24Payment", action = "StartPayment" });
            
            endpointRouteBuilder.MapControllerRoute(
                Przelewy24Defaults.ReturnHandlerRoute,
                language + Przelewy24Defaults.ReturnHandlerUrl,
                new { controller = "Przelewy24Payment", action = "ReturnHandler" });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority
        {
            get { return -100; }
        }
    }
}
