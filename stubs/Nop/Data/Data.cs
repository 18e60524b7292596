// Stand-in of nopCommerce's Nop.Data: repositories over one SQLite file through linq2db, entity events, and the FluentMigrator pieces the plugin's schema uses.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task InsertAsync(IList<TEntity> entities, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
    }

    /// <summary>The SQLite database of the host: connection and entity mapping</summary>
    public static class NopDataSettings
    {
        private static readonly MappingSchema _mappingSchema = new();
        private static readonly HashSet<Type> _mapped = new();

        /// <summary>The default database; a host may give its data context and migrations its own (several hosts in one process: tests)</summary>
        public static string ConnectionString { get; set; }

        public static DataOptions GetOptions(string connectionString = null) => new DataOptions()
            .UseSQLite(connectionString ?? ConnectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(_mappingSchema);

        public static void Map<TEntity>() where TEntity : BaseEntity
        {
            lock (_mapped)
            {
                if (!_mapped.Add(typeof(TEntity)))
                    return;

                var builder = new FluentMappingBuilder(_mappingSchema);
                builder.Entity<TEntity>().HasTableName(NameCompatibilityManager.GetTableName(typeof(TEntity)))
                    .Property(entity => entity.Id).IsPrimaryKey().IsIdentity();
                builder.Build();
            }
        }
    }

    /// <summary>One data context for a request scope, so that queries of several repositories can be joined</summary>
    public class NopDataContext : IDisposable
    {
        public NopDataContext() : this(null)
        {
        }

        public NopDataContext(string connectionString)
        {
            Context = new DataContext(NopDataSettings.GetOptions(connectionString));
        }

        public DataContext Context { get; }

        public void Dispose() => Context.Dispose();
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataContext _dataContext;
        private readonly IEventPublisher _eventPublisher;
        private readonly IStaticCacheManager _staticCacheManager;

        public EntityRepository(NopDataContext dataContext, IEventPublisher eventPublisher, IStaticCacheManager staticCacheManager)
        {
            NopDataSettings.Map<TEntity>();
            _dataContext = dataContext;
            _eventPublisher = eventPublisher;
            _staticCacheManager = staticCacheManager;
        }

        public virtual IQueryable<TEntity> Table => _dataContext.Context.GetTable<TEntity>();

        /// <summary>
        /// A getCacheKey that returns null means no caching here, while nopCommerce's repository
        /// falls back to its default entity cache key in that case.
        /// </summary>
        private async Task<T> GetCachedAsync<T>(Func<IStaticCacheManager, CacheKey> getCacheKey, Func<Task<T>> acquire)
        {
            var cacheKey = getCacheKey?.Invoke(_staticCacheManager);
            return cacheKey == null ? await acquire() : await _staticCacheManager.GetAsync(cacheKey, acquire);
        }

        /// <summary>
        /// includeDeleted is ignored by every read in this stub, while nopCommerce leaves out
        /// soft-deleted rows when it is false.
        /// </summary>
        public virtual Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            if (!id.HasValue || id == 0)
                return Task.FromResult<TEntity>(null);

            return GetCachedAsync(getCacheKey, () => Table.FirstOrDefaultAsync(entity => entity.Id == id.Value));
        }

        public virtual async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            if (ids == null || !ids.Any())
                return new List<TEntity>();

            return await GetCachedAsync(getCacheKey, async () =>
            {
                var entities = await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync();
                return (IList<TEntity>)ids.Select(id => entities.FirstOrDefault(entity => entity.Id == id)).Where(entity => entity != null).ToList();
            });
        }

        public virtual async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            return await GetCachedAsync(getCacheKey, async () => (IList<TEntity>)await (func?.Invoke(Table) ?? Table).ToListAsync());
        }

        public virtual async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false, bool includeDeleted = true)
        {
            return await (func?.Invoke(Table) ?? Table).ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
        }

        public virtual async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            entity.Id = await _dataContext.Context.InsertWithInt32IdentityAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
        }

        /// <summary>
        /// Rows are inserted one by one, with an event published after each, while nopCommerce
        /// bulk-inserts the list in one transaction, so here a failure midway keeps the rows
        /// already written.
        /// </summary>
        public virtual async Task InsertAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await InsertAsync(entity, publishEvent);
        }

        public virtual async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _dataContext.Context.UpdateAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
        }

        public virtual async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await UpdateAsync(entity, publishEvent);
        }

        /// <summary>
        /// The row is always removed, while nopCommerce marks soft-deletable entities as deleted
        /// and updates them instead.
        /// </summary>
        public virtual async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await _dataContext.Context.DeleteAsync(entity);
            if (publishEvent)
                await _eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
        }

        public virtual async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await DeleteAsync(entity, publishEvent);
        }
    }
}

