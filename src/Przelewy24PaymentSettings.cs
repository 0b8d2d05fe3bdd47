using Nop.Core.Configuration;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;


namespace MelveVo.Plugin.Payments.Przelewy24Payment
{
    /// <summary>
    /// Represents settings of Przelewy24 Payment plugin
    /// </summary>
    public class Przelewy24PaymentSettings : ISettings
    {
        /// <summary>
        /// Gets or sets value indicating whether to use sandbox environment
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets the merchant identifier - you can find in your registration emails
        /// </summary>
        public int MerchantId { get; set; }

        /// <summary>
        /// Gets or sets the shop identifier (usually same as merchant identifier)
        /// </summary>
        public int PosId { get; set; }

        /// <summary>
        /// Gets or sets the CRC key
        /// </summary>
        public string CrcKey { get; set; }

        /// <summary>
        /// Gets or sets the Api Key - you can find in the Przelewy24 panel Shops -> Configuration -> Settings -> API
        /// </summary>
        public string ApiKey { get; set; }

        /// <summary>
        /// Gets or sets the SendCart mode
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether to skip payment Html form
        /// </summary>
        public bool SkipPaymentInfo { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether to show payment methods
        /// </summary>
        public bool ShowPaymentMethods { get; set; }

        /// <summary>
        /// Gets or sets the Enabled methods
        /// </summary>
        public string EnabledMethods { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to accept Przelewy24 regulations in store checkout
        /// </summary>
        public bool AcceptP24TermsInStore { get; set; }

        /// <summary>
        /// Gets or sets the redirection tip ("Upon clicking Pay, you will be redirected to the Przelewy24 system")
        /// </summary>
        public string RedirectionTip { get; set; }

        /// <summary>
        /// Gets or sets the transaction description ("Order No: ORDER_NR")
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the WaitForResult is on
        /// </summary>
        public bool WaitForResult { get; set; }

        /// <summary>
        /// Gets or sets the transaction expiration time limit
        /// </summary>
        public int TimeLimit { get; set; }

        /// <summary>
        /// Gets or sets the Channel
        /// </summary>
        public int Channel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Multicurrency is enabled
        /// </summary>
        public bool SupportMultiCurrency { get; set; }

        /// <summary>
        /// Gets or sets the Supported currencies. Empty means all currency
        /// </summary>
        public string SupportedCurrencies { get; set; }

        /// <summary>
        /// Gets or sets value indicating whether to send cart info to Przelewy24
        /// </summary>
        public bool SendCart { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the NotificationIp Validation is on
        /// </summary>
        public bool CheckNotificationIp { get; set; }

        /// <summary>
        /// Gets or sets additional fee
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to apply additional fee as percentage
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether show debug info
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets a "recall number" of P24, which was given to the store while registration
        /// </summary>
        public string SerialNumber { get; set; }
    }
}
