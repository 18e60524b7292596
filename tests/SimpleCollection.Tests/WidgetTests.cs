/*
 * Tests the plugin's widget view components, both through rendered store and admin pages and by
 * invoking the components directly in a DI scope. WidgetAsync gives the scope a fresh HttpContext
 * and can sign in the first customer with an email. It sets the working language, picks the admin
 * or public component by the "admin_" zone prefix, and returns the view model or the plain text.
 * Helpers create collections through the admin form, add a product through the collection popup
 * and read names from the admin JSON grids. Some tests change CollectionSettings through
 * ISettingService and set values back afterwards.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Misc.SimpleCollection;
using MelveVo.Plugin.Misc.SimpleCollection.Components;
using MelveVo.Plugin.Misc.SimpleCollection.Components.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Infrastructure;
using Nop.Web.Models.Catalog;
using static SimpleCollection.Tests.HostFactory;

namespace SimpleCollection.Tests;

/// <summary>The plugin in the host's widget zones: store pages, and the product and manufacturer edit pages of the admin</summary>
public class WidgetTests : IClassFixture<HostFactory>
{
    private const string Admin = "/Admin/CollectionAdmin/";
    private readonly HostFactory _host;

    public WidgetTests(HostFactory host) => _host = host;

    /// <summary>Creates a collection through the admin form; returns its id</summary>
    private static async Task<int> CreateAsync(HttpClient admin, string name, int manufacturerId, bool home = false, bool published = true,
        bool onManufacturerPage = true, int displayOrder = 0, params (string, string)[] more)
    {
        // "ShowOnManufactrurerPage" is the form field name the admin action binds; extra fields in
        // "more" are appended after these.
        var fields = new List<(string, string)> { ("Name", name), ("ManufacturerId", $"{manufacturerId}"), ("CollectionTemplateId", "1"),
            ("ShowOnHomePage", $"{home}"), ("ShowOnManufactrurerPage", $"{onManufacturerPage}"), ("Published", $"{published}"),
            ("DisplayOrder", $"{displayOrder}"), ("save-continue", "") };
        var location = (await admin.PostAsync(Admin + "Create", Form(fields.Concat(more).ToArray()))).EnsureRedirect().Location();
        // The id is the text after the last slash of the redirect location.
        return int.Parse(location[(location.LastIndexOf('/') + 1)..]);
    }

    /// <summary>
    /// Posts one SelectedCollectionIds field per collection with the product id, and returns the
    /// popup's answer body.
    /// </summary>
    private static async Task<string> AddToCollectionsAsync(HttpClient admin, int productId, params int[] ids) =>
        await (await admin.PostAsync(Admin + "CollectionAddPopup", Form(ids.Select(id => ("SelectedCollectionIds", $"{id}"))
            .Append(("ProductId", $"{productId}")).Append(("save", "")).ToArray()))).Content.ReadAsStringAsync();

    /// <summary>The names of a JSON grid answer</summary>
    private static async Task<string[]> GridAsync(HttpClient admin, string action, params (string, string)[] fields)
    {
        // Paging fields are appended to every grid request, and Length 15 caps how many rows come
        // back.
        var json = JsonDocument.Parse(await (await admin.PostAsync(Admin + action,
            Form(fields.Append(("Draw", "1")).Append(("Start", "0")).Append(("Length", "15")).ToArray()))).Content.ReadAsStringAsync());
        // Returns the "name" of each row of "data" in the order the grid sends them.
        return json.RootElement.GetProperty("data").EnumerateArray().Select(x => x.GetProperty("name").GetString()).ToArray();
    }

    private static Task<string[]> TabAsync(HttpClient admin, string group, int id) =>
        GridAsync(admin, "AdminTabStripContentList", ("EntityGroup", group), ("EntityId", $"{id}"));

    /// <summary>Invokes a widget component as a request of a new guest (or of the administrator) would; gives its model, or its text when it shows none</summary>
    private Task<object> WidgetAsync(string zone, object data, bool admin = false, int languageId = 1) => _host.InScopeAsync(async services =>
    {
        // The components resolve services through the HttpContext, so a fresh one is tied to this
        // scope.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = services };
        var workContext = services.GetRequiredService<IWorkContext>();
        if (admin)
            ((WebWorkContext)workContext).SignIn(services.GetRequiredService<IRepository<Customer>>().Table.OrderBy(c => c.Id).First(c => c.Email != null));
        // Each call sets its own working language, so language-dependent caching is exercised per
        // call.
        await workContext.SetWorkingLanguageAsync(await services.GetRequiredService<ILanguageService>().GetLanguageByIdAsync(languageId));
        var result = zone.StartsWith("admin_")
            ? await ActivatorUtilities.CreateInstance<SimpleCollectionAdminViewComponent>(services).InvokeAsync(zone, data)
            : await ActivatorUtilities.CreateInstance<SimpleCollectionViewComponent>(services).InvokeAsync(zone, data);
        // A view result yields its model; anything else is cast to a content result, and its text
        // (empty when nothing is shown) is returned.
        return result is ViewViewComponentResult view ? view.ViewData.Model : ((ContentViewComponentResult)result).Content;
    });

    private static string[] Names(object model) => ((SimpleCollectionListModel)model).Collections.Select(c => c.Name).ToArray();

    private Task SettingsAsync(Action<CollectionSettings> change) => _host.InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<CollectionSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return 0;
    });

    [Fact]
    public async Task Store_pages_run_the_widgets_of_their_zones_up_to_the_hidden_views()
    {
        var admin = await _host.InstalledAdminAsync();
        // Manufacturer 2 with home-page display; products 3 and 4 are added to it.
        var lamps = await CreateAsync(admin, "Lamp Set", 2, home: true);
        await AddToCollectionsAsync(admin, 3, lamps);
        await AddToCollectionsAsync(admin, 4, lamps);

        var guest = _host.Browser();
        // Each page whose widget returns a view answers 500 with the plugin view path in the error
        // text, which shows the widget ran as far as the view lookup.
        foreach (var page in new[] { "/", "/product/3", "/manufacturer/2" })
        {
            var response = await guest.GetAsync(page);
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("The view 'Components/SimpleCollection/~/Plugins/MelveVo.Plugin/MelveVo_Plugin.SimpleCollection/Views/.cshtml' was not found",
                await response.Content.ReadAsStringAsync());
        }
        // Product 5 and manufacturer 3 belong to no collection, so their widgets return no view
        // and the pages answer 200.
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/product/5")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/manufacturer/3")).StatusCode);

        Assert.Equal(new[] { "Lamp Set" }, Names(await WidgetAsync(PublicWidgetZones.HomepageBottom, null)));
        var onManufacturer = (SimpleCollectionListModel)await WidgetAsync(PublicWidgetZones.ManufacturerDetailsTop, new ManufacturerModel { Id = 2 });
        Assert.Equal(2, onManufacturer.ManufactureId);
        Assert.Equal(new[] { "Lamp Set" }, Names(onManufacturer));
        // On product 3 the model is its collection, listing the collection's other products only.
        var onProduct = (SimpleCollectionModel)await WidgetAsync(PublicWidgetZones.ProductDetailsTop, new ProductDetailsModel { Id = 3 });
        Assert.Equal("Lamp Set", onProduct.Name);
        Assert.Equal(new[] { 4 }, onProduct.Products.Select(p => p.Id));
        // A zone the component does not handle gives empty text.
        Assert.Equal("", await WidgetAsync(PublicWidgetZones.HomepageTop, null));
    }

    [Fact]
    public async Task Product_edit_page_lists_the_products_collections_adds_through_the_popup_and_removes()
    {
        var admin = await _host.InstalledAdminAsync();
        // Manufacturer 0 leaves these collections outside any manufacturer.
        var oak = await CreateAsync(admin, "Oak Living", 0);
        var dining = await CreateAsync(admin, "Oak Dining", 0);

        var page = await admin.GetStringAsync("/Admin/Product/Edit/1");
        Assert.Contains($"href=\"{Admin}CollectionAddPopup?productId=1\"", page);
        Assert.Contains("Add to collections", page.Decode());
        Assert.Contains("name=\"ProductId\" value=\"1\"", await admin.GetStringAsync(Admin + "CollectionAddPopup?productId=1"));
        // The List grid filters by name part, with manufacturer 0 meaning any manufacturer.
        Assert.Equal(new[] { "Oak Living", "Oak Dining" }, await GridAsync(admin, "List", ("SearchCollectionName", "Oak"), ("SearchManufacturerId", "0")));

        // The popup answers with a script that reloads the opener page.
        Assert.Contains("window.opener.location.reload()", await AddToCollectionsAsync(admin, 1, oak, dining));
        Assert.Equal(new[] { "Oak Living", "Oak Dining" }, await TabAsync(admin, "PRODUCT", 1));

        // A successful tab delete answers with JSON null.
        Assert.Equal("null", await (await admin.PostAsync(Admin + "AdminTabStripContentDelete",
            Form(("entitygroup", "PRODUCT"), ("entityid", "1"), ("id", $"{oak}")))).Content.ReadAsStringAsync());
        Assert.Equal(new[] { "Oak Dining" }, await TabAsync(admin, "PRODUCT", 1));
    }

    [Fact]
    public async Task Manufacturer_edit_page_lists_the_manufacturers_collections()
    {
        var admin = await _host.InstalledAdminAsync();
        // Display order 2 then 1, with the manufacturer-page flag off: the admin tab still lists
        // both, sorted by display order.
        await CreateAsync(admin, "Tool Box", 3, onManufacturerPage: false, displayOrder: 2);
        await CreateAsync(admin, "Tool Wall", 3, onManufacturerPage: false, displayOrder: 1);

        var page = await admin.GetStringAsync("/Admin/Manufacturer/Edit/3");
        Assert.Contains("<div id=\"sc-tab\">", page);
        // The manufacturer tab has no add popup link, unlike the product tab.
        Assert.DoesNotContain("CollectionAddPopup", page);
        Assert.Equal(new[] { "Tool Wall", "Tool Box" }, await TabAsync(admin, "MANUFACTURER", 3));
    }

    [Fact]
    public async Task Store_widgets_give_nothing_when_off_without_their_model_or_for_an_unpublished_product()
    {
        var admin = await _host.InstalledAdminAsync();
        var coats = await CreateAsync(admin, "Coat Rack", 0);
        await AddToCollectionsAsync(admin, 8, coats);
        await AddToCollectionsAsync(admin, 2, coats);
        var product = new ProductDetailsModel { Id = 2 };
        // Product 2 is in a collection, so this case returns a model and the cases below differ
        // from it only in what they pass.
        Assert.IsType<SimpleCollectionModel>(await WidgetAsync(PublicWidgetZones.ProductDetailsTop, product));

        // Empty text comes back for an empty or unknown zone, null data, the wrong model type,
        // product 8 though it is in the collection, unknown ids, and a manufacturer with the
        // default id.
        foreach (var (zone, data) in new (string, object)[] { ("", product), ("no_zone", product), (PublicWidgetZones.ProductDetailsTop, null),
            (PublicWidgetZones.ProductDetailsTop, new ManufacturerModel { Id = 2 }), (PublicWidgetZones.ProductDetailsTop, new ProductDetailsModel { Id = 8 }),
            (PublicWidgetZones.ProductDetailsTop, new ProductDetailsModel { Id = 99 }),
            (PublicWidgetZones.ManufacturerDetailsTop, new ManufacturerModel()), (PublicWidgetZones.ManufacturerDetailsTop, new ManufacturerModel { Id = 99 }) })
            Assert.Equal("", await WidgetAsync(zone, data));

        // The info-message zone is configurable; there the widget takes a ProductOverviewModel and
        // lists the product's collections.
        await SettingsAsync(s => s.WidgetZoneInfoMessage = PublicWidgetZones.ProductDetailsBottom);
        var info = (SimpleCollectionListModel)await WidgetAsync(PublicWidgetZones.ProductDetailsBottom, new ProductOverviewModel { Id = 2 });
        Assert.Equal(2, info.ProductId);
        Assert.Equal(new[] { "Coat Rack" }, Names(info));

        // With both product-page options off, each product zone gives empty text; then the global
        // switch alone also silences it.
        await SettingsAsync(s => s.EnabledInfoMessage = s.EnabledCollectionsOnProductPage = false);
        Assert.Equal("", await WidgetAsync(PublicWidgetZones.ProductDetailsBottom, new ProductOverviewModel { Id = 2 }));
        Assert.Equal("", await WidgetAsync(PublicWidgetZones.ProductDetailsTop, product));
        await SettingsAsync(s => s.EnabledInfoMessage = s.EnabledCollectionsOnProductPage = true);
        await SettingsAsync(s => s.Enabled = false);
        Assert.Equal("", await WidgetAsync(PublicWidgetZones.ProductDetailsTop, product));
        await SettingsAsync(s => s.Enabled = true);

        // the cached collections of the product follow its removal
        (await admin.PostAsync(Admin + "AdminTabStripContentDelete", Form(("entitygroup", "PRODUCT"), ("entityid", "2"), ("id", $"{coats}")))).EnsureSuccessStatusCode();
        Assert.Equal("", await WidgetAsync(PublicWidgetZones.ProductDetailsTop, product));
    }

    [Fact]
    public async Task Manufacturer_widget_shows_the_visitors_visible_collections_up_to_the_maximum_and_follows_changes()
    {
        var admin = await _host.InstalledAdminAsync();
        // Display orders 2 and 1; "Alder B" also gets a language-2 name, read later through the
        // per-language cache.
        await CreateAsync(admin, "Alder B", 1, displayOrder: 2, more: new[] { ("Locales[0].LanguageId", "1"), ("Locales[1].LanguageId", "2"), ("Locales[1].Name", "Olše B") });
        await CreateAsync(admin, "Alder A", 1, displayOrder: 1);
        // An unpublished collection, one with the manufacturer-page flag off, and one limited to
        // role 1 are created to be filtered out.
        await CreateAsync(admin, "Alder hidden", 1, published: false);
        await CreateAsync(admin, "Alder off page", 1, onManufacturerPage: false);
        await CreateAsync(admin, "Alder admins", 1, displayOrder: 3, more: new[] { ("SelectedCustomerRoleIds", "1") });
        var manufacturer = new ManufacturerModel { Id = 1 };

        // The guest sees only published, on-page collections, by display order; the signed-in
        // admin also sees the role-limited one.
        Assert.Equal(new[] { "Alder A", "Alder B" }, Names(await WidgetAsync(PublicWidgetZones.ManufacturerDetailsTop, manufacturer)));
        Assert.Equal(new[] { "Alder A", "Alder B", "Alder admins" }, Names(await WidgetAsync(PublicWidgetZones.ManufacturerDetailsTop, manufacturer, admin: true)));

        // the default pictures are cached per language: the title names the collection in the visitor's language
        var czech = ((SimpleCollectionListModel)await WidgetAsync(PublicWidgetZones.ManufacturerDetailsTop, manufacturer, languageId: 2)).Collections[1];
        Assert.Equal(("Olše B", "Picture of Olše B"), (czech.Name, czech.DefaultPictureModel.Title));

        // A new collection with display order 0 sorts first, so the cached list follows the
        // change.
        await CreateAsync(admin, "Alder first", 1);
        Assert.Equal(new[] { "Alder first", "Alder A", "Alder B" }, Names(await WidgetAsync(PublicWidgetZones.ManufacturerDetailsTop, manufacturer)));

        // A maximum of 1 keeps only the first by display order; the large value afterwards lifts
        // the limit for later tests.
        await SettingsAsync(s => s.MaximumCollectionsOnManufacturerPage = 1);
        Assert.Equal(new[] { "Alder first" }, Names(await WidgetAsync(PublicWidgetZones.ManufacturerDetailsTop, manufacturer)));
        await SettingsAsync(s => s.MaximumCollectionsOnManufacturerPage = 9999);
    }

    [Fact]
    public async Task Admin_tab_needs_the_permission_and_an_entity_and_the_popup_adds_once()
    {
        var admin = await _host.InstalledAdminAsync();
        var hammers = await CreateAsync(admin, "Hammer Kit", 0);

        // A guest lacks the admin permission, and an admin with product id 0 has no entity, so
        // both give empty text.
        Assert.Equal("", await WidgetAsync(AdminWidgetZones.ProductDetailsBlock, new ProductDetailsModel { Id = 6 }));
        Assert.Equal("", await WidgetAsync(AdminWidgetZones.ProductDetailsBlock, new ProductDetailsModel(), admin: true));
        // The manufacturer block returns the tab's search model, keyed by group name and entity
        // id.
        var tab = (TabContentSearchModel)await WidgetAsync(AdminWidgetZones.ManufacturerDetailsBlock, new ManufacturerModel { Id = 3 }, admin: true);
        Assert.Equal(("MANUFACTURER", 3), (tab.EntityGroup, tab.EntityId));

        // The first post also names an unknown collection id 999 and the second repeats the same
        // pair; the count shows the product link was added only once.
        await AddToCollectionsAsync(admin, 6, hammers, 999);
        await AddToCollectionsAsync(admin, 6, hammers);
        Assert.Equal(1, await _host.InScopeAsync(async s => (await s.GetRequiredService<ICollectionService>()
            .GetCollectionProductsByCollectionItemIdAsync(hammers)).Count(cp => cp.ProductId == 6)));

        // An empty entity group answers with JSON null, and entity id 0 gives an empty tab.
        Assert.Equal("null", await (await admin.PostAsync(Admin + "AdminTabStripContentList", Form(("EntityGroup", ""), ("EntityId", "6")))).Content.ReadAsStringAsync());
        Assert.Equal("", await admin.GetStringAsync(Admin + "AdminTabStripContent?entitygroup=PRODUCT&entityid=0"));
        // Product 5 is not in the collection, so the delete answers 500 with the not-found
        // message.
        var missing = await admin.PostAsync(Admin + "AdminTabStripContentDelete", Form(("entitygroup", "PRODUCT"), ("entityid", "5"), ("id", $"{hammers}")));
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        Assert.Contains("No collection product found with the specified id", await missing.Content.ReadAsStringAsync());
    }
}
