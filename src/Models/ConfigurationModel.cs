/*
 * Carries the payment plugin's admin settings between the configuration page and its handler: each
 * editable setting is a property, most have a display-name resource key, and most are paired with
 * a boolean _OverrideForStore flag. Lookup data for the page travels alongside the settings: a
 * select list for the order-creation mode, method and channel lists with their selected ids,
 * masked copies of the two keys, and a per-language list for the redirection tip. The constructor
 * fills every collection except the select list, so a new model starts with empty lists rather
 * than nulls.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Properties

        /// <summary>
        /// Identifier of the store scope the form is edited for, kept beside the override flags
        /// that describe settings for that scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.UseSandbox")]
        public bool UseSandbox { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag is tied to its setting only by its name; no attribute or
        /// type links them, so renaming a setting means renaming its flag too.
        /// </summary>
        public bool UseSandbox_OverrideForStore { get; set; }

        #region API

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.MerchantId")]
        public int MerchantId { get; set; }

        public bool MerchantId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.PosId")]
        public int PosId { get; set; }

        public bool PosId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.CrcKey")]
        public string CrcKey { get; set; }
        public bool CrcKey_OverrideForStore { get; set; }

        /// <summary>
        /// A separate string from CrcKey with no override flag of its own; the model holds both and
        /// derives neither from the other.
        /// </summary>
        public string CrcKeyMasked { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.ApiKey")]
        public string ApiKey { get; set; }

        public bool ApiKey_OverrideForStore { get; set; }

        public string ApiKeyMasked { get; set; }

        /// <summary>
        /// ApiMode has no display resource and no override flag, unlike the settings around it.
        /// </summary>
        public string ApiMode { get; set; }
        #endregion

        /// <summary>
        /// The two notification URLs, showDebugInfo, StoreUrl and SerialNumber have no override
        /// flag, so this model offers no per-store choice for them.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.NotificationUrl")]
        public string NotificationUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.RefundNotificationUrl")]
        public string RefundNotificationUrl { get; set; }

        /// <summary>
        /// The mode is bound as an int id; CreateOrderModeValues supplies the dropdown and is the
        /// one collection the constructor leaves null, so it must be set before a view reads it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }

        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.ShowPaymentMethods")]
        public bool ShowPaymentMethods { get; set; }
        public bool ShowPaymentMethods_OverrideForStore { get; set; }

        /// <summary>
        /// Selected ids are kept apart from AvailableMethods, whose items also carry a Selected
        /// flag; the override flag for this setting is EnabledMethods_OverrideForStore, not named
        /// after this property.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.EnabledMethods")]
        public IList<int> SelectedMethodIds { get; set; }

        public bool EnabledMethods_OverrideForStore { get; set; }
        public IList<MethodListModel> AvailableMethods { get; set; }

        /// <summary>
        /// This flag and the error string sit beside the method list with neither a display
        /// resource nor an override flag.
        /// </summary>
        public bool MethodListLoaded { get; set; }
        public string MethodListError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.AcceptP24TermsInStore")]
        public bool AcceptP24TermsInStore { get; set; }
        public bool AcceptP24TermsInStore_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.RedirectionTip")]
        public string RedirectionTip { get; set; }
        public bool RedirectionTip_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.Description")]
        public string Description { get; set; }
        public bool Description_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.WaitForResult")]
        public bool WaitForResult { get; set; }

        public bool WaitForResult_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.TimeLimit")]
        public int TimeLimit { get; set; }
        public bool TimeLimit_OverrideForStore { get; set; }

        /// <summary>
        /// As with methods, the chosen channel ints are kept apart from AvailableChannels, and the
        /// matching override flag is named Channel_OverrideForStore.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.Channel")]
        public IList<int> SelectedChannels { get; set; }
        public bool Channel_OverrideForStore { get; set; }
        public IList<ChannelModel> AvailableChannels { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.SupportedCurrencies")]
        public string SupportedCurrencies { get; set; }
        public bool SupportedCurrencies_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.SendCart")]
        public bool SendCart { get; set; }
        public bool SendCart_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.CheckNotificationIp")]
        public bool CheckNotificationIp { get; set; }
        public bool CheckNotificationIp_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        /// <summary>
        /// A bool, not an amount: AdditionalFee holds the only fee number, and this flag sits
        /// beside it with its own override.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.StoreUrl")]
        public string StoreUrl { get; set; }

        //license
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.SerialNumber")]
        public string SerialNumber { get; set; }
        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// The trial end is held as a string, not a date, so any parsing or formatting happens
        /// outside this model.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// ConfigurationLocalizedModel holds only RedirectionTip, so the tip is the one setting
        /// with per-language copies.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Creating the lists here spares views and binding from null checks on a new model; the
        /// setters have no guard, so code that assigns null afterwards brings nulls back.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = new List<ConfigurationLocalizedModel>();
            AvailableMethods = new List<MethodListModel>();
            SelectedMethodIds = new List<int>();
            AvailableChannels = new List<ChannelModel>();
            SelectedChannels = new List<int>();
        }

        #endregion

        #region nestet classes

        /// <summary>
        /// One entry per LanguageId; it reuses the display resource of the top-level
        /// RedirectionTip.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            public int LanguageId { get; set; }

            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.Przelewy24Payment.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }

        /// <summary>
        /// An item of AvailableMethods; Status and Selected are independent flags, and Group and
        /// ImageUrl are plain strings.
        /// </summary>
        public class MethodListModel
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string ImageUrl { get; set; }
            public string Group { get; set; }
            public bool Status { get; set; }
            public bool Selected { get; set; }
        }

        /// <summary>
        /// An item of AvailableChannels: an int Value with a display Name and its own Selected
        /// flag.
        /// </summary>
        public class ChannelModel
        {
            public int Value { get; set; }
            public string Name { get; set; }
            public bool Selected { get; set; }
        }

        #endregion
    }
}
