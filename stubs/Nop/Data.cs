// Stand-in for the host shop's data layer (Nop.Data.*): repositories over the plug-in's SQLite tables through
// linq2db, the plug-in's FluentMigrator migrations run by the host, table names from INameCompatibility,
// and columns from the plug-in's entity builders plus the entity's simple-typed properties.
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    /// <summary>Async query helpers over IQueryable, as the host gives them to plug-ins.</summary>
    public static class AsyncIQueryableExtensions
    {
        public static async Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source,
            Expression<Func<TSource, bool>> predicate = null) =>
            (await LinqToDB.Async.AsyncExtensions.ToListAsync((predicate == null ? source : source.Where(predicate)).Take(1))).FirstOrDefault();

        public static async Task<IList<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
            await LinqToDB.Async.AsyncExtensions.ToListAsync(source);
    }

    /// <summary>The connection string of the SQLite file that holds plug-in tables.</summary>
    public class DataSettings
    {
        public string ConnectionString { get; set; }
    }

    /// <summary>One linq2db connection per request scope.</summary>
    public class NopDataConnection : DataConnection
    {
        public NopDataConnection(DataSettings settings)
            : base(new DataOptions().UseSQLite(settings.ConnectionString, LinqToDB.DataProvider.SQLite.SQLiteProvider.Microsoft)
                .UseMappingSchema(EntityMapping.Schema))
        {
        }
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataConnection _connection;

        public EntityRepository(NopDataConnection connection)
        {
            EntityMapping.Ensure<TEntity>();
            _connection = connection;
        }

        public IQueryable<TEntity> Table => _connection.GetTable<TEntity>();

        /// <summary>
        /// The publishEvent flag is ignored in this stub, so no entity-inserted event is raised,
        /// unlike nopCommerce's repository, which publishes one when the flag is true.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            entity.Id = await _connection.InsertWithInt32IdentityAsync(entity);
        }

        /// <summary>
        /// As with InsertAsync, publishEvent is ignored here, while nopCommerce's repository
        /// publishes an entity-updated event when it is true.
        /// </summary>
        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _connection.UpdateAsync(entity);
        }

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await _connection.UpdateAsync(entity);
        }
    }

    /// <summary>linq2db mapping of plug-in entities: table name, identity key, enum wrappers left out.</summary>
    public static class EntityMapping
    {
        private static readonly HashSet<Type> Mapped = new();
        public static MappingSchema Schema { get; } = new();

        public static bool IsColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                                    type == typeof(DateTime) || type == typeof(Guid));
        }

        public static void Ensure<TEntity>() where TEntity : BaseEntity
        {
            lock (Mapped)
            {
                if (!Mapped.Add(typeof(TEntity)))
                    return;
                var builder = new FluentMappingBuilder(Schema);
                var entity = builder.Entity<TEntity>().HasTableName(NameCompatibilityManager.GetTableName(typeof(TEntity)));
                entity.Property(e => e.Id).IsPrimaryKey().IsIdentity();
                foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var parameter = Expression.Parameter(typeof(TEntity));
                    var lambda = Expression.Lambda<Func<TEntity, object>>(
                        Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                    if (!IsColumnType(property.PropertyType) || !property.CanWrite)
                        entity.Property(lambda).IsNotColumn();
                    else if (property.Name != nameof(BaseEntity.Id))
                        entity.Property(lambda).HasColumnName(NameCompatibilityManager.GetColumnName(typeof(TEntity), property.Name));
                }
                builder.Build();
            }
        }
    }

    /// <summary>Runs the FluentMigrator migrations of a plug-in assembly against the SQLite file.</summary>
    public class MigrationManager
    {
        private readonly DataSettings _dataSettings;

        public MigrationManager(DataSettings dataSettings) => _dataSettings = dataSettings;

        private IMigrationRunner CreateRunner(Assembly assembly) =>
            new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite()
                    .WithGlobalConnectionString(_dataSettings.ConnectionString)
                    .ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false)
                .GetRequiredService<IMigrationRunner>();

        /// <summary>
        /// Every migration found in the assembly is run, whatever its TargetMigrationProcess;
        /// nopCommerce's migration manager takes a process type and runs only the migrations meant
        /// for it.
        /// </summary>
        public void ApplyUpMigrations(Assembly assembly) => CreateRunner(assembly).MigrateUp();

        public void ApplyDownMigrations(Assembly assembly) => CreateRunner(assembly).MigrateDown(0);
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    public static class NameCompatibilityManager
    {
        private static readonly List<INameCompatibility> Compatibilities = new();

        public static void Register(Assembly assembly)
        {
            lock (Compatibilities)
            {
                foreach (var type in assembly.GetTypes().Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && !t.IsAbstract))
                    if (Compatibilities.All(c => c.GetType() != type))
                        Compatibilities.Add((INameCompatibility)Activator.CreateInstance(type));
            }
        }

        public static string GetTableName(Type type) =>
            Compatibilities.Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(n => n != null) ?? type.Name;

        public static string GetColumnName(Type type, string propertyName) =>
            Compatibilities.Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(n => n != null) ?? propertyName;
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    /// <summary>A FluentMigrator migration whose version is the given UTC date and time.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", System.Globalization.CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table unless it exists: the columns of its entity builder, then a column for
        /// each simple-typed property the builder left out; Id is the identity key.
        /// </summary>
        public static CreateTableExpressionBuilder CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
        {
            var tableName = NameCompatibilityManager.GetTableName(typeof(TEntity));
            if (migration.Schema.Table(tableName).Exists())
                return null;

            var table = (CreateTableExpressionBuilder)migration.Create.Table(tableName);
            var builderType = typeof(TEntity).Assembly.GetTypes()
                .FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
            if (builderType != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in typeof(TEntity).GetProperties().Where(p => p.CanWrite && EntityMapping.IsColumnType(p.PropertyType)))
            {
                var name = NameCompatibilityManager.GetColumnName(typeof(TEntity), property.Name);
                if (table.Expression.Columns.Any(c => c.Name == name))
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(name);
                if (type == typeof(string)) column.AsString(int.MaxValue);
                else if (type == typeof(int)) column.AsInt32();
                else if (type == typeof(long)) column.AsInt64();
                else if (type == typeof(bool)) column.AsBoolean();
                else if (type == typeof(decimal)) column.AsDecimal(18, 4);
                else if (type == typeof(DateTime)) column.AsDateTime2();
                else if (type == typeof(Guid)) column.AsGuid();
                else column.AsString(int.MaxValue);
            }

            foreach (var column in table.Expression.Columns)
            {
                var property = typeof(TEntity).GetProperty(column.Name);
                if (column.Name == nameof(BaseEntity.Id))
                {
                    column.IsPrimaryKey = true;
                    column.IsIdentity = true;
                    column.IsNullable = false;
                }
                else if (column.IsNullable == null && property != null)
                    column.IsNullable = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;
            }

            return table;
        }
    }
}
