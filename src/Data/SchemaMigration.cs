/*
 * Creates the four collection tables when the plugin is installed and drops them on rollback. Up
 * first drops any of these tables that already exist. As a result, installing over leftover tables
 * starts from an empty schema and discards their old rows.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Core;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data;

[NopMigration("2020/12/21 16:19:23:6451431", "MelveVo.SimpleCollection base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    #region Methods

    public override void Up()
    {
        DeleteIfExists();

        Create.TableFor<CollectionItem>();
        Create.TableFor<CollectionPicture>();
        Create.TableFor<CollectionProduct>();
        Create.TableFor<CollectionTemplate>();
    }

    public override void Down()
    {
        DeleteIfExists();
    }

    /// <summary>
    /// A table counts as present when its Id column exists. Each table is checked and dropped on
    /// its own, so a partly created schema is still cleared.
    /// </summary>
    private void DeleteIfExists()
    {
        if (Schema.Table(nameof(CollectionItem)).Column(nameof(BaseEntity.Id)).Exists())
            Delete.Table(nameof(CollectionItem));

        if (Schema.Table(nameof(CollectionProduct)).Column(nameof(BaseEntity.Id)).Exists())
            Delete.Table(nameof(CollectionProduct));

        if (Schema.Table(nameof(CollectionPicture)).Column(nameof(BaseEntity.Id)).Exists())
            Delete.Table(nameof(CollectionPicture));

        if (Schema.Table(nameof(CollectionTemplate)).Column(nameof(BaseEntity.Id)).Exists())
            Delete.Table(nameof(CollectionTemplate));
    }

    #endregion
}
