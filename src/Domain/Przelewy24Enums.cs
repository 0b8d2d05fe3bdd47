namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain;

/// <summary>
/// Lifecycle of a locally tracked Przelewy24 transaction (order-bound or cart pre-order).
/// </summary>
public enum Przelewy24TransactionStatus
{
    /// <summary>
    /// Registration completed.
    /// </summary>
    Registered = 0,

    /// <summary>
    /// Successfully verified against P24.
    /// </summary>
    Verified = 10,

    /// <summary>
    /// Verification rejected by P24.
    /// </summary>
    Rejected = 20,

    /// <summary>
    /// Verified successfully but nopCommerce order creating/update failed.
    /// </summary>
    OrderFailed = 30,

    /// <summary>
    /// Payment not confirmed in time.
    /// </summary>
    Expired = 40,

    /// <summary>
    /// Internal processing error.
    /// </summary>
    Failed = 50,
}

/// <summary>
/// When the nopCommerce order is created in relation to P24 payment.
/// </summary>
public enum CreateOrderMode
{
    /// <summary>Order is created before the customer pays.</summary>
    BeforePayment = 0,

    /// <summary>Order is created after the payment.</summary>
    AfterPayment = 2,
}

/// <summary>
/// Confirmation state of a Przelewy24 payment.
/// </summary>
public enum Przelewy24ConfirmState
{
    Paid = 0,

    Pending = 1,

    Failed = 2,

    Final = 3,

    InProgress = 4
}

/// <summary>
/// Result of processing a Przelewy24 transaction/refund status notification.
/// </summary>
public enum Przelewy24NotificationResult
{
    /// <summary>
    /// Processed.
    /// </summary>
    Ok,

    /// <summary>
    /// Payload error.
    /// </summary>
    BadRequest,

    /// <summary>
    /// Access denied.
    /// </summary>
    Forbidden
}

public enum Przelewy24RefundStatus
{
    /// <summary>
    /// Refund was requested.
    /// </summary>
    Requested = 0,

    /// <summary>
    /// Refund was completed on P24 side.
    /// </summary>
    Completed = 10,

    /// <summary>
    /// Refund was rejected.
    /// </summary>
    Rejected = 20
}
