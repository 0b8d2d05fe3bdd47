// Stand-in for the host shop's services (Nop.Services.*): the interfaces the plug-in calls, with plain working
// implementations over the in-memory host data (HostData).
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services
{
    public static class EnumExtensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true)
            where TEnum : struct, Enum
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues<TEnum>())
                items.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));
            return new SelectList(items, "Value", "Text", markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency);
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    }

    public class ProductService : IProductService
    {
        private readonly HostData _data;
        public ProductService(HostData data) => _data = data;
        public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(_data.Products.GetById(productId));
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency argument is ignored in this stub, and every value is rounded to two places
        /// with midpoints away from zero. nopCommerce rounds by the rounding type of the given
        /// currency or of the working currency.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }

    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;
        public PriceFormatter(IWorkContext workContext) => _workContext = workContext;

        /// <summary>
        /// This stub writes the price as invariant "0.00" followed by the currency code.
        /// nopCommerce formats it with the currency's custom formatting or display locale.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency) =>
            Task.FromResult(price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                            (showCurrency && targetCurrency != null ? " " + targetCurrency.CurrencyCode : ""));

        /// <summary>
        /// The showTax flag is ignored in this stub, so no tax suffix is ever added. nopCommerce
        /// appends the "incl./excl. tax" text when the flag is set.
        /// </summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax) =>
            await FormatPriceAsync(price, showCurrency, await _workContext.GetWorkingCurrencyAsync());
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    /// <summary>Attributes are kept per entity, key and store; complex values as JSON.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly HostData _data;
        public GenericAttributeService(HostData data) => _data = data;

        private List<GenericAttribute> Find(BaseEntity entity, string key, int storeId) =>
            _data.GenericAttributes.Where(a => a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name &&
                                               a.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && a.StoreId == storeId);

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = entity == null ? null : Find(entity, key, storeId).FirstOrDefault();
            if (string.IsNullOrEmpty(attribute?.Value))
                return Task.FromResult(defaultValue);
            var type = typeof(TPropType);
            var simple = type == typeof(string) || (Nullable.GetUnderlyingType(type) ?? type).IsPrimitive || type.IsEnum || type == typeof(decimal);
            return Task.FromResult(simple
                ? (TPropType)CommonHelper.To(attribute.Value, type)
                : JsonSerializer.Deserialize<TPropType>(attribute.Value));
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            _data.GenericAttributes.DeleteWhere(a => a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name &&
                                                     a.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && a.StoreId == storeId);
            var text = value switch
            {
                null => null,
                string s => s,
                _ when typeof(TPropType).IsPrimitive || typeof(TPropType).IsEnum || value is decimal => CommonHelper.ToInvariantString(value),
                _ => JsonSerializer.Serialize(value)
            };
            if (!string.IsNullOrEmpty(text))
                _data.GenericAttributes.Insert(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });
            return Task.CompletedTask;
        }
    }

    public class AddressService : IAddressService
    {
        private readonly HostData _data;
        public AddressService(HostData data) => _data = data;
        public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(_data.Addresses.GetById(addressId));
    }
}

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static Nop.Core.Caching.CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
    }

    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
        string GetSettingKey<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings are stored as "typename.property" per store; store 0 holds the shared value.</summary>
    public class SettingService : ISettingService
    {
        private readonly HostData _data;
        public SettingService(HostData data) => _data = data;

        private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static string ToText(object value) => value switch
        {
            null => "",
            IEnumerable<string> list when value is not string => string.Join(",", list),
            _ => CommonHelper.ToInvariantString(value)
        };

        private static object FromText(string text, Type type) =>
            type == typeof(List<string>)
                ? text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList()
                : CommonHelper.To(text, type);

        public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            key = key.Trim().ToLowerInvariant();
            var setting = _data.Settings.Where(s => s.Name == key && s.StoreId == storeId).FirstOrDefault();
            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = _data.Settings.Where(s => s.Name == key && s.StoreId == 0).FirstOrDefault();
            return Task.FromResult(setting);
        }

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.CanRead && p.CanWrite))
            {
                var setting = await GetSettingAsync(Key(type, property.Name), storeId, true);
                if (setting != null)
                    property.SetValue(settings, FromText(setting.Value, property.PropertyType));
            }
            return settings;
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
            (T)await LoadSettingAsync(typeof(T), storeId);

        private Task SetSettingAsync(string key, object value, int storeId)
        {
            var setting = _data.Settings.Where(s => s.Name == key && s.StoreId == storeId).FirstOrDefault();
            if (setting != null)
                setting.Value = ToText(value);
            else
                _data.Settings.Insert(new Setting { Name = key, Value = ToText(value), StoreId = storeId });
            return Task.CompletedTask;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                await SetSettingAsync(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
        }

        public string GetSettingKey<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector) where T : ISettings, new() =>
            Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
            SetSettingAsync(GetSettingKey(settings, keySelector), keySelector.Compile()(settings), storeId);

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
            {
                var key = GetSettingKey(settings, keySelector);
                _data.Settings.DeleteWhere(s => s.Name == key && s.StoreId == storeId);
            }
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            await GetSettingAsync(GetSettingKey(settings, keySelector), storeId) != null;

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            _data.Settings.DeleteWhere(s => s.Name.StartsWith(prefix, StringComparison.Ordinal));
            return Task.CompletedTask;
        }

        /// <summary>
        /// This stub keeps no cache, so this method does nothing. The clearCache arguments of the
        /// save methods have no effect either.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<string> GetCustomerFullNameAsync(Customer customer);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
        Task<Customer> InsertGuestCustomerAsync();
    }

    public class CustomerService : ICustomerService
    {
        private readonly HostData _data;
        public CustomerService(HostData data) => _data = data;

        public Task<Customer> GetCustomerByIdAsync(int customerId) => Task.FromResult(_data.Customers.GetById(customerId));

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
            Task.FromResult(_data.Customers.Where(c => c.CustomerGuid == customerGuid).FirstOrDefault());

        public Task<string> GetCustomerFullNameAsync(Customer customer) =>
            Task.FromResult($"{customer?.FirstName} {customer?.LastName}".Trim());

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            Task.FromResult(customer?.BillingAddressId is int id ? _data.Addresses.GetById(id) : null);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) =>
            Task.FromResult(customer?.ShippingAddressId is int id ? _data.Addresses.GetById(id) : null);

        public Task<Customer> InsertGuestCustomerAsync() =>
            Task.FromResult(_data.Customers.Insert(new Customer { CustomerGuid = Guid.NewGuid(), IsGuest = true }));
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    /// <summary>Rates are relative to the primary store currency (rate 1).</summary>
    public class CurrencyService : ICurrencyService
    {
        private readonly HostData _data;
        private readonly Nop.Services.Configuration.ISettingService _settingService;

        public CurrencyService(HostData data, Nop.Services.Configuration.ISettingService settingService)
        {
            _data = data;
            _settingService = settingService;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(_data.Currencies.GetById(currencyId));

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(_data.Currencies.Where(c => c.CurrencyCode.Equals(currencyCode?.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault());

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var settings = await _settingService.LoadSettingAsync<CurrencySettings>();
            var primary = _data.Currencies.GetById(settings.PrimaryStoreCurrencyId);
            if (primary == null || targetCurrency == null || primary.Rate == 0)
                return amount;
            return amount * targetCurrency.Rate / primary.Rate;
        }
    }

    public class CountryService : ICountryService
    {
        private readonly HostData _data;
        public CountryService(HostData data) => _data = data;
        public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(_data.Countries.GetById(countryId));
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<in T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands an event to every registered consumer of its type.</summary>
    public class EventPublisher : IEventPublisher
    {
        private readonly IServiceProvider _serviceProvider;
        public EventPublisher(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// In this stub an exception thrown by one consumer stops the loop and reaches the caller.
        /// nopCommerce's publisher catches and logs each consumer's exception and moves on to the
        /// next consumer.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in (IEnumerable<IConsumer<TEvent>>)_serviceProvider.GetService(typeof(IEnumerable<IConsumer<TEvent>>)))
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task<string> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity;
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();
        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value) where TSettings : ISettings, new();
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public class LanguageService : ILanguageService
    {
        private readonly HostData _data;
        public LanguageService(HostData data) => _data = data;

        /// <summary>
        /// The storeId argument is ignored in this stub. nopCommerce keeps only the languages
        /// mapped to the store when storeId is above zero.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
            Task.FromResult<IList<Language>>(_data.Languages.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ToList());

        public Task<Language> GetLanguageByIdAsync(int languageId) => Task.FromResult(_data.Languages.GetById(languageId));
    }

    /// <summary>Resources per language; localized values of entity properties and of settings.</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly HostData _data;
        private readonly IWorkContext _workContext;
        private readonly Nop.Services.Configuration.ISettingService _settingService;

        public LocalizationService(HostData data, IWorkContext workContext, Nop.Services.Configuration.ISettingService settingService)
        {
            _data = data;
            _workContext = workContext;
            _settingService = settingService;
        }

        public async Task<string> GetResourceAsync(string resourceKey) =>
            await GetResourceAsync(resourceKey, (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        public Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? "").Trim().ToLowerInvariant();
            var resource = _data.Resources.Where(r => r.LanguageId == languageId && r.ResourceName == key).FirstOrDefault();
            if (resource != null)
                return Task.FromResult(resource.ResourceValue);
            if (!string.IsNullOrEmpty(defaultValue))
                return Task.FromResult(defaultValue);
            return Task.FromResult(returnEmptyIfNotFound ? "" : resourceKey ?? "");
        }

        private string LocalizedValue(int entityId, string group, string key, int languageId) =>
            _data.LocalizedProperties.Where(p => p.EntityId == entityId && p.LocaleKeyGroup == group && p.LocaleKey == key && p.LanguageId == languageId)
                .FirstOrDefault()?.LocaleValue;

        /// <summary>
        /// The ensureTwoPublishedLanguages flag is ignored here and in GetLocalizedSettingAsync, so
        /// localized values are read even when only one language is published. In that case
        /// nopCommerce skips them and returns the default value.
        /// </summary>
        public async Task<string> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity
        {
            var language = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var value = LocalizedValue(entity.Id, typeof(TEntity).Name, ((MemberExpression)keySelector.Body).Member.Name, language);
            if (string.IsNullOrEmpty(value) && returnDefaultValue)
                value = keySelector.Compile()(entity)?.ToString();
            return value;
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var text = await GetResourceAsync(key, languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0, returnEmptyIfNotFound: true);
            return string.IsNullOrEmpty(text) ? Regex.Replace(enumValue.ToString()!, "(\\B[A-Z])", " $1") : text;
        }

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            var setting = await _settingService.GetSettingAsync(_settingService.GetSettingKey(settings, keySelector), storeId, true);
            if (setting == null)
                return null;
            var value = LocalizedValue(setting.Id, nameof(Setting), nameof(Setting.Value), languageId);
            return string.IsNullOrEmpty(value) && returnDefaultValue ? setting.Value : value;
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value) where TSettings : ISettings, new()
        {
            var setting = await _settingService.GetSettingAsync(_settingService.GetSettingKey(settings, keySelector));
            if (setting == null)
                return;
            _data.LocalizedProperties.DeleteWhere(p => p.EntityId == setting.Id && p.LocaleKeyGroup == nameof(Setting) && p.LanguageId == languageId);
            if (!string.IsNullOrEmpty(value))
                _data.LocalizedProperties.Insert(new LocalizedProperty { EntityId = setting.Id, LocaleKeyGroup = nameof(Setting), LocaleKey = nameof(Setting.Value), LanguageId = languageId, LocaleValue = value });
        }

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var language in _data.Languages.Where(l => languageId == null || l.Id == languageId))
            foreach (var (name, value) in resources)
            {
                var key = name.Trim().ToLowerInvariant();
                var resource = _data.Resources.Where(r => r.LanguageId == language.Id && r.ResourceName == key).FirstOrDefault();
                if (resource != null)
                    resource.ResourceValue = value;
                else
                    _data.Resources.Insert(new LocaleStringResource { LanguageId = language.Id, ResourceName = key, ResourceValue = value });
            }
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
            _data.Resources.DeleteWhere(r => (languageId == null || r.LanguageId == languageId) && r.ResourceName.StartsWith(prefix, StringComparison.Ordinal));
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>The host's system log (in memory, shown on the host's log page).</summary>
    public class DefaultLogger : ILogger
    {
        private readonly HostData _data;
        public DefaultLogger(HostData data) => _data = data;

        private Task InsertAsync(LogLevel level, string message, Exception exception)
        {
            _data.Logs.Insert(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
            return Task.CompletedTask;
        }

        /// <summary>
        /// The customer argument is ignored in this stub, and no customer, IP address or page URL
        /// is stored with the entry. nopCommerce's logger records all three.
        /// </summary>
        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(LogLevel.Information, message, exception);
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(LogLevel.Warning, message, exception);
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(LogLevel.Error, message, exception);
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService : IScheduleTaskService
    {
        private readonly HostData _data;
        public ScheduleTaskService(HostData data) => _data = data;

        public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
            Task.FromResult(_data.ScheduleTasks.Where(t => t.Type.Trim().Equals(type?.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault());

        public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
            Task.FromResult<IList<ScheduleTask>>(_data.ScheduleTasks.Where(t => showHidden || t.Enabled));

        public Task InsertTaskAsync(ScheduleTask task)
        {
            _data.ScheduleTasks.Insert(task);
            return Task.CompletedTask;
        }

        public Task DeleteTaskAsync(ScheduleTask task)
        {
            _data.ScheduleTasks.Delete(task);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService : IStoreService
    {
        private readonly HostData _data;
        public StoreService(HostData data) => _data = data;
        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(_data.Stores.GetById(storeId));
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
    }

    /// <summary>The demo shop's prices include tax and no tax rate is configured.</summary>
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, 0m));
    }
}

namespace Nop.Services.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// This stub always names the same theme. nopCommerce picks the theme from the store's
        /// settings or the customer's choice.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}
