/*
 * Describes the outcome of a confirmation attempt as a state, an optional order and a warnings
 * list. Static factories build each state, so callers never set fields by hand.
 */
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain;

public class Przelewy24ConfirmResult
{
    public Przelewy24ConfirmResult()
    {
        Warnings = new List<string>();
    }

    public Przelewy24ConfirmState State { get; set; }
    public Order Order { get; set; }
    public IList<string> Warnings { get; set; }

    public bool InProgress => State == Przelewy24ConfirmState.InProgress;

    public static Przelewy24ConfirmResult Paid(Order order) => new()
    {
        State = Przelewy24ConfirmState.Paid,
        Order = order
    };

    public static Przelewy24ConfirmResult Pending(Order order) => new()
    {
        State = Przelewy24ConfirmState.Pending,
        Order = order
    };

    /// <summary>
    /// A busy result without an order cannot be resumed, so it is reported as Failed instead of
    /// InProgress.
    /// </summary>
    public static Przelewy24ConfirmResult Busy(Order order) => new()
    {
        State = order is null ? Przelewy24ConfirmState.Failed : Przelewy24ConfirmState.InProgress,
        Order = order
    };

    /// <summary>
    /// A null warnings list is replaced with an empty one, so callers can always enumerate
    /// Warnings.
    /// </summary>
    public static Przelewy24ConfirmResult Failed(IList<string> warnings) => new()
    {
        State = Przelewy24ConfirmState.Failed,
        Warnings = warnings ?? new List<string>()
    };

    /// <summary>
    /// A blank or whitespace message is not added, which leaves Warnings empty.
    /// </summary>
    public static Przelewy24ConfirmResult Final(string message, Order order = null)
    {
        var result = new Przelewy24ConfirmResult { State = Przelewy24ConfirmState.Final, Order = order };
        if (!string.IsNullOrWhiteSpace(message))
            result.Warnings.Add(message);
        return result;
    }
}
