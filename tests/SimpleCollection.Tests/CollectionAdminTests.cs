/*
 * Drives the collection admin pages over HTTP as a signed-in admin and checks the HTML, redirects
 * and grid JSON they return; xunit gives the whole class one HostFactory, so one database is
 * shared. The helpers post what the admin views post. CreateAsync submits the Create form and
 * reads the new id from the redirect. GridAsync sends a grid's paging fields and flattens each
 * row's chosen properties into a "|"-joined string. Shown reads back what a form field displays.
 * Each test first calls InstalledAdminAsync, and most then search by a name prefix of their own,
 * because collections from other tests stay in the shared database.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Stores;
using Nop.Data;
using static SimpleCollection.Tests.HostFactory;

namespace SimpleCollection.Tests;

/// <summary>
/// The tests are end-to-end scenarios, and data one test creates stays visible to the tests that
/// run after it, in whatever order they run.
/// </summary>
public class CollectionAdminTests : IClassFixture<HostFactory>
{
    /// <summary>
    /// Helpers put this route prefix before action names; GridAsync leaves a url alone only when it
    /// starts with '/'.
    /// </summary>
    private const string A = "/Admin/CollectionAdmin/";
    private readonly HostFactory _host;

    public CollectionAdminTests(HostFactory host) => _host = host;

    //the create form posted with "save and continue": the id from the redirect to the edit page
    private static async Task<int> CreateAsync(HttpClient admin, string name, params (string, string)[] fields) =>
        int.Parse((await Post(admin, "Create", [("Name", name), ("CollectionTemplateId", "1"), .. fields, ("save-continue", "")]))
            .EnsureRedirect().Location().Split('/')[^1]);

    //a grid post as the views' script sends it: the rows' properties joined by "|"
    private static async Task<string[]> GridAsync(HttpClient admin, string url, string[] properties, params (string, string)[] fields)
    {
        // The caller's fields go first, then Draw, Start and Length, the paging fields a grid
        // sends, asking for the first page of up to 50 rows.
        var response = await admin.PostAsync(url.StartsWith('/') ? url : A + url, Form([.. fields, ("Draw", "1"), ("Start", "0"), ("Length", "50")]));
        // Only the "data" array of the reply is read; a reply that isn't JSON with that property
        // throws here.
        var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data");
        // Each row becomes its requested properties' text joined by "|". For example, ["id","sku"]
        // gives "3|LMP-DSK-01". JsonElement.ToString writes a JSON true as "True", which is what
        // the product grid assertions expect.
        return data.EnumerateArray().Select(row => string.Join("|", properties.Select(p => row.GetProperty(p).ToString()))).ToArray();
    }

    /// <summary>
    /// Uploads a small file through the admin picture upload as the page script does, using the
    /// form part name qqfile, and returns the picture id from the JSON reply; the test fails right
    /// here if "success" is false.
    /// </summary>
    private static async Task<int> UploadAsync(HttpClient admin)
    {
        var file = new ByteArrayContent([137, 80, 78, 71, 13, 10, 26, 10]) { Headers = { ContentType = new("image/png") } };
        var upload = await admin.PostAsync("/Admin/Picture/AsyncUpload", new MultipartFormDataContent { { file, "qqfile", "photo.png" } });
        var json = JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement;
        Assert.True(json.GetProperty("success").GetBoolean());
        return json.GetProperty("pictureId").GetInt32();
    }

    /// <summary>
    /// Posts form-encoded fields to a collection admin action; a name given twice, such as
    /// selectedIds, is sent as two fields, which is how multi-value fields reach the server.
    /// </summary>
    private static Task<HttpResponseMessage> Post(HttpClient client, string action, params (string, string)[] fields) => client.PostAsync(A + action, Form(fields));

    /// <summary>
    /// Awaits the response, throws unless it is a redirect, and gives its Location as written, e.g.
    /// A + "List".
    /// </summary>
    private static async Task<string> To(Task<HttpResponseMessage> response) => (await response).EnsureRedirect().Location();

    /// <summary>
    /// Returns the body whatever the status, so re-rendered forms with validation errors can still
    /// be read.
    /// </summary>
    private static async Task<string> Text(Task<HttpResponseMessage> response) => await (await response).Content.ReadAsStringAsync();

    /// <summary>
    /// The form field that tells the picture and product grids which collection to list.
    /// </summary>
    private static (string, string) Of(int id) => ("CollectionItemId", $"{id}");

    /// <summary>
    /// Adds a picture with a GET whose query carries every value; alt and title go into the query
    /// without URL encoding, so the tests pass plain words.
    /// </summary>
    private static Task<HttpResponseMessage> AddPictureAsync(HttpClient admin, int id, int pictureId, int order, string alt, string title) =>
        admin.GetAsync($"{A}CollectionPictureAdd?pictureId={pictureId}&displayOrder={order}&overrideAltAttribute={alt}&overrideTitleAttribute={title}&collectionItemId={id}");

    //what a form field shows: an input's value, a checkbox's state, a textarea's text, a select's chosen values
    private static string Shown(string html, string name)
    {
        // Escaped so the quotes and the brackets of names like Locales[0].Name match literally in
        // the patterns below.
        var n = Regex.Escape($"name=\"{name}\"");
        // A textarea is tried first. The optional line break after the opening tag is dropped,
        // since HTML ignores a newline right after <textarea>, and the lazy match stops at the
        // first closing tag.
        var m = Regex.Match(html, $"<textarea[^>]*{n}[^>]*>\\r?\\n?(.*?)</textarea>", RegexOptions.Singleline);
        if (m.Success)
            return WebUtility.HtmlDecode(m.Groups[1].Value);
        // For a select, the values of every option marked selected are joined by commas; roles 1
        // and 3 give "1,3", and none selected gives "", as SelectedStoreIds does after the edit
        // test clears it.
        m = Regex.Match(html, $"<select[^>]*{n}[^>]*>(.*?)</select>", RegexOptions.Singleline);
        if (m.Success)
            return string.Join(",", Regex.Matches(m.Groups[1].Value, "<option selected=\"selected\" value=\"([^\"]*)\"").Select(o => o.Groups[1].Value));
        // The lookahead finds the first input whose attributes contain the name in any position;
        // if no input matches, tag is "" and the value read below is "".
        var tag = Regex.Match(html, $"<input(?=[^>]*{n})[^>]*>").Value;
        // A checkbox reports its checked state as "true" or "false" rather than its value
        // attribute.
        if (tag.Contains("type=\"checkbox\""))
            return tag.Contains("checked=\"checked\"") ? "true" : "false";
        // Otherwise the value attribute is returned HTML-decoded, so encoded characters read back
        // as they were typed.
        return WebUtility.HtmlDecode(Regex.Match(tag, "value=\"([^\"]*)\"").Groups[1].Value);
    }

    /// <summary>
    /// Garden (manufacturer 2, vendor 1, published, store2), Tools (manufacturer 3, unpublished, no
    /// store) and Kitchen (manufacturer 2, published, no store) differ so that each search field
    /// picks out a different subset.
    /// </summary>
    [Fact]
    public async Task List_searches_by_each_field_shows_picture_and_manufacturer_and_deletes_selected()
    {
        var admin = await _host.InstalledAdminAsync();
        // Inserted straight through the repository; store2.Id is read afterwards to put Garden in
        // that store only.
        var store2 = new Store { Name = "Second store", Url = "http://localhost:5001/", DisplayOrder = 1 };
        await _host.InScopeAsync(async services => { await services.GetRequiredService<IRepository<Store>>().InsertAsync(store2); return 0; });
        var garden = await CreateAsync(admin, "Lst Garden", ("ManufacturerId", "2"), ("VendorId", "1"), ("Published", "true"), ("SelectedStoreIds", $"{store2.Id}"));
        var tools = await CreateAsync(admin, "Lst Garden Tools", ("ManufacturerId", "3"));
        await CreateAsync(admin, "Lst Kitchen", ("ManufacturerId", "2"), ("Published", "true"));
        var picture = await UploadAsync(admin);
        (await AddPictureAsync(admin, garden, picture, 0, "alt", "title")).EnsureSuccessStatusCode();

        Assert.Contains("id=\"SearchStoreId\"", await admin.GetStringAsync(A + "List")); //two stores: the store search is offered
        // Each search sends the name plus one other criterion; the default SearchPublishedId 0
        // leaves publication unfiltered, so only the name filters.
        async Task<string> Search(string name, string field = "SearchPublishedId", string value = "0") =>
            string.Join(",", await GridAsync(admin, "List", ["name"], ("SearchCollectionName", name), (field, value)));
        Assert.Equal("Lst Garden,Lst Garden Tools", await Search("Lst Garden"));
        Assert.Equal("Lst Garden,Lst Kitchen", await Search("Lst", "SearchManufacturerId", "2"));
        // Store 1 lists Tools and Kitchen, which were saved with no store, but not Garden, which
        // is limited to store2.
        Assert.Equal("Lst Garden Tools,Lst Kitchen", await Search("Lst", "SearchStoreId", "1"));
        Assert.Equal("Lst Garden", await Search("Lst", "SearchVendorId", "1"));
        // 1 gives the published collections and 2 the unpublished one.
        Assert.Equal("Lst Garden,Lst Kitchen", await Search("Lst", "SearchPublishedId", "1"));
        Assert.Equal("Lst Garden Tools", await Search("Lst", "SearchPublishedId", "2"));
        // Only Garden has a picture, so only its thumbnail url is filled, built from the picture
        // id, the collection's SE name and size 75; the others give "".
        Assert.Equal(new[] { $"Brightline|http://localhost/picture/{picture}/lst-garden?size=75", "Cobalt Tools|", "Brightline|" },
            await GridAsync(admin, "List", ["manufacturerName", "pictureThumbnailUrl"], ("SearchCollectionName", "Lst")));

        // DeleteSelected answers with a JSON result rather than a redirect.
        Assert.Equal("{\"result\":true}", await Text(Post(admin, "DeleteSelected", ("selectedIds", $"{garden}"), ("selectedIds", $"{tools}"))));
        Assert.Equal("Lst Kitchen", await Search("Lst"));
    }

    [Fact]
    public async Task Create_saves_every_field_locales_roles_stores_and_a_unique_se_name()
    {
        var admin = await _host.InstalledAdminAsync();
        // An empty name re-renders the Create form with the validation message instead of
        // redirecting, and the form still posts back to Create.
        var form = await Text(Post(admin, "Create", ("Name", ""), ("save", "")));
        Assert.Contains("<li>Please provide a name.</li>", form);
        Assert.Contains($"<form method=\"post\" action=\"{A}Create\">", form);

        (string, string)[] fields =
        [
            ("ShortDescription", "short"), ("FullDescription", "<p>full</p>"), ("AdminComment", "note"), ("VendorId", "1"), ("ManufacturerId", "2"),
            ("CollectionTemplateId", "1"), ("ShowOnHomePage", "true"), ("ShowOnManufactrurerPage", "true"), ("Published", "true"), ("DisplayOrder", "3"),
            ("MetaTitle", "mt"), ("MetaKeywords", "mk"), ("MetaDescription", "md"), ("Locales[1].SeName", "zahrada"),
            .. new[] { 0, 1 }.SelectMany(i => new[] { "Name", "ShortDescription", "FullDescription", "MetaKeywords", "MetaDescription", "MetaTitle" }
                .Select(f => ($"Locales[{i}].{f}", $"{f} {i}")).Append(($"Locales[{i}].LanguageId", $"{i + 1}")))
        ];
        // Roles are posted as two fields of the same name, as a multi-select sends them, and the
        // edit page must show them as "1,3".
        var id = await CreateAsync(admin, "New Garden", [.. fields, ("SelectedCustomerRoleIds", "1"), ("SelectedCustomerRoleIds", "3"), ("SelectedStoreIds", "1")]);

        var edit = await admin.GetStringAsync(A + "Edit/" + id);
        Assert.Contains("The new collection has been added.", edit);
        // Every posted field must read back unchanged, plus the derived SE names. "New Garden"
        // gives "new-garden". Locales[0] has no SeName posted, so its localized name "Name 0"
        // gives "name-0". Locales[1] keeps the "zahrada" it was given.
        foreach (var (field, value) in fields.Append(("Name", "New Garden")).Append(("SeName", "new-garden")).Append(("Locales[0].SeName", "name-0"))
            .Append(("SelectedCustomerRoleIds", "1,3")).Append(("SelectedStoreIds", "1")))
            Assert.Equal((field, value), (field, Shown(edit, field)));

        // A plain save, unlike save-continue, redirects to the list, so the second collection's id
        // has to be found by searching.
        Assert.Equal(A + "List", await To(Post(admin, "Create", ("Name", "New Garden"), ("save", ""))));
        // The search finds both "New Garden" collections; Single throws unless exactly one id
        // differs from the first.
        var second = (await GridAsync(admin, "List", ["id"], ("SearchCollectionName", "New Garden"))).Single(x => x != $"{id}");
        // "new-garden" is already taken, so the duplicate gets a numbered SE name.
        Assert.Equal("new-garden-2", Shown(await admin.GetStringAsync(A + "Edit/" + second), "SeName"));
    }

    [Fact]
    public async Task Edit_saves_the_fields_renames_the_pictures_and_deletes()
    {
        var admin = await _host.InstalledAdminAsync();
        // The locale for language 2 is posted as Locales[0], but the edit page below shows it at
        // Locales[1].
        var id = await CreateAsync(admin, "Old Name", ("SelectedCustomerRoleIds", "1"), ("SelectedStoreIds", "1"), ("Locales[0].LanguageId", "2"), ("Locales[0].Name", "Stare"));
        var picture = await UploadAsync(admin);
        await AddPictureAsync(admin, id, picture, 0, "alt", "title");

        // save-continue redirects back to the edit page. No store ids are posted, so the store
        // selection is cleared, and the roles become just 2.
        Assert.Equal($"{A}Edit/{id}", await To(Post(admin, "Edit", ("Id", $"{id}"), ("Name", "Fresh Name"), ("ManufacturerId", "3"), ("Published", "true"),
            ("SelectedCustomerRoleIds", "2"), ("Locales[0].LanguageId", "2"), ("Locales[0].Name", "Nove"), ("save-continue", ""))));
        var edit = await admin.GetStringAsync(A + "Edit/" + id);
        Assert.Contains("The collection has been updated.", edit);
        // The SE name follows the new name, and the localized SE name follows the new localized
        // name "Nove".
        Assert.Equal(new[] { "Fresh Name", "3", "true", "2", "", "fresh-name", "Nove", "nove" },
            new[] { "Name", "ManufacturerId", "Published", "SelectedCustomerRoleIds", "SelectedStoreIds", "SeName", "Locales[1].Name", "Locales[1].SeName" }.Select(f => Shown(edit, f)));
        // The picture's url carries the collection's SE name, so the rename changes it to
        // fresh-name.
        Assert.Equal(new[] { $"http://localhost/picture/{picture}/fresh-name" },
            await GridAsync(admin, "CollectionPictureList", ["pictureUrl"], Of(id)));

        Assert.Contains("<li>Please provide a name.</li>", await Text(Post(admin, "Edit", ("Id", $"{id}"), ("Name", ""), ("save", ""))));

        Assert.Equal(A + "List", await To(Post(admin, "Delete", ("id", $"{id}"))));
        Assert.Contains("The collection has been deleted.", await admin.GetStringAsync(A + "List"));
        // Once the collection is deleted, opening its edit page redirects to the list.
        Assert.Equal(A + "List", await To(admin.GetAsync(A + "Edit/" + id)));
        Assert.Empty(await GridAsync(admin, "List", ["id"], ("SearchCollectionName", "Fresh Name")));
    }

    [Fact]
    public async Task Products_are_added_through_the_popup_reordered_and_deleted()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await CreateAsync(admin, "With Products");
        // The popup's form posts back to its own url, which carries the collection id in the
        // query.
        var post = $"{A}ProductAddPopup?collectionItemId={id}";
        Assert.Contains($"<form method=\"post\" action=\"{post}\">", await admin.GetStringAsync(post));
        // The popup's product search is served by the category admin's list action; "lamp" matches
        // products 3 and 4.
        Assert.Equal(new[] { "3|LMP-DSK-01", "4|LMP-FLR-01" }, await GridAsync(admin, "/Admin/Category/ProductAddPopupList", ["id", "sku"], ("SearchProductName", "lamp")));

        // A successful save returns a script that reloads the opener and closes the popup.
        Assert.Contains("window.opener && window.opener.location.reload(); window.close();",
            await Text(admin.PostAsync(post, Form(("SelectedProductIds", "3"), ("SelectedProductIds", "4"), ("SelectedProductIds", "5"), ("save", "")))));
        // Product 3 is already in the collection and 999 doesn't exist; the grid below still has
        // three rows, so neither was added.
        await admin.PostAsync(post, Form(("SelectedProductIds", "3"), ("SelectedProductIds", "999"), ("save", "")));
        string[] columns = ["productName", "displayOrder", "published"];
        var rows = await GridAsync(admin, "ProductList", ["id", .. columns], Of(id));
        // The leading id column is cut off before comparing, because the row ids aren't known in
        // advance.
        Assert.Equal(new[] { "Desk lamp|0|True", "Floor lamp|0|True", "Cordless drill|0|True" }, rows.Select(r => r[(r.IndexOf('|') + 1)..]));

        // The row ids are kept for the update and delete: ids[2] is the drill's row, ids[0] the
        // desk lamp's.
        var ids = rows.Select(r => r.Split('|')[0]).ToArray();
        // ProductUpdate replies with a JSON null body and accepts a negative display order.
        Assert.Equal("null", await Text(Post(admin, "ProductUpdate", ("Id", ids[2]), ("DisplayOrder", "-1"))));
        await Post(admin, "ProductDelete", ("id", ids[0]));
        // With order -1, the drill now comes before the floor lamp at order 0.
        Assert.Equal(new[] { "Cordless drill|-1|True", "Floor lamp|0|True" }, await GridAsync(admin, "ProductList", columns, Of(id)));
    }

    [Fact]
    public async Task Pictures_are_uploaded_added_updated_and_deleted()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await CreateAsync(admin, "With Pictures");
        int first = await UploadAsync(admin), second = await UploadAsync(admin);
        // The first picture gets order 2 and the second order 1, so the grid lists the second one
        // first.
        Assert.Equal("{\"result\":true}", await Text(AddPictureAsync(admin, id, first, 2, "Red", "RedTitle")));
        await AddPictureAsync(admin, id, second, 1, "Blue", "BlueTitle");
        string[] columns = ["pictureId", "displayOrder", "overrideAltAttribute", "overrideTitleAttribute"];
        var rows = await GridAsync(admin, "CollectionPictureList", ["id", .. columns], Of(id));
        Assert.Equal(new[] { $"{second}|1|Blue|BlueTitle", $"{first}|2|Red|RedTitle" }, rows.Select(r => r[(r.IndexOf('|') + 1)..]));

        var ids = rows.Select(r => r.Split('|')[0]).ToArray();
        // ids[1] is the first picture's row; order 0 moves it to the top.
        await Post(admin, "CollectionPictureUpdate", ("Id", ids[1]), ("DisplayOrder", "0"), ("OverrideAltAttribute", "Red2"), ("OverrideTitleAttribute", "RedTitle2"));
        Assert.Equal(new[] { $"{first}|0|Red2|RedTitle2", $"{second}|1|Blue|BlueTitle" }, await GridAsync(admin, "CollectionPictureList", columns, Of(id)));

        // ids[0] is the second picture's row.
        await Post(admin, "CollectionPictureDelete", ("id", ids[0]));
        Assert.Equal(new[] { $"{first}" }, await GridAsync(admin, "CollectionPictureList", ["pictureId"], Of(id)));
        // Removing the picture from the collection also deletes the picture itself, so its public
        // url answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/picture/{second}")).StatusCode);
    }

    [Fact]
    public async Task Unregistered_the_16th_published_collection_gives_the_limit_error_and_the_form()
    {
        var admin = await _host.InstalledAdminAsync();
        var ids = new List<int>();
        HttpResponseMessage response;
        // The post runs before the count check, so response always holds the last reply.
        // Collections published by earlier tests count toward the limit, so fewer than 15 ids may
        // be collected before a create stops redirecting.
        while ((response = await Post(admin, "Create", ("Name", $"Limit {ids.Count}"), ("Published", "true"), ("save-continue", ""))).StatusCode
            == HttpStatusCode.Redirect && ids.Count < 16)
            ids.Add(int.Parse(response.Location().Split('/')[^1]));

        var page = await response.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("The trial version of Simple Collection allows at most 15 collections.", page);
        // The rejected post was named "Limit {ids.Count}", and the form it re-renders must keep
        // that name.
        Assert.Equal($"Limit {ids.Count}", Shown(page, "Name"));
        Assert.Equal(15, (await GridAsync(admin, "List", ["id"], ("SearchPublishedId", "1"))).Length); //the 16th was not stored

        //the other tests of the class create published collections too
        await Post(admin, "DeleteSelected", ids.Select(i => ("selectedIds", $"{i}")).ToArray());
    }

    [Fact]
    public async Task Guests_and_unknown_collections_pictures_products_are_turned_away()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await CreateAsync(admin, "Guarded");
        // A fresh client with no sign-in cookie.
        var guest = _host.Browser();
        // A guest is sent to the login page with the requested path URL-encoded as returnUrl.
        Assert.Equal("/login?returnUrl=%2FAdmin%2FCollectionAdmin%2FList", await To(guest.GetAsync(A + "List")));
        // The guest's delete must only redirect; the admin search below shows the collection is
        // still there.
        await To(Post(guest, "DeleteSelected", ("selectedIds", $"{id}")));
        Assert.Single(await GridAsync(admin, "List", ["id"], ("SearchCollectionName", "Guarded")));

        // An unknown collection id on the edit page, on the edit post or on delete redirects to
        // the list instead of failing.
        Assert.Equal(A + "List", await To(admin.GetAsync(A + "Edit/999")));
        Assert.Equal(A + "List", await To(Post(admin, "Edit", ("Id", "999"), ("Name", "x"))));
        Assert.Equal(A + "List", await To(Post(admin, "Delete", ("id", "999"))));

        var picture = await UploadAsync(admin);
        // Adding a picture fails with 500 in each case: a zero picture id, an unknown collection
        // or an unknown picture.
        foreach (var query in new[] { $"pictureId=0&collectionItemId={id}", $"pictureId={picture}&collectionItemId=999", $"pictureId=999&collectionItemId={id}" })
            Assert.Equal(HttpStatusCode.InternalServerError, (await admin.GetAsync($"{A}CollectionPictureAdd?{query}")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await Post(admin, "ProductUpdate", ("Id", "999"), ("DisplayOrder", "1"))).StatusCode);
        // The errors are checked in the admin log page's text, after tags are stripped and
        // entities are decoded.
        var log = (await admin.GetStringAsync("/Admin/Log/List")).Decode();
        foreach (var missing in new[] { "collection item", "picture", "collection product" })
            Assert.Contains($"No {missing} found with the specified id", log);
    }
}
