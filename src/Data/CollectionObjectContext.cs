using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;



namespace MelveVo.Plugin.Misc.SimpleCollection.Data
{
    public class CollectionObjectContext : DbContext, IDbContext
    {
        #region Ctor

        public CollectionObjectContext(DbContextOptions<CollectionObjectContext> options) : base(options)
        {
        }

        #endregion Ctor

        #region Utilities

        /// <summary>
        /// Further configuration the model
        /// </summary>
        /// <param name="modelBuilder">The builder being used to construct the model for this context</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new CollectionItemMap());
            modelBuilder.ApplyConfiguration(new CollectionPictureMap());
            modelBuilder.ApplyConfiguration(new CollectionProductMap());
            modelBuilder.ApplyConfiguration(new CollectionTemplateMap());
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// Creates a DbSet that can be used to query and save instances of entity
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <returns>A set for the given entity type</returns>
        public new virtual DbSet<TEntity> Set<TEntity>() where TEntity : BaseEntity
        {
            return base.Set<TEntity>();
        }

        /// <summary>
        /// Generate a script to create all tables for the current model
        /// </summary>
        /// <returns>A SQL script</returns>
        public virtual string GenerateCreateScript()
        {
            return Database.GenerateCreateScript();
        }

        /// <summary>
        /// Creates a LINQ query for the query type based
        /// </summary>
        /// <typeparam name="TQuery">Query type</typeparam>
        /// <returns>IQueryable representing the basic query</returns>
        public virtual IQueryable<TQuery> QueryFromSql<TQuery>(string sql) where TQuery : class
        {
            return Query<TQuery>().FromSql((RawSqlString)sql, Array.Empty<object>());
        }

        /// <summary>
        /// Creates a LINQ query for the entity based on a raw SQL query
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="sql">The raw SQL query</param>
        /// <param name="parameters">The values to be assigned to parameters</param>
        /// <returns>An IQueryable representing the raw SQL query</returns>
        public virtual IQueryable<TEntity> EntityFromSql<TEntity>(string sql, params object[] parameters) where TEntity : BaseEntity
        {
            return Set<TEntity>().FromSql((RawSqlString)CreateSqlWithParameters(sql, parameters), parameters);
        }

        /// <summary>
        /// Executes the given SQL against the database
        /// </summary>
        /// <param name="sql">The SQL to execute</param>
        /// <param name="doNotEnsureTransaction">true - the transaction creation is not ensured; false - the transaction creation is ensured.</param>
        /// <param name="timeout">The timeout to use for command. Note that the command timeout is distinct from the connection timeout, which is commonly set on the database connection string</param>
        /// <param name="parameters">Parameters to use with the SQL</param>
        /// <returns>The number of rows affected</returns>
        public virtual int ExecuteSqlCommand(RawSqlString sql, bool doNotEnsureTransaction = false, int? timeout = null, params object[] parameters)
        {
            var previousTimeout = Database.GetCommandTimeout();
            Database.SetCommandTimeout(timeout ?? previousTimeout);
            using (var transaction = doNotEnsureTransaction ? null : Database.BeginTransaction())
            {
                var result = Database.ExecuteSqlCommand(sql, parameters);
                transaction?.Commit();
                Database.SetCommandTimeout(previousTimeout);
                return result;
            }
        }

        /// <summary>
        /// Detach an entity from the context
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="entity">Entity</param>
        public virtual void Detach<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            if (entity == null)
                return;

            Entry(entity).State = EntityState.Detached;
        }

        /// <summary>
        /// Install
        /// </summary>
        public void Install()
        {
            this.Uninstall();
            this.ExecuteSqlScript(this.GenerateCreateScript());

            //create indexes
            CreateIndexes();
        }

        /// <summary>
        /// Uninstall
        /// </summary>
        public void Uninstall()
        {
            var sql = @"If EXISTS (SELECT [Name] FROM sysobjects WHERE [Name] = N'Melvevo_SimpleCollection_CollectionPicture' AND xtype='U')
BEGIN
Drop Table[Melvevo_SimpleCollection_CollectionPicture]
END;
If EXISTS (SELECT [Name] FROM sysobjects WHERE [Name] = N'Melvevo_SimpleCollection_CollectionProduct' AND xtype='U')
BEGIN
Drop Table[Melvevo_SimpleCollection_CollectionProduct]
END;
If EXISTS (SELECT [Name] FROM sysobjects WHERE [Name] = N'Melvevo_SimpleCollection_CollectionItem' AND xtype='U')
BEGIN
Drop Table[Melvevo_SimpleCollection_CollectionItem]
END;
If EXISTS (SELECT [Name] FROM sysobjects WHERE [Name] = N'Melvevo_SimpleCollection_CollectionTemplate' AND xtype='U')
BEGIN
Drop Table[Melvevo_SimpleCollection_CollectionTemplate]
END;";

            Database.ExecuteSqlCommand((RawSqlString)sql, Array.Empty<object>());
            this.CreateIndexesForUninstall();
        }

        private void CreateIndexes()
        {
            var engine = EngineContext.Current;
            var fileProvider = engine.Resolve<INopFileProvider>();
            this.ExecuteSqlScriptFromFile(fileProvider.MapPath("~/Plugins/MelveVo.SimpleCollection/Install-Indexes.sql"));
        }

        private void CreateIndexesForUninstall()
        {
            var engine = EngineContext.Current;
            var fileProvider = engine.Resolve<INopFileProvider>();
            this.ExecuteSqlScriptFromFile(fileProvider.MapPath("~/Plugins/MelveVo.SimpleCollection/Uninstall-Indexes.sql"));
        }
        /// <summary>
        /// Updates the installation script for the specified version
        /// </summary>
        /// <param name="version">The version to update</param>
        public void UpdateInstallationScript(int version)
        {
            //local resources
            var localeResource = new Logger.InstallLocaleResources("MelveVo.LocaleResources.PluginPeoductFields.xml", false);
            localeResource.Update();

            var engine = EngineContext.Current;
            var fileProvider = engine.Resolve<INopFileProvider>();
            if (version == 101)
            {
                this.ExecuteSqlScriptFromFile(fileProvider.MapPath("~/Plugins/MelveVo.SimpleCollection/Update-1.09.sql"));
                this.CreateIndexes();
            }
        }
        protected virtual string CreateSqlWithParameters(string sql, params object[] parameters)
        {
            const string separator = ", ";

            //append output parameters if exists
            if (parameters != null && parameters.Length > 0)
                for (var i = 0; i <= parameters.Length - 1; i++)
                {
                    if (!(parameters[i] is DbParameter parameter))
                        continue;

                    sql = $"{sql}{(i > 0 ? separator : string.Empty)} {parameter.ParameterName}";

                    if (parameter.Direction == ParameterDirection.InputOutput || parameter.Direction == ParameterDirection.Output)
                        sql += " output";
                }

            return sql;
        }



        #endregion
    }
}
