/*
 * Maps the plugin's two entities to prefixed table names and sets the column types of the
 * transaction table for the host's schema builder. BaseNameCompatibility gives each entity type
 * its table name and renames no columns, so every column keeps its property name.
 * Przelewy24TransactionBuilder declares each transaction column with its type, length and
 * nullability.
 */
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

    /// <summary>
    /// The getter builds a new dictionary on each read, so the table names cannot be changed at
    /// runtime.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(Przelewy24Transaction), "ZENDATRA_Przelewy24Transaction" },
        { typeof(Przelewy24Refund), "ZENDATRA_Przelewy24Refund" },
    };

    /// <summary>
    /// Empty, so every column is named after its property.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new()
    {
    };

    #endregion
}

public class Przelewy24TransactionBuilder : NopEntityBuilder<Przelewy24Transaction>
{
    /// <summary>
    /// Amount is Int64 because the gateway counts in minor units: 12.34 is stored as 1234.
    /// CurrencyRate keeps 8 decimals and OrderTotal keeps 4. Among the string columns, only
    /// SessionId is declared NotNullable.
    /// </summary>
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The fluent builder's return value is not needed, so it is discarded.
        _ = table
            .WithColumn(nameof(Przelewy24Transaction.Id)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.StoreId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.OrderGuid)).AsGuid()
            .WithColumn(nameof(Przelewy24Transaction.CustomerId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.OrderId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.SessionId)).AsString(Przelewy24Defaults.SessionIdMaxLength).NotNullable()
            .WithColumn(nameof(Przelewy24Transaction.P24OrderId)).AsInt64()
            .WithColumn(nameof(Przelewy24Transaction.Amount)).AsInt64()
            .WithColumn(nameof(Przelewy24Transaction.OrderAttempts)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.CurrencyCode)).AsString(3).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.CurrencyRate)).AsDecimal(18, 8)
            .WithColumn(nameof(Przelewy24Transaction.OrderTotal)).AsDecimal(18, 4)
            .WithColumn(nameof(Przelewy24Transaction.MethodId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.PaidMethodId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.Token)).AsString(200).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.Statement)).AsString(200).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.RegulationAccept)).AsBoolean()
            .WithColumn(nameof(Przelewy24Transaction.CartFingerprint)).AsString(32).Nullable()
            .WithColumn(nameof(Przelewy24Transaction.StatusId)).AsInt32()
            .WithColumn(nameof(Przelewy24Transaction.CreatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(Przelewy24Transaction.UpdatedOnUtc)).AsDateTime2()
            .WithColumn(nameof(Przelewy24Transaction.Note)).AsString(1000).Nullable();
    }
}
