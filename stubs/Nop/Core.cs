// Stand-in for the host shop's core API (Nop.Core): base entity, context, caching, configuration,
// http and infrastructure types that the plug-in calls, with plain working implementations.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException() { }
        public NopException(string message) : base(message) { }
        public NopException(string messageFormat, params object[] args) : base(string.Format(messageFormat, args)) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class CommonHelper
    {
        private static readonly Regex EmailRegex = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsValidEmail(string email) =>
            !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email.Trim());

        /// <summary>Converts a value by the type converters, as the host does for settings and attributes.</summary>
        public static object To(object value, Type destinationType)
        {
            if (value == null)
                return null;
            var sourceType = value.GetType();
            if (destinationType.IsAssignableFrom(sourceType))
                return value;
            var underlying = Nullable.GetUnderlyingType(destinationType) ?? destinationType;
            if (value is string s && string.IsNullOrEmpty(s) && underlying != typeof(string))
                return destinationType.IsValueType ? Activator.CreateInstance(destinationType) : null;
            var converter = TypeDescriptor.GetConverter(underlying);
            if (converter.CanConvertFrom(sourceType))
                return converter.ConvertFrom(null, System.Globalization.CultureInfo.InvariantCulture, value);
            return Convert.ChangeType(value, underlying, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string ToInvariantString(object value) =>
            value == null ? null : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
    }

    /// <summary>Name/value pairs a payment form hands to the order (serialized to Order.CustomValuesXml).</summary>
    public class CustomValue
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public bool DisplayToCustomer { get; set; } = true;
    }

    public class CustomValues : List<CustomValue>
    {
        public object this[string name]
        {
            get => this.FirstOrDefault(v => v.Name == name)?.Value;
            set
            {
                var item = this.FirstOrDefault(v => v.Name == name);
                if (item == null)
                    Add(new CustomValue { Name = name, Value = value });
                else
                    item.Value = value;
            }
        }

        public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            foreach (var item in XDocument.Parse(customValuesXml).Root!.Elements("item"))
            {
                var display = (string)item.Element("displayToCustomer") != "false";
                if (!displayToCustomerOnly || display)
                    Add(new CustomValue { Name = (string)item.Element("key"), Value = (string)item.Element("value"), DisplayToCustomer = display });
            }
        }

        public string SerializeToXml()
        {
            if (Count == 0)
                return null;
            return new XElement("DictionarySerializer", this.Select(v => new XElement("item",
                new XElement("key", v.Name), new XElement("value", v.Value?.ToString() ?? ""),
                new XElement("displayToCustomer", v.DisplayToCustomer ? "true" : "false")))).ToString(SaveOptions.DisableFormatting);
        }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetCurrentIpAddress();
        string GetCurrentRequestProtocol();
        string GetStoreLocation(bool? useSsl = null);
    }

    /// <summary>Reads the request as the host does; the store location comes from the request's host.</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        public string GetCurrentIpAddress()
        {
            var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
            if (address == null)
                return "";
            return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        }

        public string GetCurrentRequestProtocol() =>
            _httpContextAccessor.HttpContext?.Request.IsHttps == true ? "https" : "http";

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
                return "http://localhost/";
            return $"{(useSsl ?? request.IsHttps ? "https" : "http")}://{request.Host}{request.PathBase}/";
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes?.ToList() ?? new List<string>();
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; }
        public int CacheTime { get; set; } = 60;

        public CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var key = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
            // Only Key is formatted with the key objects in this stub; nopCommerce's
            // CacheKey.Create also formats each prefix with the same key objects.
            if (keyObjects?.Any() == true)
                key.Key = string.Format(key.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
            return key;
        }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public interface ILocker
    {
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    /// <summary>In-process cache of the host (MemoryCache).</summary>
    public class MemoryCacheManager : IStaticCacheManager, ILocker
    {
        private readonly IMemoryCache _memoryCache;
        private readonly ConcurrentDictionary<string, DateTime> _locks = new();

        public MemoryCacheManager(IMemoryCache memoryCache) => _memoryCache = memoryCache;

        /// <summary>
        /// Collections of ids or entities go to string.Format unchanged here, whereas nopCommerce
        /// replaces such collections with a hash of their ids when building the key.
        /// </summary>
        private static object KeyParameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => parameter
        };

        public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            cacheKey.Create(KeyParameter, cacheKeyParameters);

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            PrepareKey(cacheKey, cacheKeyParameters);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (key.CacheTime <= 0)
                return await acquire();
            if (_memoryCache.TryGetValue(key.Key, out T value))
                return value;
            value = await acquire();
            if (value != null)
                _memoryCache.Set(key.Key, value, TimeSpan.FromMinutes(key.CacheTime));
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _memoryCache.Remove(PrepareKey(cacheKey, cacheKeyParameters).Key);
            return Task.CompletedTask;
        }

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var now = DateTime.UtcNow;
            var expiry = now + expirationTime;
            var taken = _locks.AddOrUpdate(resource, expiry, (_, current) => current > now ? current : expiry);
            if (taken != expiry)
                return false;
            try
            {
                await action();
                return true;
            }
            finally
            {
                _locks.TryRemove(new KeyValuePair<string, DateTime>(resource, expiry));
            }
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class that the setting service loads and stores per store.</summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        /// <summary>
        /// This stub serializes with System.Text.Json, while nopCommerce's session extensions use
        /// Newtonsoft.Json, so property naming and converter behaviour can differ.
        /// </summary>
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonSerializer.Serialize(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonSerializer.Deserialize<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        object ResolveUnregistered(Type type);
    }

    /// <summary>Resolves from the current request's scope, else from the root provider (as the host's engine does).</summary>
    public class NopEngine : IEngine
    {
        private readonly IServiceProvider _root;

        public NopEngine(IServiceProvider root) => _root = root;

        private IServiceProvider Provider =>
            _root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _root;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        /// <summary>
        /// GetRequiredService throws for an unregistered type in this stub, while nopCommerce's
        /// engine resolves through GetService and returns null.
        /// </summary>
        public object Resolve(Type type) => Provider.GetRequiredService(type);

        public object ResolveUnregistered(Type type) => ActivatorUtilities.CreateInstance(Provider, type);
    }

    public static class EngineContext
    {
        public static IEngine Current { get; private set; }

        public static void Create(IServiceProvider root) => Current = new NopEngine(root);
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
    }

    /// <summary>Files relative to the host's root folder; "~/" is that root.</summary>
    public class NopFileProvider : INopFileProvider
    {
        public NopFileProvider(string root) => Root = root;

        public string Root { get; }

        public string MapPath(string path)
        {
            path = (path ?? "").Replace("~/", "").TrimStart('/');
            return Path.Combine(Root, path);
        }

        public bool FileExists(string filePath) => File.Exists(filePath);
    }
}
