/*
 * Creates the plugin's transaction and refund tables and their indexes during Up, and drops both
 * tables during Down. Up creates each table only if it is absent, then adds each named index only
 * after checking that it does not already exist, so rerunning Up against a partly built schema
 * skips existing objects instead of failing on duplicates. Down deletes the refund table before
 * the transaction table and skips any table that is already gone.
 */
using FluentMigrator;
using MelveVo.Plugin.Payments.Przelewy24Payment.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Data;

/// <summary>
/// Plugin base schema migration (create / drop)
/// </summary>
[NopMigration("2026/10/19 12:00:00:0000000", "MelveVo.Przelewy24Payment base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Fields

    /// <summary>
    /// The index checks and deletes address tables by these strings, so they must match the table
    /// names the framework derives for the entities.
    /// </summary>
    private const string TransactionTableName = "ZENDATRA_Przelewy24Transaction";
    /// <summary>
    /// If this name differs from the table created for the refund entity, the refund index checks
    /// and Down will look at a table that does not exist.
    /// </summary>
    private const string RefundTableName = "ZENDATRA_Przelewy24Refund";

    #endregion

    #region Methods

    /// <summary>
    /// Collect the UP migration expressions
    /// </summary>
    public override void Up()
    {
        // The tables must exist before the index checks below, because those checks query these
        // tables by name.
        _ = this.CreateTableIfNotExists<Przelewy24Transaction>();
        _ = this.CreateTableIfNotExists<Przelewy24Refund>();

        // This is the only unique index here, so the database rejects a second transaction row
        // with the same SessionId.
        if (!Schema.Table(TransactionTableName).Index("IX_ZENDATRA_Przelewy24Transaction_SessionId").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Transaction_SessionId")
                .OnTable(TransactionTableName)
                .OnColumn(nameof(Przelewy24Transaction.SessionId)).Ascending()
                .WithOptions()
                .Unique();

        if (!Schema.Table(TransactionTableName).Index("IX_ZENDATRA_Przelewy24Transaction_OrderId").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Transaction_OrderId")
                .OnTable(TransactionTableName)
                .OnColumn(nameof(Przelewy24Transaction.OrderId)).Ascending()
                .WithOptions()
                .NonClustered();

        // Non-unique, so several transactions may share a Token value.
        if (!Schema.Table(TransactionTableName).Index("IX_ZENDATRA_Przelewy24Transaction_Token").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Transaction_Token")
                .OnTable(TransactionTableName)
                .OnColumn(nameof(Przelewy24Transaction.Token)).Ascending()
                .WithOptions()
                .NonClustered();

        // Rows are sorted by StatusId first, so the index helps filters on status, optionally
        // narrowed by date; filtering on CreatedOnUtc alone relies on the next index.
        if (!Schema.Table(TransactionTableName).Index("IX_ZENDATRA_Przelewy24Transaction_Status_CreatedOnUtc").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Transaction_Status_CreatedOnUtc")
                .OnTable(TransactionTableName)
                .OnColumn(nameof(Przelewy24Transaction.StatusId)).Ascending()
                .OnColumn(nameof(Przelewy24Transaction.CreatedOnUtc)).Ascending()
                .WithOptions()
                .NonClustered();

        // Adding Id after CreatedOnUtc gives rows with equal timestamps a fixed, distinct key
        // order.
        if (!Schema.Table(TransactionTableName).Index("IX_ZENDATRA_Przelewy24Transaction_CreatedOnUtc").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Transaction_CreatedOnUtc")
                .OnTable(TransactionTableName)
                .OnColumn(nameof(Przelewy24Transaction.CreatedOnUtc)).Ascending()
                .OnColumn(nameof(Przelewy24Transaction.Id)).Ascending()
                .WithOptions()
                .NonClustered();

        // Unlike the transaction SessionId index this one is not unique, so several refund rows
        // may carry the same session id.
        if (!Schema.Table(RefundTableName).Index("IX_ZENDATRA_Przelewy24Refund_SessionId").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Refund_SessionId")
                .OnTable(RefundTableName)
                .OnColumn(nameof(Przelewy24Refund.SessionId)).Ascending()
                .WithOptions()
                .NonClustered();

        if (!Schema.Table(RefundTableName).Index("IX_ZENDATRA_Przelewy24Refund_OrderId").Exists())
            _ = Create.Index("IX_ZENDATRA_Przelewy24Refund_OrderId")
                .OnTable(RefundTableName)
                .OnColumn(nameof(Przelewy24Refund.OrderId)).Ascending()
                .WithOptions()
                .NonClustered();
    }

    /// <summary>
    /// Collect the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        // Each delete is guarded by an existence check, so Down still completes when one table was
        // never created or was already removed.
        if (Schema.Table(RefundTableName).Exists())
            _ = Delete.Table(RefundTableName);

        if (Schema.Table(TransactionTableName).Exists())
            _ = Delete.Table(TransactionTableName);
    }

    #endregion
}
