/*
 * Sets the column rules for each collection table that the schema migration creates with
 * Create.TableFor. Each builder configures only the columns it lists. The link tables point
 * CollectionItemId at the item table and index their other id.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.SimpleCollection.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.SimpleCollection.Data;

public class CollectionItemBuilder : NopEntityBuilder<CollectionItem>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Name must be present, while the other three may be null; all four are limited to 400
        // characters.
        table.WithColumn(nameof(CollectionItem.Name)).AsString(400).NotNullable()
            .WithColumn(nameof(CollectionItem.ShortDescription)).AsString(400).Nullable()
            .WithColumn(nameof(CollectionItem.MetaKeywords)).AsString(400).Nullable()
            .WithColumn(nameof(CollectionItem.MetaDescription)).AsString(400).Nullable();
    }
}

public class CollectionProductBuilder : NopEntityBuilder<CollectionProduct>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // CollectionItemId becomes a foreign key to CollectionItem, so each row must reference an
        // existing item, and the index on ProductId speeds lookups by product.
        table.WithColumn(nameof(CollectionProduct.CollectionItemId)).AsInt32()
            .ForeignKey<CollectionItem>()
            .WithColumn(nameof(CollectionProduct.ProductId)).AsInt32()
            .Indexed();
    }
}

public class CollectionPictureBuilder : NopEntityBuilder<CollectionPicture>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        table.WithColumn(nameof(CollectionPicture.CollectionItemId)).AsInt32()
            .ForeignKey<CollectionItem>()
            .WithColumn(nameof(CollectionPicture.PictureId)).AsInt32()
            .Indexed();
    }
}

public class CollectionTemplateBuilder : NopEntityBuilder<CollectionTemplate>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Both fields are required, so a template cannot be saved without a view path.
        table.WithColumn(nameof(CollectionTemplate.Name)).AsString(400).NotNullable()
            .WithColumn(nameof(CollectionTemplate.ViewPath)).AsString(400).NotNullable();
    }
}
