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
        _ = table
            .WithColumn(nameof(Przelewy24Refund.Id)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.OrderId)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.Przelewy24TransactionId)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(Przelewy24Refund.Status)).AsString(45).Nullable()
            .WithColumn(nameof(Przelewy24Refund.SessionId)).AsString(35).NotNullable()
            .WithColumn(nameof(Przelewy24Refund.OrderId2)).AsInt64()
            .WithColumn(nameof(Przelewy24Refund.OrderNumber)).AsString(100).Nullable()
            .WithColumn(nameof(Przelewy24Refund.Amount)).AsInt64()
            .WithColumn(nameof(Przelewy24Refund.Currency)).AsString(3).Nullable()
            .WithColumn(nameof(Przelewy24Refund.RefundAmount)).AsDecimal(18, 4)
            .WithColumn(nameof(Przelewy24Refund.ErrorCode)).AsInt32()
            .WithColumn(nameof(Przelewy24Refund.Message)).AsString(500).Nullable();
    }

    #endregion
}
