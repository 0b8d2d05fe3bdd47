// Stand-in host part: the demo store's data (stores, currencies, languages, customers, products, host settings).
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services;

namespace NopHost;

public static class HostSeed
{
    public static void Seed(HostData data)
    {
        data.Stores.Insert(new Store { Name = "Demo store", Url = "http://127.0.0.1:5080/", Hosts = "127.0.0.1:5080,localhost:5080,localhost", DisplayOrder = 1 });
        data.Stores.Insert(new Store { Name = "Second store", Url = "http://second.localhost/", Hosts = "second.localhost", DisplayOrder = 2 });

        var pln = data.Currencies.Insert(new Currency { Name = "Polish zloty", CurrencyCode = "PLN", Rate = 1m, DisplayOrder = 1 });
        data.Currencies.Insert(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.23m, DisplayOrder = 2 });

        data.Languages.Insert(new Language { Name = "English", LanguageCulture = "en-US", DisplayOrder = 1 });
        data.Languages.Insert(new Language { Name = "Polski", LanguageCulture = "pl-PL", DisplayOrder = 2 });

        var poland = data.Countries.Insert(new Country { Name = "Poland", TwoLetterIsoCode = "PL" });
        data.Countries.Insert(new Country { Name = "Germany", TwoLetterIsoCode = "DE" });

        AddCustomer(data, "jan.kowalski@example.com", "Jan", "Kowalski", poland.Id, "Warszawa", "ul. Marszalkowska 10", "00-001", "600 700 800");
        AddCustomer(data, "anna.nowak@example.com", "Anna", "Nowak", poland.Id, "Krakow", "ul. Dluga 5", "31-147", "+48 501 502 503");

        data.Products.Insert(new Product { Name = "Coffee mug", ShortDescription = "Ceramic, 300 ml", Sku = "MUG-300", Gtin = "5901234123457", Price = 49.99m });
        data.Products.Insert(new Product { Name = "Travel backpack", ShortDescription = "30 l, waterproof", Sku = "BAG-30", Price = 249.00m, IsShipEnabled = true });
        data.Products.Insert(new Product { Name = "E-book: Polish cooking", Sku = "EBOOK-PL", Price = 19.90m, ManageInventory = true, StockQuantity = 5 });

        void Set(string name, string value) => data.Settings.Insert(new Setting { Name = name, Value = value });
        Set("currencysettings.primarystorecurrencyid", pln.Id.ToString());
        Set("ordersettings.termsofserviceonorderconfirmpage", "True");
        Set("ordersettings.minordersubtotalamount", "0");
        Set("ordersettings.minordertotalamount", "0");
        Set("shoppingcartsettings.roundpricesduringcalculation", "True");
        Set("shippingsettings.allowpickupinstore", "False");
        Set("commonsettings.popupfortermsofservicelinks", "True");
        Set("paymentsettings.activepaymentmethodsystemnames", "");

        foreach (var language in data.Languages.All())
            data.Resources.Insert(new LocaleStringResource { LanguageId = language.Id, ResourceName = "checkout.termsofservice.iaccept", ResourceValue = "I agree with the terms of service" });
    }

    private static void AddCustomer(HostData data, string email, string firstName, string lastName, int countryId, string city, string street, string zip, string phone)
    {
        var address = data.Addresses.Insert(new Address
        {
            FirstName = firstName, LastName = lastName, Email = email, CountryId = countryId,
            City = city, Address1 = street, ZipPostalCode = zip, PhoneNumber = phone
        });
        var customer = data.Customers.Insert(new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = email, FirstName = firstName, LastName = lastName,
            BillingAddressId = address.Id, ShippingAddressId = address.Id
        });
        data.GenericAttributes.Insert(new GenericAttribute
        {
            EntityId = customer.Id, KeyGroup = nameof(Customer), Key = NopCustomerDefaults.SelectedShippingOptionAttribute, StoreId = 1,
            Value = System.Text.Json.JsonSerializer.Serialize(new ShippingOption { Name = "Courier", Rate = 15m, ShippingRateComputationMethodSystemName = "Shipping.FixedByWeightByTotal" })
        });
    }
}
