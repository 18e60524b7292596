/*
 * Integration tests that run the collection plugin in a hosted store. An admin client creates and
 * edits collections through the admin form posts and attaches products and pictures. A guest or
 * admin browser then checks the public page, the products fragment endpoint, routing, slug
 * redirects, visibility rules and the email-a-friend form. Regex helpers pull product names and
 * error list items out of the returned HTML. Other helpers open a DI scope on the shared
 * HostFactory to read repositories or change CollectionSettings and the trial-start setting, and
 * tests that change settings put them back in finally blocks.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SimpleCollection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Web.Framework.Events;
using Nop.Web.Infrastructure;

namespace SimpleCollection.Tests;

public class StoreCollectionTests : IClassFixture<HostFactory>
{
    private const string A = "/Admin/CollectionAdmin/";
    /// <summary>
    /// Validation text the email form adds for any visitor who is not registered; it is the last
    /// expected error in several assertions.
    /// </summary>
    private const string OnlyRegistered = "Only registered customers can use email a friend feature";
    /// <summary>
    /// xUnit hands every test of this class the same fixture instance, so data and settings written
    /// by one test stay in place for the rest.
    /// </summary>
    private readonly HostFactory _host;

    public StoreCollectionTests(HostFactory host) => _host = host;

    /// <summary>Creates (id 0) or saves a collection by the admin form; returns its id</summary>
    private static async Task<int> SaveAsync(HttpClient admin, int id, string name, string seName, bool published = true, params (string, string)[] more)
    {
        // "save-continue" makes the admin redirect back to the edit page, whose URL ends in the
        // id; fields in "more" (locales, role or store ids) are appended after the defaults.
        var fields = new[] { ("Id", id.ToString()), ("Name", name), ("ShortDescription", "Short " + name), ("FullDescription", "<b>Full</b> " + name),
            ("ManufacturerId", "1"), ("CollectionTemplateId", "1"), ("Published", published.ToString()), ("SeName", seName), ("save-continue", "") };
        // Id 0 selects the Create action and any other id selects Edit; EnsureRedirect fails the
        // test if the form did not redirect, which happens when validation rejects the post.
        var response = (await admin.PostAsync(A + (id == 0 ? "Create" : "Edit"), HostFactory.Form(fields.Concat(more).ToArray()))).EnsureRedirect();
        // The last path segment of the redirect is the id; for example, a location ending in
        // "/Edit/7" gives 7.
        return int.Parse(response.Location().Split('/').Last());
    }

    private static async Task AddProductsAsync(HttpClient admin, int id, params int[] productIds)
    {
        // The popup form takes one SelectedProductIds field per product plus the "save" button
        // field.
        var fields = productIds.Select(p => ("SelectedProductIds", p.ToString())).Append(("save", "")).ToArray();
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{A}ProductAddPopup?collectionItemId={id}", HostFactory.Form(fields))).StatusCode);
    }

    /// <summary>Uploads a picture and adds it as the edit page does</summary>
    private static async Task AddPictureAsync(HttpClient admin, int id, string alt)
    {
        // Builds a small PNG in memory, so no image file is needed on disk.
        var file = new ByteArrayContent(Png.Create(8, 8, 200, 0, 0));
        file.Headers.ContentType = new("image/png");
        // The upload endpoint reads the file from the "qqfile" field and answers with JSON that
        // carries the new pictureId.
        var upload = await admin.PostAsync("/Admin/Picture/AsyncUpload", new MultipartFormDataContent { { file, "qqfile", "red.png" } });
        var pictureId = JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement.GetProperty("pictureId").GetInt32();
        // The picture is attached by a GET, as the edit page does; an empty alt leaves the default
        // "Picture of <name>" text in place, which the slug test relies on.
        Assert.Equal("{\"result\":true}", await admin.GetStringAsync(
            $"{A}CollectionPictureAdd?pictureId={pictureId}&displayOrder=0&overrideAltAttribute={alt}&overrideTitleAttribute=&collectionItemId={id}"));
    }

    /// <summary>
    /// Names come back in page order, so assertions check sorting and paging; a name that contains
    /// '&lt;' would not match.
    /// </summary>
    private static IList<string> Products(string html) =>
        Regex.Matches(html, "<h3><a href=\"/product/\\d+\">([^<]*)</a></h3>").Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// Takes the text of every tag-free list item on the page and HTML-decodes it, so apostrophes
    /// compare as plain text.
    /// </summary>
    private static async Task<IList<string>> ErrorsAsync(HttpResponseMessage response) =>
        Regex.Matches(await response.Content.ReadAsStringAsync(), "<li>([^<]*)</li>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();

    /// <summary>
    /// Posts every field of the form, with "send-email" naming the submit button the action
    /// expects.
    /// </summary>
    private static Task<HttpResponseMessage> EmailAsync(HttpClient browser, int id, string friend, string yours, string message = "") =>
        browser.PostAsync($"/collectionemailafriend/{id}", HostFactory.Form(("CollectionId", id.ToString()), ("FriendEmail", friend),
            ("YourEmailAddress", yours), ("PersonalMessage", message), ("send-email", "")));

    /// <summary>
    /// Reads the whole table in a fresh scope, so the test sees rows the application has already
    /// saved.
    /// </summary>
    private Task<IList<T>> AllAsync<T>() where T : Nop.Core.BaseEntity =>
        _host.InScopeAsync<IList<T>>(async services => await services.GetRequiredService<IRepository<T>>().Table.ToListAsync());

    /// <summary>
    /// Load, change and save round trip on the plugin settings; the 0 only gives the scoped lambda
    /// a result.
    /// </summary>
    private Task ConfigureAsync(Action<CollectionSettings> change) => _host.InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<CollectionSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        return 0;
    });

    private Task SetTrialStartAsync(DateTime start) => _host.InScopeAsync(async services =>
    {
        // Writes the raw setting key in round-trip ("o") format.
        await services.GetRequiredService<ISettingService>().SetSettingAsync("MelveVo.SimpleCollection.TrialStart", start.ToString("o"));
        return 0;
    });

    [Fact]
    public async Task Collection_page_shows_the_collection_with_products_and_pictures_added_in_the_admin()
    {
        var admin = await _host.InstalledAdminAsync();
        // Every test works on its own names and slugs because the database is shared across the
        // class.
        var id = await SaveAsync(admin, 0, "Garden Set", "garden-set");
        var guest = _host.Browser();

        // Before any products exist, the page shows the descriptions, the manufacturer link and
        // the empty-collection text, and no edit link for a guest.
        var empty = await guest.GetStringAsync("/garden-set");
        Assert.Contains("<h1>Garden Set</h1>", empty);
        Assert.Contains("<p class=\"short-description\">Short Garden Set</p>", empty);
        Assert.Contains("<div class=\"full-description\"><b>Full</b> Garden Set</div>", empty);
        Assert.Contains("<a href=\"/manufacturer/1\">Alder &amp; Sons</a>", empty);
        Assert.Contains("There are no products in this collection.", empty);
        Assert.DoesNotContain("edit-link", empty);

        await AddProductsAsync(admin, id, 1, 3, 5, 8);
        await AddPictureAsync(admin, id, "Red");
        var page = await guest.GetStringAsync("/garden-set");
        // Four ids are added but only three names are expected, in this order.
        Assert.Equal(new[] { "Oak dining table", "Desk lamp", "Cordless drill" }, Products(page));
        // The picture URL is built from the collection's slug and size 550, and the alt override
        // is rendered.
        Assert.Matches("<img src=\"http://localhost/picture/\\d+/garden-set\\?size=550\" alt=\"Red\"", page);
    }

    [Fact]
    public async Task Email_a_friend_queues_the_plugin_message_to_the_friend()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await SaveAsync(admin, 0, "Gift Set", "gift-set");

        // The signed-in admin sees the email link; the form comes prefilled with the current
        // customer's email.
        Assert.Contains($"<a href=\"/collectionemailafriend/{id}\">Email a friend</a>", await admin.GetStringAsync("/gift-set"));
        Assert.Contains("name=\"YourEmailAddress\" value=\"admin@yourstore.com\"", await admin.GetStringAsync($"/collectionemailafriend/{id}"));

        // The personal message contains angle brackets, which show up encoded in the queued body.
        var sent = await EmailAsync(admin, id, "friend@example.com", "admin@yourstore.com", "See <this>");
        Assert.Contains("<p class=\"result\">Your message has been sent.</p>", await sent.Content.ReadAsStringAsync());
        var email = (await AllAsync<QueuedEmail>()).Single(e => e.To == "friend@example.com");
        Assert.Equal("Your store name. Referred collection", email.Subject);
        // The expected body holds the store link, the sender, the collection link built from the
        // store URL and slug, the short description and the encoded message.
        Assert.Equal("<p><a href=\"http://localhost:5000/\">Your store name</a><br /><br />admin@yourstore.com was shopping on Your store name and "
            + "wanted to share the following collection with you.<br /><br /><b><a target=\"_blank\" href=\"http://localhost:5000/gift-set\">Gift Set</a></b>"
            + "<br />Short Gift Set<br /><br />See &lt;this&gt;<br /><br />Your store name</p>", email.Body);
    }

    [Fact]
    public async Task Generic_routing_event_routes_a_collection_url_record_to_its_details()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await SaveAsync(admin, 0, "Route Set", "route-set");

        var (collection, product) = await _host.InScopeAsync(async services =>
        {
            var publisher = services.GetRequiredService<IEventPublisher>();
            var collectionValues = new RouteValueDictionary();
            var productValues = new RouteValueDictionary();
            // The entity name "collectionitem" is what the plugin's handler answers; the product
            // record checks that other entities are left for the host.
            await publisher.PublishAsync(new GenericRoutingEvent(new DefaultHttpContext(), collectionValues,
                new UrlRecord { EntityName = "collectionitem", EntityId = id, Slug = "route-set" }));
            await publisher.PublishAsync(new GenericRoutingEvent(new DefaultHttpContext(), productValues,
                new UrlRecord { EntityName = "Product", EntityId = 1, Slug = "oak-dining-table" }));
            return (collectionValues, productValues);
        });

        // The handler fills controller, action, collection id and SeName only for its own entity;
        // the product values stay empty.
        Assert.Equal(new Dictionary<string, object> { ["controller"] = "Collection", ["action"] = "CollectionDetails", ["collectionid"] = id, ["SeName"] = "route-set" },
            collection.ToDictionary(v => v.Key, v => v.Value));
        Assert.Empty(product);
        // The filled values, used as a conventional route, reach the same details page.
        Assert.Contains("<h1>Route Set</h1>",
            await _host.Browser().GetStringAsync($"/{collection["controller"]}/{collection["action"]}?collectionId={collection["collectionid"]}"));
    }

    [Fact]
    public async Task Products_sort_page_and_switch_view_unless_settings_turn_it_off()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await SaveAsync(admin, 0, "Paging Set", "paging-set");
        // Six products are added; the list view later shows five names, so five are visible.
        await AddProductsAsync(admin, id, 1, 2, 3, 4, 5, 8);
        var guest = _host.Browser();

        // With five visible items and page size 4, page 2 holds only the fifth item in orderby 5
        // order.
        Assert.Equal(new[] { "Oak dining table" }, Products(await guest.GetStringAsync("/paging-set?orderby=5&pagesize=4&pagenumber=2")));
        // The products endpoint returns an HTML fragment without a page shell, and its Next link
        // keeps orderby and pagesize in the query.
        var byPrice = await guest.GetStringAsync($"/collection/products/?collectionId={id}&orderby=10&pagesize=4");
        Assert.Equal(new[] { "Desk lamp", "Oak dining chair", "Floor lamp", "Cordless drill" }, Products(byPrice));
        Assert.DoesNotContain("<html", byPrice);
        Assert.Contains($"<a href=\"/collection/products/?collectionId={id}&amp;orderby=10&amp;pagesize=4&amp;pagenumber=2\">Next</a>", byPrice);
        var list = await guest.GetStringAsync("/paging-set?orderby=6&viewmode=list");
        Assert.Equal(new[] { "Oak dining table", "Oak dining chair", "Floor lamp", "Desk lamp", "Cordless drill" }, Products(list));
        Assert.Contains("<div class=\"list\">", list);

        // The three customer switches and the page size are set together, so one call turns the
        // options off and another restores them.
        Task OptionsAsync(bool on, int size) => ConfigureAsync(s =>
            (s.AllowProductSorting, s.AllowProductViewModeChanging, s.AllowCustomersToSelectPageSize, s.PageSize) = (on, on, on, size));
        await OptionsAsync(false, 2);
        try
        {
            // With the switches off, the query's orderby, viewmode and pagesize are ignored. The
            // setting's page size 2 splits five items into pages of 2, 2 and 1, so page 3 holds
            // one name in grid view, and no sort or page-size selectors are rendered.
            var fixedPage = await guest.GetStringAsync("/paging-set?orderby=6&viewmode=list&pagesize=4&pagenumber=3");
            Assert.Equal(new[] { "Cordless drill" }, Products(fixedPage));
            Assert.Contains("<div class=\"grid\">", fixedPage);
            Assert.DoesNotContain("name=\"orderby\"", fixedPage);
            Assert.DoesNotContain("name=\"pagesize\"", fixedPage);
        }
        finally
        {
            // Turns the switches back on with page size 12 for later tests, even if an assertion
            // failed.
            await OptionsAsync(true, 12);
        }
    }

    [Fact]
    public async Task Slugs_redirect_to_the_active_one_or_home_and_a_language_slug_sets_the_language()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await SaveAsync(admin, 0, "Winter Set", "winter-set");
        // The edit renames the slug to "winter-gear" and adds language 2 with its own name and
        // slug; Locales[0] only carries the language id.
        await SaveAsync(admin, id, "Winter Set", "winter-gear", true, ("Locales[0].LanguageId", "1"),
            ("Locales[1].LanguageId", "2"), ("Locales[1].Name", "Zimni sada"), ("Locales[1].SeName", "zimni-sada"));
        // An empty alt keeps the default picture text, which names the collection.
        await AddPictureAsync(admin, id, "");
        var guest = _host.Browser();

        // A former slug redirects to the active one, and an unknown slug redirects to the home
        // page.
        Assert.Equal("/winter-gear", (await guest.GetAsync("/winter-set")).EnsureRedirect().Location());
        Assert.Equal("/", (await guest.GetAsync("/no-such-collection")).EnsureRedirect().Location());

        //the cached picture model is kept per language: each visitor reads the name of its own language
        var czech = await _host.Browser().GetStringAsync("/zimni-sada");
        Assert.Contains("<h1>Zimni sada</h1>", czech);
        Assert.Contains("alt=\"Picture of Zimni sada\"", czech);
        var english = await guest.GetStringAsync("/winter-gear");
        Assert.Contains("alt=\"Picture of Winter Set\"", english);
    }

    [Fact]
    public async Task Unpublished_acl_or_other_store_is_not_found_for_a_guest()
    {
        var admin = await _host.InstalledAdminAsync();
        // Saved unpublished: a guest gets 404 on both the page and the fragment endpoint, while
        // the admin still sees it with an edit link.
        var id = await SaveAsync(admin, 0, "Hidden Set", "hidden-set", false);
        var guest = _host.Browser();

        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/hidden-set")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync($"/collection/products/?collectionId={id}")).StatusCode);
        Assert.Contains($"<a class=\"edit-link\" href=\"/Admin/CollectionAdmin/Edit/{id}\">Edit</a>", await admin.GetStringAsync("/hidden-set"));

        // Limiting the collection to customer role 1 hides it from the guest but not from the
        // admin.
        await SaveAsync(admin, id, "Hidden Set", "hidden-set", true, ("SelectedCustomerRoleIds", "1"));
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/hidden-set")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/hidden-set")).StatusCode);

        // A second store is inserted directly; limiting the collection to it hides it from the
        // current store.
        var storeId = await _host.InScopeAsync(async services =>
        {
            var store = new Store { Name = "Second store", Url = "http://second/", DisplayOrder = 2 };
            await services.GetRequiredService<IRepository<Store>>().InsertAsync(store);
            return store.Id;
        });
        await SaveAsync(admin, id, "Hidden Set", "hidden-set", true, ("SelectedStoreIds", storeId.ToString()));
        Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync("/hidden-set")).StatusCode);

        // Saving without role or store fields clears both limits, so the guest gets 200 again.
        await SaveAsync(admin, id, "Hidden Set", "hidden-set");
        Assert.Equal(HttpStatusCode.OK, (await guest.GetAsync("/hidden-set")).StatusCode);
    }

    [Fact]
    public async Task Disabled_plugin_or_expired_trial_sends_the_visitor_home()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await SaveAsync(admin, 0, "Closed Set", "closed-set");
        var guest = _host.Browser();

        // With the plugin disabled, guest and admin alike are redirected home, and the fragment
        // endpoint answers 404.
        await ConfigureAsync(s => s.Enabled = false);
        try
        {
            Assert.Equal("/", (await guest.GetAsync("/closed-set")).EnsureRedirect().Location());
            Assert.Equal("/", (await admin.GetAsync("/closed-set")).EnsureRedirect().Location());
            Assert.Equal(HttpStatusCode.NotFound, (await guest.GetAsync($"/collection/products/?collectionId={id}")).StatusCode);
        }
        finally
        {
            await ConfigureAsync(s => s.Enabled = true);
        }

        // A trial start far in the past makes the trial expired; the visitor is sent home and the
        // newest log entry names the end date derived from that start.
        await SetTrialStartAsync(new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        try
        {
            Assert.Equal("/", (await guest.GetAsync("/closed-set")).EnsureRedirect().Location());
            Assert.Equal("The trial period of Simple Collection ended on 2020-01-31. Enter a serial number on the configuration page.",
                (await AllAsync<Log>()).Last().ShortMessage);
        }
        finally
        {
            // Resets the trial start to now, so the trial is running again for other tests.
            await SetTrialStartAsync(DateTime.UtcNow);
        }
    }

    [Fact]
    public async Task Email_a_friend_gives_the_validator_messages_and_refuses_guests()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await SaveAsync(admin, 0, "Letter Set", "letter-set");
        var guest = _host.Browser();

        // A guest gets the validator messages for each field, in field order, followed by the
        // registered-only message.
        Assert.Equal(new[] { "Enter friend's email", "Enter your email", OnlyRegistered }, await ErrorsAsync(await EmailAsync(guest, id, "", "")));
        Assert.Equal(new[] { "Wrong email", "Wrong email", OnlyRegistered }, await ErrorsAsync(await EmailAsync(guest, id, "friend", "me@")));
        // Even with valid addresses a guest is refused, and the admin with a bad friend address
        // gets only the format error.
        Assert.Equal(new[] { OnlyRegistered }, await ErrorsAsync(await EmailAsync(guest, id, "guest-friend@example.com", "me@example.com")));
        Assert.Equal(new[] { "Wrong email" }, await ErrorsAsync(await EmailAsync(admin, id, "admin-friend@", "admin@yourstore.com")));
        // None of the refused posts queued an email.
        Assert.DoesNotContain(await AllAsync<QueuedEmail>(), e => e.To.Contains("-friend"));

        // An unknown collection id redirects home.
        Assert.Equal("/", (await admin.GetAsync("/collectionemailafriend/9999")).EnsureRedirect().Location());
    }
}
