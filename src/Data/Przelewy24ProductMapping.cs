using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Data;

/// <summary>
/// Represents a name compatibility
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    #region Fields

    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(Przelewy24Transaction), "Przelewy24_Transaction" },
        { typeof(Przelewy24Refund), "Przelewy24_Refund" },
    };

    public Dictionary<(Type, string), string> ColumnName => new()
    {
    };

    #endregion
}

public class Przelewy24TransactionBuilder : NopEntityBuilder<Przelewy24Transaction>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        _ = table
            .WithColumn(nameof(Przelewy24Transaction.Id)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.OrderNoteId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.OrderId)).AsGuid()
            .WithColumn(nameof(Przelewy24Transaction.MerchantId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.PosId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.SessionId)).AsString(100).NotNullable()
            .WithColumn(nameof(Przelewy24Transaction.P24OrderId)).AsString(100).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.OriginAmount)).AsInt64()
            .WithColumn(nameof(Przelewy24Transaction.PaidAmount)).AsInt64()
            .WithColumn(nameof(Przelewy24Transaction.Currency)).AsString(3).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.CommissionInPln)).AsDecimal(18, 8)
            .WithColumn(nameof(Przelewy24Transaction.PaidAmountInPln)).AsDecimal(18, 4)
            .WithColumn(nameof(Przelewy24Transaction.PaymentMethod)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.PaymentMethodType)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.MethodRefId)).AsString(200).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.Statement)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.ReportingStatus)).AsBoolean()
            .WithColumn(nameof(Przelewy24Transaction.Sign)).AsString(32).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.Status)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.CreatedOnUtc)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.UpdatedOnUtc)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.Message)).AsString(1000).Nullable();
    }
}
