/*
 * Maps the CollectionTemplate entity to a table named CollectionTemplate, keyed by Id, where Name
 * and ViewPath are both required and capped at 400 characters.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq.Expressions;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data
{
    public class CollectionTemplateMap : NopEntityTypeConfiguration<CollectionTemplate>
    {
        #region Methods

        /// <summary>
        /// Configures the entity
        /// </summary>
        /// <param name="builder">The builder to be used to configure the entity</param>
        public override void Configure(EntityTypeBuilder<CollectionTemplate> builder)
        {
            builder.ToTable(nameof(CollectionTemplate));
            builder.HasKey(mapping => mapping.Id);

            // Both columns are mapped as not nullable, so saving a template with a null Name or
            // ViewPath fails.
            builder.Property(map => map.Name).IsRequired().HasMaxLength(400);
            builder.Property(map => map.ViewPath).IsRequired().HasMaxLength(400);

            base.Configure(builder);
        }

        #endregion
    }
}
