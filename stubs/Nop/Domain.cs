// Stand-in for the host shop's domain model (Nop.Core.Domain.*): the entities and settings classes
// with the properties that the plug-in and the example host read.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// A new Product here starts published, with order limits of 1 to 10000; nopCommerce's
        /// Product has no such initial values, so there they come from whoever creates the product.
        /// </summary>
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        public bool IsShipEnabled { get; set; }
        public bool ManageInventory { get; set; }
        public int StockQuantity { get; set; }
        public int OrderMinimumQuantity { get; set; } = 1;
        public int OrderMaximumQuantity { get; set; } = 10000;
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public bool IsGuest { get; set; }
        public bool Deleted { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string DiscountCouponCodeAttribute => "DiscountCouponCode";
        public static string GiftCardCouponCodesAttribute => "GiftCardCouponCodes";
        public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";
        public static string AdminAreaStoreScopeConfigurationAttribute => "AdminAreaStoreScopeConfiguration";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; } = true;
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Debug = 10,
        Information = 20,
        Warning = 30,
        Error = 40
    }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    using Nop.Core.Domain.Payments;

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        /// <summary>
        /// The enum is held directly in this stub; nopCommerce's ShoppingCartItem keeps
        /// ShoppingCartTypeId and maps this property onto it.
        /// </summary>
        public ShoppingCartType ShoppingCartType { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public int Quantity { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        /// <summary>
        /// OrderStatus and PaymentStatus are plain enum properties in this stub, whereas
        /// nopCommerce's Order stores OrderStatusId and PaymentStatusId and derives these from
        /// them.
        /// </summary>
        public OrderStatus OrderStatus { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public int CustomerLanguageId { get; set; }
        public decimal OrderSubtotalInclTax { get; set; }
        public decimal OrderShippingInclTax { get; set; }
        public string ShippingMethod { get; set; }
        public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal PriceInclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string ShippingRateComputationMethodSystemName { get; set; }
        public decimal Rate { get; set; }
        public string Name { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProviderSystemName { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hosts { get; set; }
        public int DisplayOrder { get; set; }
    }
}
