/*
 * Maps the CollectionProduct entity to a table named CollectionProduct, keyed by Id, with
 * CollectionItemId and ProductId columns and a required link to its CollectionItem.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq.Expressions;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data
{
    public class CollectionProductMap : NopEntityTypeConfiguration<CollectionProduct>
    {
        #region Methods

        /// <summary>
        /// Configures the entity
        /// </summary>
        /// <param name="builder">The builder to be used to configure the entity</param>
        public override void Configure(EntityTypeBuilder<CollectionProduct> builder)
        {
            builder.ToTable(nameof(CollectionProduct));
            builder.HasKey(mapping => mapping.Id);

            builder.Property(map => map.CollectionItemId);
            builder.Property(map => map.ProductId);

            // Each row must point at a CollectionItem through CollectionItemId, and the item
            // reaches its rows through its CollectionProducts collection.
            builder.HasOne(mapping => mapping.CollectionItem).WithMany(map => map.CollectionProducts).HasForeignKey(map => map.CollectionItemId).IsRequired();

            base.Configure(builder);
        }

        #endregion
    }    
}
