// Stand-in for the host shop's own database: in-memory tables of the host's data (stores, customers, addresses,
// products, carts, orders, notes, currencies, languages, settings, resources, attributes, tasks, log).
// The plug-in's own tables are not here: they live in SQLite (see Data.cs).
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;

namespace Nop.Services
{
    /// <summary>A thread-safe in-memory table with identity ids.</summary>
    public class MemoryTable<TEntity> where TEntity : BaseEntity
    {
        /// <summary>
        /// Rows are the very objects inserted and handed out, so a change to a returned entity is
        /// seen at once by every reader, with no save step as in nopCommerce's database; Insert
        /// also overwrites any Id the entity already has.
        /// </summary>
        private readonly List<TEntity> _rows = new();
        private int _lastId;

        public TEntity Insert(TEntity entity)
        {
            lock (_rows)
            {
                entity.Id = ++_lastId;
                _rows.Add(entity);
            }
            return entity;
        }

        public void Delete(TEntity entity)
        {
            lock (_rows)
                _rows.RemoveAll(row => row.Id == entity.Id);
        }

        public void DeleteWhere(Func<TEntity, bool> predicate)
        {
            lock (_rows)
                _rows.RemoveAll(row => predicate(row));
        }

        public TEntity GetById(int id)
        {
            lock (_rows)
                return _rows.FirstOrDefault(row => row.Id == id);
        }

        public List<TEntity> Where(Func<TEntity, bool> predicate)
        {
            lock (_rows)
                return _rows.Where(predicate).ToList();
        }

        public List<TEntity> All() => Where(_ => true);
    }

    public class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public int LanguageId { get; set; }
        public string LocaleValue { get; set; }
    }

    public class HostData
    {
        public MemoryTable<Store> Stores { get; } = new();
        public MemoryTable<Customer> Customers { get; } = new();
        public MemoryTable<Address> Addresses { get; } = new();
        public MemoryTable<Country> Countries { get; } = new();
        public MemoryTable<Product> Products { get; } = new();
        public MemoryTable<ShoppingCartItem> CartItems { get; } = new();
        public MemoryTable<Order> Orders { get; } = new();
        public MemoryTable<OrderItem> OrderItems { get; } = new();
        public MemoryTable<OrderNote> OrderNotes { get; } = new();
        public MemoryTable<Currency> Currencies { get; } = new();
        public MemoryTable<Language> Languages { get; } = new();
        public MemoryTable<Setting> Settings { get; } = new();
        public MemoryTable<LocaleStringResource> Resources { get; } = new();
        public MemoryTable<LocalizedProperty> LocalizedProperties { get; } = new();
        public MemoryTable<GenericAttribute> GenericAttributes { get; } = new();
        public MemoryTable<ScheduleTask> ScheduleTasks { get; } = new();
        public MemoryTable<Log> Logs { get; } = new();
    }
}
