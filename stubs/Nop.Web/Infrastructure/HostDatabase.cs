// Stand-in of the nopCommerce web host: the host's own tables and the sample data of a new database.
using System.IO.Compression;
using System.Reflection;
using System.Text;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Security;

namespace Nop.Web.Infrastructure
{
    /// <summary>Tables of every entity of the host library (Nop.Core.Domain)</summary>
    [NopMigration("2023/01/01 00:00:00:0000000", "Nop.Web host base schema", MigrationProcessType.Installation)]
    public class HostSchemaMigration : Migration
    {
        /// <summary>Every entity class of the host library, so that an entity added there gets its table too</summary>
        public static IEnumerable<Type> HostEntities =>
            typeof(BaseEntity).Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t)).OrderBy(t => t.Name);

        public override void Up()
        {
            var tableFor = typeof(FluentMigratorExtensions).GetMethod(nameof(FluentMigratorExtensions.TableFor));
            foreach (var entity in HostEntities)
                tableFor.MakeGenericMethod(entity).Invoke(null, new object[] { Create });
        }

        public override void Down()
        {
            foreach (var entity in HostEntities)
                Delete.Table(NameCompatibilityManager.GetTableName(entity));
        }
    }

    /// <summary>A role's permission goes with its permission record or its role (foreign keys, cascade on delete)</summary>
    public class PermissionRecordCustomerRoleMappingBuilder : NopEntityBuilder<PermissionRecordCustomerRoleMapping>
    {
        public override void MapEntity(CreateTableExpressionBuilder table) =>
            table.WithColumn(nameof(PermissionRecordCustomerRoleMapping.PermissionRecordId)).AsInt32().ForeignKey<PermissionRecord>()
                .WithColumn(nameof(PermissionRecordCustomerRoleMapping.CustomerRoleId)).AsInt32().ForeignKey<CustomerRole>();
    }

    /// <summary>The database of this host (set at start from the DataFile setting)</summary>
    public class HostDataSettings
    {
        public string ConnectionString { get; set; }
    }

    public static class HostDatabase
    {
        /// <summary>Creates the host's tables and the sample data</summary>
        public static async Task CreateAsync(IServiceProvider rootServices)
        {
            MigrationManager.ApplyUpMigrations(typeof(HostSchemaMigration).Assembly, rootServices.GetRequiredService<HostDataSettings>().ConnectionString);

            using var scope = rootServices.CreateScope();
            using (EngineContext.UseScope(scope.ServiceProvider))
                await SeedAsync(scope.ServiceProvider);
        }

        private static IRepository<T> Repository<T>(IServiceProvider services) where T : BaseEntity => services.GetRequiredService<IRepository<T>>();

        private static async Task SeedAsync(IServiceProvider services)
        {
            var now = DateTime.UtcNow;

            await Repository<Store>(services).InsertAsync(new Store { Name = "Your store name", Url = "http://localhost:5000/", DisplayOrder = 1 });

            await Repository<Language>(services).InsertAsync(new List<Language>
            {
                new() { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 },
                new() { Name = "Čeština", LanguageCulture = "cs-CZ", UniqueSeoCode = "cs", Published = true, DisplayOrder = 2 }
            });

            //customers
            var roles = new List<CustomerRole>
            {
                new() { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true, IsSystemRole = true },
                new() { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true },
                new() { Name = "Guests", SystemName = NopCustomerDefaults.GuestsRoleName, Active = true, IsSystemRole = true }
            };
            await Repository<CustomerRole>(services).InsertAsync(roles);

            var administrator = new Customer
            {
                CustomerGuid = Guid.NewGuid(), Email = "admin@yourstore.com", Username = "admin@yourstore.com", Active = true, CreatedOnUtc = now
            };
            await Repository<Customer>(services).InsertAsync(administrator);
            await Repository<CustomerCustomerRoleMapping>(services).InsertAsync(new List<CustomerCustomerRoleMapping>
            {
                new() { CustomerId = administrator.Id, CustomerRoleId = roles[0].Id },
                new() { CustomerId = administrator.Id, CustomerRoleId = roles[1].Id }
            });

            // Only the AccessAdminPanel permission is created and given to administrators, whereas
            // nopCommerce's installation creates every standard permission and maps each to its
            // default roles.
            var accessAdminPanel = StandardPermissionProvider.AccessAdminPanel;
            var permission = new PermissionRecord { Name = accessAdminPanel.Name, SystemName = accessAdminPanel.SystemName, Category = accessAdminPanel.Category };
            await Repository<PermissionRecord>(services).InsertAsync(permission);
            await Repository<PermissionRecordCustomerRoleMapping>(services).InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = permission.Id, CustomerRoleId = roles[0].Id });

            //catalog
            var vendor = new Vendor { Name = "Green Valley Crafts", Email = "vendor@yourstore.com", Active = true };
            await Repository<Vendor>(services).InsertAsync(vendor);

            var manufacturers = new List<Manufacturer>
            {
                new() { Name = "Alder & Sons", Description = "Solid wood furniture.", Published = true, DisplayOrder = 1 },
                new() { Name = "Brightline", Description = "Lamps and lighting.", Published = true, DisplayOrder = 2 },
                new() { Name = "Cobalt Tools", Description = "Tools for home and workshop.", Published = true, DisplayOrder = 3 }
            };
            await Repository<Manufacturer>(services).InsertAsync(manufacturers);

            //name, SKU, price, short description, manufacturer, vendor, published
            var catalog = new (string Name, string Sku, decimal Price, string Description, Manufacturer Manufacturer, Vendor Vendor, bool Published)[]
            {
                ("Oak dining table", "OAK-TBL-01", 499m, "A table for six.", manufacturers[0], null, true),
                ("Oak dining chair", "OAK-CHR-01", 89m, "Matches the oak table.", manufacturers[0], null, true),
                ("Desk lamp", "LMP-DSK-01", 39m, "Adjustable arm, warm light.", manufacturers[1], null, true),
                ("Floor lamp", "LMP-FLR-01", 119m, "Tall lamp for the living room.", manufacturers[1], null, true),
                ("Cordless drill", "TLS-DRL-01", 129m, "Two batteries included.", manufacturers[2], null, true),
                ("Claw hammer", "TLS-HMR-01", 19m, "Steel head, wooden handle.", manufacturers[2], null, true),
                ("Linen shirt", "APP-SHT-01", 49m, "Light summer shirt.", null, vendor, true),
                ("Winter coat", "APP-COT-01", 199m, "Not on sale yet.", null, vendor, false)
            };
            var products = new List<Product>();
            foreach (var item in catalog)
            {
                var product = new Product
                {
                    Name = item.Name, Sku = item.Sku, Price = item.Price, ShortDescription = item.Description, FullDescription = $"<p>{item.Description}</p>",
                    VendorId = item.Vendor?.Id ?? 0, Published = item.Published, DisplayOrder = products.Count + 1, CreatedOnUtc = now.AddMinutes(products.Count)
                };
                await Repository<Product>(services).InsertAsync(product);
                products.Add(product);
                if (item.Manufacturer != null)
                    await Repository<ProductManufacturer>(services).InsertAsync(new ProductManufacturer { ProductId = product.Id, ManufacturerId = item.Manufacturer.Id });
            }

            var pictureService = services.GetRequiredService<IPictureService>();
            foreach (var (productIndex, color) in new[] { (0, (R: 150, G: 100, B: 50)), (2, (R: 240, G: 200, B: 40)) })
            {
                var product = products[productIndex];
                var picture = await pictureService.InsertPictureAsync(Png.Create(64, 64, color.R, color.G, color.B), "image/png", product.Name, isNew: false);
                await Repository<ProductPicture>(services).InsertAsync(new ProductPicture { ProductId = product.Id, PictureId = picture.Id, DisplayOrder = 1 });
            }

            //messages
            var emailAccount = new EmailAccount { Email = "test@yourstore.com", DisplayName = "Store name", Host = "localhost", Port = 25 };
            await Repository<EmailAccount>(services).InsertAsync(emailAccount);

            //settings
            var settingService = services.GetRequiredService<ISettingService>();
            // Each settings class is saved with the values a new instance has, while nopCommerce's
            // installation sets explicit values for many of these settings.
            await settingService.SaveSettingAsync(new CatalogSettings());
            await settingService.SaveSettingAsync(new MediaSettings());
            await settingService.SaveSettingAsync(new SeoSettings());
            await settingService.SaveSettingAsync(new CaptchaSettings());
            await settingService.SaveSettingAsync(new CommonSettings());
            await settingService.SaveSettingAsync(new MessagesSettings());
            await settingService.SaveSettingAsync(new WidgetSettings());
            await settingService.SaveSettingAsync(new EmailAccountSettings { DefaultEmailAccountId = emailAccount.Id });

            //the host's locale resources that the plugin reads (English text in every language)
            await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
            {
                ["Admin.Common.All"] = "All",
                ["Admin.Catalog.Products.List.SearchPublished.All"] = "All",
                ["Admin.Catalog.Products.List.SearchPublished.PublishedOnly"] = "Published only",
                ["Admin.Catalog.Products.List.SearchPublished.UnpublishedOnly"] = "Unpublished only",
                ["Admin.Catalog.Attributes.ProductAttributes.Added"] = "The new attribute has been added successfully.",
                ["Admin.AccessDenied.Description"] = "You do not have permission to perform the selected operation.",
                ["Products.EmailAFriend.FriendEmail"] = "Friend's email",
                ["Products.EmailAFriend.FriendEmail.Required"] = "Enter friend's email",
                ["Products.EmailAFriend.YourEmailAddress"] = "Your email address",
                ["Products.EmailAFriend.YourEmailAddress.Required"] = "Enter your email",
                ["Products.EmailAFriend.PersonalMessage"] = "Personal message",
                ["Products.EmailAFriend.OnlyRegisteredUsers"] = "Only registered customers can use email a friend feature",
                ["Common.WrongEmail"] = "Wrong email",
                ["Common.WrongCaptchaMessage"] = "The CAPTCHA answer is wrong. Please try again.",
                ["Media.Product.ImageLinkTitleFormat.Details"] = "Picture of {0}",
                ["Media.Product.ImageAlternateTextFormat.Details"] = "Picture of {0}",
                ["Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.Position"] = "Position",
                ["Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.NameAsc"] = "Name: A to Z",
                ["Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.NameDesc"] = "Name: Z to A",
                ["Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.PriceAsc"] = "Price: Low to High",
                ["Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.PriceDesc"] = "Price: High to Low",
                ["Enums.Nop.Core.Domain.Catalog.ProductSortingEnum.CreatedOn"] = "Created on",
                ["Catalog.ViewMode.grid"] = "Grid",
                ["Catalog.ViewMode.list"] = "List"
            });
        }
    }

    /// <summary>Writes a PNG image: a plain color with a lighter diagonal band</summary>
    public static class Png
    {
        private static readonly uint[] _crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            var c = (uint)n;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        private static uint Crc(byte[] data)
        {
            var c = 0xFFFFFFFFu;
            foreach (var b in data)
                c = _crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void WriteUInt32(Stream stream, uint value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var chunk = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            WriteUInt32(stream, (uint)data.Length);
            stream.Write(chunk);
            WriteUInt32(stream, Crc(chunk));
        }

        public static byte[] Create(int width, int height, int red, int green, int blue)
        {
            //rows of RGB pixels, each after a filter byte 0
            var raw = new byte[height * (width * 3 + 1)];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var light = Math.Abs(x - y) < width / 8;
                    var offset = y * (width * 3 + 1) + 1 + x * 3;
                    raw[offset] = (byte)(light ? (red + 255) / 2 : red);
                    raw[offset + 1] = (byte)(light ? (green + 255) / 2 : green);
                    raw[offset + 2] = (byte)(light ? (blue + 255) / 2 : blue);
                }

            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                zlib.Write(raw);

            var header = new MemoryStream();
            WriteUInt32(header, (uint)width);
            WriteUInt32(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }); //8 bits, truecolor, deflate, no filter, no interlace

            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", compressed.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
    }
}