namespace System.Linq
{
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) =>
            LinqToDB.Async.AsyncExtensions.ToListAsync(source);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, System.Linq.Expressions.Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source) : LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, System.Linq.Expressions.Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.AnyAsync(source) : LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);

        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
        {
            if (source == null)
                return new PagedList<T>(new List<T>(), pageIndex, pageSize);

            pageSize = Math.Max(pageSize, 1);
            var count = await LinqToDB.Async.AsyncExtensions.CountAsync(source);
            var data = new List<T>();
            if (!getOnlyTotalCount)
                data.AddRange(await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync());

            return new PagedList<T>(data, pageIndex, pageSize, count);
        }

        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, Task<TResult>> selector)
        {
            foreach (var item in source)
                yield return await selector(item);
        }

        public static async Task<List<T>> ToListAsync<T>(this IAsyncEnumerable<T> source)
        {
            var list = new List<T>();
            await foreach (var item in source)
                list.Add(item);
            return list;
        }
    }
}

namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type type, string name), string> ColumnName { get; }
    }

    /// <summary>Table names: those given by any INameCompatibility of the loaded assemblies, else the entity's type name</summary>
    public static class NameCompatibilityManager
    {
        /// <summary>
        /// Scans every loaded assembly and creates each INameCompatibility on every call, and
        /// ColumnName is never read, while nopCommerce also renames columns by those entries.
        /// </summary>
        public static string GetTableName(Type type)
        {
            foreach (var compatibility in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly => assembly.GetExportedTypes())
                .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                if (((INameCompatibility)Activator.CreateInstance(compatibility)).TableNames.TryGetValue(type, out var name))
                    return name;

            return type.Name;
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the table of an entity: Id, the columns its builder maps, then its other properties</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(typeof(TEntity)));
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var builderType = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly => assembly.GetExportedTypes())
                .FirstOrDefault(type => typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(type) && !type.IsAbstract);
            if (builderType != null)
                ((IEntityBuilder)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                if (table.Expression.Columns.Any(column => column.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var nullable = property.PropertyType == typeof(string) || property.PropertyType == typeof(byte[]) || Nullable.GetUnderlyingType(property.PropertyType) != null;
                var column = table.WithColumn(property.Name);
                // Types not listed, such as long or double, get an Int32 column here, while
                // nopCommerce gives them 64-bit and floating-point columns.
                var options = type == typeof(string) ? column.AsString(int.MaxValue)
                    : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(DateTime) ? column.AsDateTime2()
                    : type == typeof(decimal) ? column.AsDecimal(18, 4)
                    : type == typeof(Guid) ? column.AsGuid()
                    : type == typeof(byte[]) ? column.AsBinary(int.MaxValue)
                    : column.AsInt32();
                if (nullable)
                    options.Nullable();
                else
                    options.NotNullable();
            }
        }

        public static ICreateTableColumnOptionOrWithColumnSyntax ForeignKey<TPrimary>(this ICreateTableColumnOptionOrWithColumnSyntax column,
            string primaryTableName = null, string primaryColumnName = null, System.Data.Rule onDelete = System.Data.Rule.Cascade) where TPrimary : BaseEntity
        {
            return column.ForeignKey(primaryTableName ?? NameCompatibilityManager.GetTableName(typeof(TPrimary)), primaryColumnName ?? nameof(BaseEntity.Id))
                .OnDelete(onDelete);
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    /// <summary>Runs the migrations of an assembly up (install) or down (uninstall) on the SQLite database</summary>
    public static class MigrationManager
    {
        private static void Run(Assembly assembly, Action<IMigrationRunner, IMigration> action, bool down, string connectionString)
        {
            using var services = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connectionString ?? NopDataSettings.ConnectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);
            using var scope = services.CreateScope();
            var migrationRunner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();

            // Every migration type with a MigrationAttribute runs in version order, with no check
            // of those already applied and no filter on TargetMigrationProcess, while nopCommerce
            // skips applied ones and filters by process type.
            var migrations = assembly.GetTypes()
                .Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<MigrationAttribute>() != null)
                .OrderBy(type => type.GetCustomAttribute<MigrationAttribute>().Version).ToList();
            if (down)
                migrations.Reverse();

            foreach (var migration in migrations)
                action(migrationRunner, (IMigration)Activator.CreateInstance(migration));
        }

        public static void ApplyUpMigrations(Assembly assembly, string connectionString = null) =>
            Run(assembly, (runner, migration) => runner.Up(migration), false, connectionString);

        public static void ApplyDownMigrations(Assembly assembly, string connectionString = null) =>
            Run(assembly, (runner, migration) => runner.Down(migration), true, connectionString);
    }
}
