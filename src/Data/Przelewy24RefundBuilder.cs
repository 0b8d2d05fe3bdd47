/*
 * Maps the refund entity to its database table by declaring each column's type, length and
 * nullability in one fluent chain inside MapEntity, so the schema migration can create the refund
 * table from it.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Data;

/// <summary>
/// Przelewy24 refund attempt entity builder
/// </summary>
public class Przelewy24RefundBuilder : NopEntityBuilder<Przelewy24Refund>
{
    #region Methods

    /// <summary>
    /// Apply entity configuration
    /// </summary>
    /// <param name="table">Create table expression builder</param>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The builder returned by the chain is discarded. Only SessionId is declared NotNullable,
        // and only RequestId, CurrencyCode and Message are declared Nullable; all other columns
        // keep the framework's default. SessionId takes its length from a shared constant rather
        // than a literal. Amount is an integer column while AmountPrimary is a decimal with four
        // fractional digits, so the two hold values in different forms.
        _ = table
            .WithColumn(nameof(Przelewy24Refund.Id)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.OrderId)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.TransactionId)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(Przelewy24Refund.StatusId)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.SessionId)).AsString(Przelewy24Defaults.SessionIdMaxLength).NotNullable()
            .WithColumn(nameof(Przelewy24Refund.P24OrderId)).AsInt64()
            .WithColumn(nameof(Przelewy24Refund.RequestId)).AsString(100).Nullable()
            .WithColumn(nameof(Przelewy24Refund.Amount)).AsInt64()
            .WithColumn(nameof(Przelewy24Refund.CurrencyCode)).AsString(3).Nullable()
            .WithColumn(nameof(Przelewy24Refund.AmountPrimary)).AsDecimal(18, 4)
            .WithColumn(nameof(Przelewy24Refund.StoreId)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.Message)).AsString(500).Nullable();
    }

    #endregion
}
