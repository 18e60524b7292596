/*
 * Exercises the collection product export and ImportProducts actions as a signed-in admin on a
 * host the class shares. CreateAsync makes a collection and adds products through the add-product
 * popup. Csv and Xlsx build upload files in memory. ImportAsync posts a file and collects the
 * notifications shown on the list page it redirects to. ProductsAsync reads a collection's
 * products back as sorted "name=order" strings. The tests depend on the seeded products and their
 * SKUs, and each uses its own name prefix because the database is shared.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace SimpleCollection.Tests;

/// <summary>Export and import of collection products from the admin collection list</summary>
public class ImportExportTests : IClassFixture<HostFactory>
{
    private const string Admin = "/Admin/CollectionAdmin/";
    private readonly HostFactory _host;

    public ImportExportTests(HostFactory host) => _host = host;

    // seeded products: 1 Oak dining table, 2 Oak dining chair, 3 Desk lamp, 4 Floor lamp, 5 Cordless drill, 6 Claw hammer, 7 Linen shirt

    /// <summary>Creates a collection through the Create form and adds products through the add-product popup</summary>
    private static async Task<int> CreateAsync(HttpClient admin, string name, bool published, params int[] productIds)
    {
        // Every collection gets DisplayOrder 0 and template 1; save-continue makes the reply a
        // redirect to the edit page, whose last path segment is the new id.
        var fields = new List<(string, string)> { ("Name", name), ("DisplayOrder", "0"), ("CollectionTemplateId", "1"), ("save-continue", "") };
        // Published is posted only when wanted; Exp Shed, created without it, is left out of the
        // published-only export below.
        if (published)
            fields.Add(("Published", "true"));
        var location = (await admin.PostAsync(Admin + "Create", HostFactory.Form(fields.ToArray()))).EnsureRedirect().Location();
        await admin.GetStringAsync(location); // shows (and so clears) the "added" notification
        var id = int.Parse(location.Split('/').Last());
        // With no products, the popup is not posted at all.
        if (productIds.Length > 0)
        {
            var popup = productIds.Select(p => ("SelectedProductIds", p.ToString())).Append(("save", "")).ToArray();
            // The popup answers 200 with its closing page rather than a redirect.
            Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Admin}ProductAddPopup?collectionItemId={id}", HostFactory.Form(popup))).StatusCode);
        }
        return id;
    }

    /// <summary>The products of a collection as its edit page's products grid gets them: "name=display order", by name</summary>
    private static async Task<string[]> ProductsAsync(HttpClient admin, int collectionId)
    {
        // Length 100 asks for a single page big enough for every collection in these tests.
        var response = await admin.PostAsync(Admin + "ProductList",
            HostFactory.Form(("CollectionItemId", collectionId.ToString()), ("Draw", "1"), ("Start", "0"), ("Length", "100")));
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // An ordinal sort keeps the comparison independent of the grid's order; "Linen shirt, long
        // sleeves=3" sorts before "Linen shirt=3" because ',' comes before '='.
        return json.RootElement.GetProperty("data").EnumerateArray()
            .Select(p => $"{p.GetProperty("productName").GetString()}={p.GetProperty("displayOrder").GetInt32()}")
            .OrderBy(p => p, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Posts the import form and returns the notifications of the list page it leads to (the licence notice aside)</summary>
    private static async Task<string[]> ImportAsync(HttpClient admin, string fileName, byte[] bytes, bool removeMissingProducts = false)
    {
        // With null bytes no file part is added, which is how the missing-file case is posted.
        using var form = new MultipartFormDataContent();
        if (bytes != null)
            form.Add(new ByteArrayContent(bytes), "importFile", fileName);
        // The checkbox field is sent only when true.
        if (removeMissingProducts)
            form.Add(new StringContent("true"), "removeMissingProducts");
        // Every import, good or bad, must redirect to the list, and its messages are read from
        // that page.
        var location = (await admin.PostAsync(Admin + "ImportProducts", form)).EnsureRedirect().Location();
        Assert.Equal(Admin + "List", location);
        var page = await admin.GetStringAsync(location);
        // Each notification becomes "type: text". The match runs in single-line mode and trims
        // only the ends, so a multi-line warning keeps its inner line breaks.
        return Regex.Matches(page, "<div class=\"notification (\\w+)\">\\s*(.*?)\\s*</div>", RegexOptions.Singleline)
            .Select(m => $"{m.Groups[1].Value}: {WebUtility.HtmlDecode(m.Groups[2].Value)}")
            .Where(n => !n.StartsWith("error: Trial version")).ToArray();
    }

    /// <summary>
    /// Lines end with CRLF, and Encoding.UTF8.GetBytes writes no byte order mark.
    /// </summary>
    private static byte[] Csv(params string[] lines) => Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");

    /// <summary>
    /// Rows fill the first sheet from A1; FromObject with the invariant culture keeps the int ids
    /// and orders as number cells and the strings as text.
    /// </summary>
    private static byte[] Xlsx(params object[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Sheet1");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c], CultureInfo.InvariantCulture);
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Joined with Environment.NewLine, which is how the multi-line import warning is expected to
    /// read.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    [Fact]
    public async Task Export_gives_the_searched_collections_as_xlsx_and_csv()
    {
        var admin = await _host.InstalledAdminAsync();
        // Products go in as 2 then 1, yet the export below lists the chair row before the table
        // row.
        var sofa = await CreateAsync(admin, "Exp Sofa", true, 2, 1);
        // Unpublished, so it appears in the xlsx export (published filter 0) but not in the csv
        // export (filter 1).
        var shed = await CreateAsync(admin, "Exp Shed", false, 5);
        (string, string)[] Search(string published) => new[]
        {
            ("SearchCollectionName", "Exp "), ("SearchManufacturerId", "0"), ("SearchStoreId", "0"), ("SearchVendorId", "0"), ("SearchPublishedId", published)
        };

        // The export takes the same search fields as the list grid.
        var xlsx = await admin.PostAsync(Admin + "ExportProductsToExcel", HostFactory.Form(Search("0")));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", xlsx.Content.Headers.ContentType.MediaType);
        Assert.EndsWith(".xlsx", xlsx.Content.Headers.ContentDisposition.FileName);
        using (var workbook = new XLWorkbook(new MemoryStream(await xlsx.Content.ReadAsByteArrayAsync())))
        {
            var sheet = workbook.Worksheets.Single();
            Assert.Equal("Collections", sheet.Name);
            // A header row, then one row per collection product; the first five cells of each row
            // are read with the invariant culture.
            Assert.Equal(new[]
            {
                "CollectionId|CollectionName|ProductSku|ProductName|DisplayOrder",
                $"{sofa}|Exp Sofa|OAK-CHR-01|Oak dining chair|0",
                $"{sofa}|Exp Sofa|OAK-TBL-01|Oak dining table|0",
                $"{shed}|Exp Shed|TLS-DRL-01|Cordless drill|0"
            }, sheet.RowsUsed().Select(row => string.Join("|", row.Cells(1, 5).Select(c => c.Value.ToString(CultureInfo.InvariantCulture)))));
        }

        var csv = await admin.PostAsync(Admin + "ExportProductsToCsv", HostFactory.Form(Search("1")));
        Assert.Equal("text/csv", csv.Content.Headers.ContentType.MediaType);
        Assert.EndsWith(".csv", csv.Content.Headers.ContentDisposition.FileName);
        // The CSV starts with a UTF-8 byte order mark and ends every line with CRLF.
        Assert.Equal("\uFEFFCollectionId,CollectionName,ProductSku,ProductName,DisplayOrder\r\n"
            + $"{sofa},Exp Sofa,OAK-CHR-01,Oak dining chair,0\r\n{sofa},Exp Sofa,OAK-TBL-01,Oak dining table,0\r\n",
            Encoding.UTF8.GetString(await csv.Content.ReadAsByteArrayAsync()));
    }

    [Fact]
    public async Task Import_of_csv_and_xlsx_adds_reorders_keeps_and_removes_products()
    {
        var admin = await _host.InstalledAdminAsync();
        // Starts with products 1, 2 and 3, all at order 0.
        var id = await CreateAsync(admin, "Imp Hall", true, 1, 2, 3);

        // The table moves from 0 to 2 (updated), the chair stays at 0 (unchanged) and the floor
        // lamp is new (added). The desk lamp is not in the file but stays, because
        // removeMissingProducts is off.
        Assert.Equal(new[] { "success: Import finished: 1 products added, 1 updated, 1 unchanged, 0 removed." },
            await ImportAsync(admin, "hall.csv", Csv("CollectionId,CollectionName,ProductSku,ProductName,DisplayOrder",
                $"{id},Imp Hall,OAK-TBL-01,Oak dining table,2", $"{id},Imp Hall,OAK-CHR-01,Oak dining chair,0", $"{id},Imp Hall,LMP-FLR-01,Floor lamp,5")));
        Assert.Equal(new[] { "Desk lamp=0", "Floor lamp=5", "Oak dining chair=0", "Oak dining table=2" }, await ProductsAsync(admin, id));

        // No CollectionName column this time. The empty order leaves the chair unchanged at 0, the
        // table becomes 3 and the drill is added. With removeMissingProducts on, the desk and
        // floor lamps, both missing from the file, make the 2 removed.
        Assert.Equal(new[] { "success: Import finished: 1 products added, 1 updated, 1 unchanged, 2 removed." },
            await ImportAsync(admin, "hall.xlsx", Xlsx(
                new object[] { "CollectionId", "ProductSku", "DisplayOrder" },
                new object[] { id, "OAK-TBL-01", 3 }, new object[] { id, "OAK-CHR-01", "" }, new object[] { id, "TLS-DRL-01", 1 }), removeMissingProducts: true));
        Assert.Equal(new[] { "Cordless drill=1", "Oak dining chair=0", "Oak dining table=3" }, await ProductsAsync(admin, id));
    }

    [Fact]
    public async Task Harmless_mistakes_give_their_messages_and_a_collection_with_a_failed_row_is_not_cleaned()
    {
        var admin = await _host.InstalledAdminAsync();

        Assert.Equal(new[] { "error: Choose a file (xlsx or csv) to import." }, await ImportAsync(admin, null, null, true));
        // A file named .xls with these bytes is refused with its own message.
        Assert.Equal(new[] { "error: The old xls format is not supported: save the file as xlsx or csv." },
            await ImportAsync(admin, "old.xls", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0, 1, 2, 3 }));
        // A header without a SKU column stops the import before any row is read.
        Assert.Equal(new[] { "error: The first row must name the columns: ProductSku and CollectionId or CollectionName (DisplayOrder is optional)." },
            await ImportAsync(admin, "nosku.csv", Csv("CollectionId,CollectionName,DisplayOrder", "1,Err A,2")));

        var a = await CreateAsync(admin, "Err A", true, 1, 2);
        var b = await CreateAsync(admin, "Err B", true, 5, 6);
        var c = await CreateAsync(admin, "Err C", true, 3, 4);
        // Row numbers in the messages count the header as row 1, so the first data row is Row 2.
        var notifications = await ImportAsync(admin, "mistakes.csv", Csv("CollectionId,CollectionName,ProductSku,DisplayOrder",
            "99999,,OAK-TBL-01,1", ",No such collection,OAK-TBL-01,1", $"{a},,NO-SUCH-SKU,1", $"{a},,OAK-TBL-01,6",
            $"{b},,TLS-DRL-01,first", $"{b},,TLS-HMR-01,2", $"{c},,LMP-DSK-01,"), removeMissingProducts: true);

        // Err A's table (0 to 6) and Err B's hammer (0 to 2) are the 2 updated, and Err C's desk
        // lamp with an empty order is unchanged. Only Err C had no failed row, so its floor lamp
        // is the 1 removed. Err A's chair and Err B's drill stay.
        Assert.Equal(new[]
        {
            "success: Import finished: 0 products added, 2 updated, 1 unchanged, 1 removed.",
            "warning: " + Lines("The file has 4 errors:", "Row 2: Collection '99999' was not found.", "Row 3: Collection 'No such collection' was not found.",
                "Row 4: No product has the SKU 'NO-SUCH-SKU'.", "Row 6: 'first' is not a valid display order.",
                "Because of errors, missing products were not removed from these collections: Err B, Err A")
        }, notifications);
        Assert.Equal(new[] { "Oak dining chair=0", "Oak dining table=6" }, await ProductsAsync(admin, a));
        Assert.Equal(new[] { "Claw hammer=2", "Cordless drill=0" }, await ProductsAsync(admin, b));
        Assert.Equal(new[] { "Desk lamp=0" }, await ProductsAsync(admin, c));
    }

    [Fact]
    public async Task Headers_in_any_spelling_decimal_whole_numbers_and_collections_by_name()
    {
        var admin = await _host.InstalledAdminAsync();
        var x = await CreateAsync(admin, "Rul X", true, 1);
        var twin = await CreateAsync(admin, "Rul Twin", true);
        // A second collection with the same name makes a lookup by that name ambiguous.
        var otherTwin = await CreateAsync(admin, "Rul Twin", true);

        // Semicolons separate the fields, and the headers vary in case, spaces, underscores and
        // hyphens. "rul x" matches Rul X despite its case, "4.0" reads as 4, "2.50" is refused as
        // not whole, and "{twin}.0" reads as the twin's id.
        var notifications = await ImportAsync(admin, "rules.csv", Csv("Collection ID;collection_name; Product-SKU ;DISPLAY ORDER",
            ";rul x;OAK-CHR-01;4.0", ";Rul X;OAK-TBL-01;2.50", ";Rul Twin;LMP-DSK-01;1", $"{twin}.0;;LMP-DSK-01;1.000"));

        // Row 4 is refused as ambiguous, but Row 5 reaches the same twin by id; the chair in Rul X
        // and the desk lamp in the twin make the 2 added.
        Assert.Equal(new[]
        {
            "success: Import finished: 2 products added, 0 updated, 0 unchanged, 0 removed.",
            "warning: " + Lines("The file has 2 errors:", "Row 3: '2.50' is not a valid display order.", "Row 4: 2 collections are named 'Rul Twin': use CollectionId.")
        }, notifications);
        Assert.Equal(new[] { "Oak dining chair=4", "Oak dining table=0" }, await ProductsAsync(admin, x));
        Assert.Equal(new[] { "Desk lamp=1" }, await ProductsAsync(admin, twin));
        Assert.Empty(await ProductsAsync(admin, otherTwin));
    }

    [Fact]
    public async Task A_sku_of_several_products_adds_them_all_and_removing_leaves_other_collections_alone()
    {
        var admin = await _host.InstalledAdminAsync();
        await _host.InScopeAsync(async services =>
        {
            // A second product given the SKU that 504 shows the seeded Linen shirt also has, so
            // one SKU matches two products.
            await services.GetRequiredService<IRepository<Product>>().InsertAsync(new Product
            {
                Name = "Linen shirt, long sleeves", Sku = "APP-SHT-01", Published = true, CreatedOnUtc = DateTime.UtcNow
            });
            return 0;
        });
        var dupA = await CreateAsync(admin, "Dup A", true, 5, 3);
        var dupB = await CreateAsync(admin, "Dup B", true, 1);

        // The header "SKU" is accepted. The shirt SKU adds both products at order 3, the drill
        // with an empty order is unchanged, and only Dup A's desk lamp is removed. Dup B, absent
        // from the file, keeps its table.
        Assert.Equal(new[] { "success: Import finished: 2 products added, 0 updated, 1 unchanged, 1 removed." },
            await ImportAsync(admin, "dup.xlsx", Xlsx(
                new object[] { "CollectionName", "SKU", "DisplayOrder" }, new object[] { "Dup A", "APP-SHT-01", 3 }, new object[] { "Dup A", "TLS-DRL-01", "" }),
                removeMissingProducts: true));
        Assert.Equal(new[] { "Cordless drill=0", "Linen shirt, long sleeves=3", "Linen shirt=3" }, await ProductsAsync(admin, dupA));
        Assert.Equal(new[] { "Oak dining table=0" }, await ProductsAsync(admin, dupB));
    }
}
