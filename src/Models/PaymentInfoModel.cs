using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Models;

/// <summary>
/// Represents the payment info model shown at checkout
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    public CreateOrderMode CreateOrderMode { get; set; }
    public bool ShowPaymentMethods { get; set; }
    public bool ShowP24Terms { get; set; }
    public string RedirectionTip { get; set; }
    public IList<string> Warnings { get; set; } = new List<string>();
    public IList<Przelewy24MethodModel> Methods { get; set; } = new List<Przelewy24MethodModel>();
    public string StartPaymentUrl { get; set; }
    public bool TermsOfServiceRequired { get; set; }
    public bool TermsOfServicePopup { get; set; }
    public string TermsOfServiceUrl { get; set; }
    public string TermsOfServicePopupUrl { get; set; }
    public bool ExternalCheckoutPlugin { get; set; }
}

/// <summary>
/// Represents a payment method of the gateway
/// </summary>
public record Przelewy24MethodModel : BaseNopModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string ImageUrl { get; set; }
    public string Group { get; set; }
}

/// <summary>
/// Represents the page shown while the payment result is awaited
/// </summary>
public record PendingModel : BaseNopModel
{
    public string RefreshUrl { get; set; }
    public int RefreshSeconds { get; set; }
    public bool Finished { get; set; }
    public string BackUrl { get; set; }
    public string BackText { get; set; }
}

/// <summary>
/// Represents an error page
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    public IList<string> Warnings { get; set; } = new List<string>();
    public string ReturnUrl { get; set; }
    public string ReturnText { get; set; }
}
