/*
 * Maps CollectionItem to a table whose name is the plugin system name followed by
 * "_CollectionItem", with Id as the key. It also sets length limits on the name and meta fields
 * before the base mapping runs.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data
{
    /// <summary>
    /// Represents a collectionItem mapping configuration.
    /// </summary>
    public class CollectionItemMap : NopEntityTypeConfiguration<CollectionItem>
    {
        public override void Configure(EntityTypeBuilder<CollectionItem> builder)
        {
            // The plugin system name prefix keeps this table apart from core tables that share the
            // entity name.
            builder.ToTable(PluginConfigurator.SystemName + "_" + nameof(CollectionItem));
            builder.HasKey(collectionitem => collectionitem.Id);
            // Name is the only required column here; MetaKeywords and MetaTitle share its
            // 400-character limit but may be null.
            builder.Property(collectionitem => collectionitem.Name).IsRequired().HasMaxLength(400);
            builder.Property(collectionitem => collectionitem.MetaKeywords).HasMaxLength(400);
            builder.Property(collectionitem => collectionitem.MetaTitle).HasMaxLength(400);

            base.Configure(builder);
        }
    }
}
