/*
 * Maps the CollectionPicture entity for Entity Framework Core: a table named after the class, Id
 * as the key, and a required many-to-one link to CollectionItem through CollectionItemId, with the
 * base configuration applied last.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data
{
    public class CollectionPictureMap : NopEntityTypeConfiguration<CollectionPicture>
    {
        public override void Configure(EntityTypeBuilder<CollectionPicture> builder)
        {
            builder.ToTable(nameof(CollectionPicture));
            builder.HasKey(collectionPicture => collectionPicture.Id);
            builder.Property(collectionPicture => collectionPicture.CollectionItemId);
            builder.Property(collectionPicture => collectionPicture.PictureId);

            // IsRequired makes CollectionItemId non-nullable, so each picture row must reference
            // an existing collection item, reachable back through
            // CollectionItem.CollectionPictures.
            builder.HasOne(collectionPicture => collectionPicture.CollectionItem)
                .WithMany(collectionItem => collectionItem.CollectionPictures)
                .HasForeignKey(collectionPicture => collectionPicture.CollectionItemId)
                .IsRequired();

            base.Configure(builder);
        }
    }
}
