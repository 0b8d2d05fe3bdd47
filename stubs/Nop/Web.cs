// Stand-in for the host shop's web framework (Nop.Web.Framework.*, Nop.Web.Areas.Admin.*): base controllers,
// view component, routing, model bases, filters, notifications, and the request's work and store context.
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    /// <summary>The current customer comes from the host's customer cookie; a new guest when there is none.</summary>
    public class WebWorkContext : IWorkContext
    {
        public const string CustomerCookieName = "NopHost.Customer";

        private readonly HostData _data;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private Customer _cachedCustomer;

        public WebWorkContext(HostData data, IHttpContextAccessor httpContextAccessor, ICustomerService customerService)
        {
            _data = data;
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;
            var context = _httpContextAccessor.HttpContext;
            if (Guid.TryParse(context?.Request.Cookies[CustomerCookieName], out var guid))
                _cachedCustomer = await _customerService.GetCustomerByGuidAsync(guid);
            if (_cachedCustomer == null || _cachedCustomer.Deleted)
            {
                _cachedCustomer = await _customerService.InsertGuestCustomerAsync();
                if (context?.Response.HasStarted == false)
                    context.Response.Cookies.Append(CustomerCookieName, _cachedCustomer.CustomerGuid.ToString());
            }
            return _cachedCustomer;
        }

        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            _cachedCustomer = customer;
            return Task.CompletedTask;
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var languages = _data.Languages.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ToList();
            return languages.FirstOrDefault(l => l.Id == customer.LanguageId) ?? languages.FirstOrDefault();
        }

        public async Task SetWorkingLanguageAsync(Language language) => (await GetCurrentCustomerAsync()).LanguageId = language?.Id;

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var currencies = _data.Currencies.Where(c => c.Published).OrderBy(c => c.DisplayOrder).ToList();
            return currencies.FirstOrDefault(c => c.Id == customer.CurrencyId) ?? currencies.FirstOrDefault();
        }

        public async Task SetWorkingCurrencyAsync(Currency currency) => (await GetCurrentCustomerAsync()).CurrencyId = currency?.Id;
    }

    /// <summary>The store whose hosts name the request's host, else the first; the admin's chosen store scope.</summary>
    public class WebStoreContext : IStoreContext
    {
        private readonly HostData _data;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IWorkContext _workContext;
        private readonly IGenericAttributeService _genericAttributeService;

        public WebStoreContext(HostData data, IHttpContextAccessor httpContextAccessor, IWorkContext workContext, IGenericAttributeService genericAttributeService)
        {
            _data = data;
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _genericAttributeService = genericAttributeService;
        }

        public Task<Store> GetCurrentStoreAsync()
        {
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value ?? "";
            var stores = _data.Stores.All().OrderBy(s => s.DisplayOrder).ToList();
            return Task.FromResult(stores.FirstOrDefault(s => (s.Hosts ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Contains(host, StringComparer.OrdinalIgnoreCase)) ?? stores.First());
        }

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_data.Stores.All().Count < 2)
                return 0;
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(await _workContext.GetCurrentCustomerAsync(),
                NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            return _data.Stores.GetById(storeId)?.Id ?? 0;
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Notifications are kept in TempData until the next page shows them.</summary>
    public class NotificationService : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
        }

        public static IList<NotifyData> Read(ITempDataDictionary tempData) =>
            tempData.TryGetValue(TempDataKey, out var value) && value is string json
                ? JsonSerializer.Deserialize<List<NotifyData>>(json)
                : new List<NotifyData>();

        private void Prepare(NotifyType type, string message, bool encode)
        {
            var tempData = _tempDataDictionaryFactory.GetTempData(_httpContextAccessor.HttpContext);
            var messages = Read(tempData);
            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[TempDataKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => Prepare(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Prepare(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Prepare(NotifyType.Error, message, encode);
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
        public Dictionary<string, string> CustomProperties { get; set; } = new();
    }

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name read from the locale resources in the working language.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current?.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Sign-in and permissions are not rebuilt by the stand-in host: the request is let through.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : ActionFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) => PermissionSystemName = permissionSystemName;

        public string PermissionSystemName { get; }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Func<TLocalizedModelLocal, int, Task> configure)
            where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, locale.LanguageId);
                locales.Add(locale);
            }
        }

        protected JsonResult ErrorJson(string error) => Json(new { error });
    }

    public abstract class BasePublicController : BaseController
    {
    }

    public abstract class BasePaymentController : BasePublicController
    {
    }

    /// <summary>Selects the action when the posted form holds one of the named buttons.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            return _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        CopyrightRemovalKey,
        Warning,
        Fail
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings) => SystemWarnings = systemWarnings;

        public IList<SystemWarningModel> SystemWarnings { get; }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) =>
            Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public abstract class BaseRouteProvider
    {
        /// <summary>
        /// The language segment of public routes: the stand-in host keeps languages out of its urls,
        /// so the pattern is empty.
        /// </summary>
        protected string GetLanguageRoutePattern() => string.Empty;
    }

    public interface INopUrlHelper
    {
        Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null);
    }

    /// <summary>Topic pages are served by the host under its "Topic" route.</summary>
    public class NopUrlHelper : INopUrlHelper
    {
        private readonly LinkGenerator _linkGenerator;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NopUrlHelper(LinkGenerator linkGenerator, IHttpContextAccessor httpContextAccessor)
        {
            _linkGenerator = linkGenerator;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// The protocol and host arguments are ignored, so this stub always returns a relative
        /// path. The system name is also passed as the slug. nopCommerce looks up the topic's SEO
        /// name and builds an absolute URL when a protocol is given.
        /// </summary>
        public Task<string> RouteTopicUrlAsync(string systemName, string protocol = null, string host = null, string fragment = null) =>
            Task.FromResult(_linkGenerator.GetPathByRouteValues(_httpContextAccessor.HttpContext, "Topic", new { SeName = systemName }, fragment: new FragmentString(fragment == null ? "" : "#" + fragment)));
    }
}
