/*
 * Tests the plugin's settings page, its template admin endpoints, its debug log file and its trial
 * licence, both over HTTP as an admin or a visitor and through services resolved in a scope of the
 * shared host. SettingsAsync and TrialStartAsync read and change stored state directly, and tests
 * that change shared settings put them back in finally blocks. SaveAsync replays the Configure
 * form the way a browser would submit it, so each test names only the fields it changes. The trial
 * end used in the expected messages is always computed from the stored start plus 30 days.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.SimpleCollection;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Media;
using Nop.Services.Configuration;

namespace SimpleCollection.Tests;

public class SettingsTemplateLicenceTests : IClassFixture<HostFactory>
{
    private const string TrialStartKey = "MelveVo.SimpleCollection.TrialStart";
    private const string Configure = "/Admin/CollectionSettings/Configure";
    /// <summary>
    /// Appended to the licence notice whenever a serial number is stored but cannot be checked.
    /// </summary>
    private const string NotVerified = "The serial number cannot be verified: there is no connection to the licence server.";
    private readonly HostFactory _host;

    public SettingsTemplateLicenceTests(HostFactory host) => _host = host;

    #region Helpers

    /// <summary>
    /// Loads the settings in a fresh scope; when a change is given, it is applied and the whole
    /// settings object is saved. The loaded, possibly changed, object is returned.
    /// </summary>
    private Task<CollectionSettings> SettingsAsync(Action<CollectionSettings> change = null) => _host.InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<CollectionSettings>();
        if (change != null)
        {
            change(settings);
            await settingService.SaveSettingAsync(settings);
        }
        return settings;
    });

    /// <summary>
    /// Runs a licence check first so the trial start exists. With moveTo it then overwrites the
    /// start in "o" format, so it returns the moved value; without moveTo it returns the current
    /// start.
    /// </summary>
    private Task<DateTime> TrialStartAsync(DateTime? moveTo = null) => _host.InScopeAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        await services.GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync(); //the first check starts the trial
        if (moveTo.HasValue)
            await settingService.SetSettingAsync(TrialStartKey, moveTo.Value.ToString("o", CultureInfo.InvariantCulture));
        var stored = await settingService.GetSettingByKeyAsync<string>(TrialStartKey);
        return DateTime.Parse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    });

    private async Task<string> TrialEndAsync() => (await TrialStartAsync()).AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The notifications of a page as "type: text"</summary>
    private static string[] Notes(string html) => Regex.Matches(html, "<div class=\"notification (\\w+)\">(.*?)</div>", RegexOptions.Singleline)
        .Select(m => m.Groups[1].Value + ": " + WebUtility.HtmlDecode(m.Groups[2].Value.Trim())).ToArray();

    /// <summary>
    /// Returns the word inside the strong tag after "Licence status:", or an empty string when the
    /// page has none.
    /// </summary>
    private static string Status(string html) => Regex.Match(html, "Licence status: <strong>(\\w+)</strong>").Groups[1].Value;

    /// <summary>Posts the Configure form as a browser sends it from the page, with some fields changed (null: left out)</summary>
    private static async Task<string> SaveAsync(HttpClient admin, params (string Name, string Value)[] changes)
    {
        var form = Regex.Match(await admin.GetStringAsync(Configure), "<form method=\"post\".*?</form>", RegexOptions.Singleline).Value;
        string Attr(string tag, string name) => WebUtility.HtmlDecode(Regex.Match(tag, $" {name}=\"([^\"]*)\"").Groups[1].Value);
        var fields = Regex.Matches(form, "<input [^>]*>").Select(m => m.Value)
            .Where(tag => Attr(tag, "name") != "" && (Attr(tag, "type") != "checkbox" || tag.Contains("checked=\"checked\"")))
            .Select(tag => (Name: Attr(tag, "name"), Value: Attr(tag, "value")))
            .Concat(Regex.Matches(form, "<select [^>]*name=\"(\\w+)\"[^>]*>(.*?)</select>", RegexOptions.Singleline)
                .Select(m => (Name: m.Groups[1].Value, Value: Attr(Regex.Match(m.Groups[2].Value, "<option selected[^>]*>|<option [^>]*>").Value, "value"))))
            .Where(f => changes.All(c => c.Name != f.Name))
            .Concat(changes.Where(c => c.Value != null)).Append(("save", ""));
        var response = await admin.PostAsync(Configure, HostFactory.Form(fields.ToArray()));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Save-and-continue redirects to the edit page, whose URL ends with the new collection's id.
    /// </summary>
    private static async Task<int> CreateCollectionAsync(HttpClient admin, string seName)
    {
        var response = await admin.PostAsync("/Admin/CollectionAdmin/Create", HostFactory.Form(("Name", seName), ("SeName", seName),
            ("CollectionTemplateId", "1"), ("Published", "true"), ("save-continue", "")));
        return int.Parse(Regex.Match(response.EnsureRedirect().Location(), "\\d+$").Value);
    }

    /// <summary>
    /// Expects a 200 status and returns the parsed root of the JSON body.
    /// </summary>
    private static async Task<JsonElement> PostJsonAsync(HttpClient admin, string action, params (string, string)[] fields)
    {
        var response = await admin.PostAsync("/Admin/CollectionTemplate/" + action, HostFactory.Form(fields));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Paging fields in the grid's request format; each row is rendered as
    /// "id:name:viewPath:displayOrder".
    /// </summary>
    private static async Task<string[]> TemplatesAsync(HttpClient admin) =>
        (await PostJsonAsync(admin, "List", ("Draw", "1"), ("Start", "0"), ("Length", "15"))).GetProperty("data").EnumerateArray()
        .Select(t => $"{t.GetProperty("id")}:{t.GetProperty("name")}:{t.GetProperty("viewPath")}:{t.GetProperty("displayOrder")}").ToArray();

    #endregion

    [Fact]
    public async Task Templates_are_listed_added_updated_and_deleted()
    {
        var admin = await _host.InstalledAdminAsync();
        var page = await admin.GetStringAsync("/Admin/CollectionTemplate/List");
        Assert.Contains("<th>View path</th>", page);
        Assert.Contains("<input id=\"sc-add-path\" name=\"ViewPath\" />", page);

        // A blank name and an empty view path are both refused, and each error is keyed by its
        // field name.
        Assert.Equal("{\"error\":{\"Name\":[\"Please provide a template name.\"],\"ViewPath\":[\"Please provide a view path.\"]}}",
            (await PostJsonAsync(admin, "TemplateAdd", ("Name", " "), ("ViewPath", ""), ("DisplayOrder", "0"))).GetRawText());
        // The added template gets id 2, after the List template that the install seeds.
        Assert.True((await PostJsonAsync(admin, "TemplateAdd", ("Name", "Grid"), ("ViewPath", "CollectionTemplate.Grid"), ("DisplayOrder", "2"))).GetProperty("success").GetBoolean());
        Assert.Equal(new[] { "1:List:CollectionTemplate.List:1", "2:Grid:CollectionTemplate.Grid:2" }, await TemplatesAsync(admin));

        // A successful update or delete returns JSON null.
        Assert.Equal(JsonValueKind.Null, (await PostJsonAsync(admin, "TemplateUpdate", ("Id", "2"), ("Name", "Grid 2"), ("ViewPath", "CollectionTemplate.Grid2"), ("DisplayOrder", "0"))).ValueKind);
        Assert.Equal("{\"error\":{\"ViewPath\":[\"Please provide a view path.\"]}}",
            (await PostJsonAsync(admin, "TemplateUpdate", ("Id", "2"), ("Name", "x"), ("ViewPath", ""), ("DisplayOrder", "0"))).GetRawText());
        // The list is ordered by display order, so the updated template with order 0 now comes
        // before List.
        Assert.Equal(new[] { "2:Grid 2:CollectionTemplate.Grid2:0", "1:List:CollectionTemplate.List:1" }, await TemplatesAsync(admin));

        Assert.Equal(JsonValueKind.Null, (await PostJsonAsync(admin, "TemplateDelete", ("id", "2"))).ValueKind);
        Assert.Equal(new[] { "1:List:CollectionTemplate.List:1" }, await TemplatesAsync(admin));
    }

    [Fact]
    public async Task Configure_shows_and_saves_the_settings_which_take_effect()
    {
        var admin = await _host.InstalledAdminAsync();
        // The manufacturer thumbnail size is set to 333 so that saving a collection thumbnail size
        // of 0 can be seen to fall back to it.
        await _host.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var media = await settingService.LoadSettingAsync<MediaSettings>();
            media.ManufacturerThumbPictureSize = 333;
            await settingService.SaveSettingAsync(media);
            return media;
        });
        await CreateCollectionAsync(admin, "configured");
        var visitor = _host.Browser();
        Assert.Equal(HttpStatusCode.OK, (await visitor.GetAsync("/configured")).StatusCode);

        var page = await admin.GetStringAsync(Configure);
        Assert.Equal("Trial", Status(page));
        Assert.Contains("<p>Store URL: http://localhost:5000/</p>", page);
        Assert.Contains($"<p>Trial period ends on: {await TrialEndAsync()}</p>", page);
        Assert.Contains("id=\"SerialNumber\" name=\"SerialNumber\" value=\"\"", page);
        // The home page zone is the one selected by default.
        Assert.Contains("<option selected=\"selected\" value=\"home_page_bottom\">home_page_bottom</option>", page);

        try
        {
            // Two values under one checkbox name are stored joined, each followed by a comma.
            page = await SaveAsync(admin, ("Enabled", "false"), ("PageSize", "6"), ("CollectionThumbPictureSize", "0"),
                ("CheckedWidgetZonesInfoMessage", "header_menu_after"), ("CheckedWidgetZonesInfoMessage", "home_page_top"));
            Assert.Equal(new[] { "success: The new attribute has been added successfully.", $"error: Trial version of Simple Collection: the trial ends on {await TrialEndAsync()}." }, Notes(page));
            var saved = await SettingsAsync();
            Assert.Equal((false, 6, 333, "header_menu_after,home_page_top,", 104),
                (saved.Enabled, saved.PageSize, saved.CollectionThumbPictureSize, saved.WidgetZoneInfoMessage, saved.Version));

            var response = await visitor.GetAsync("/configured");
            // With the plugin disabled, the collection page redirects the visitor to the home
            // page.
            Assert.Equal("/", response.EnsureRedirect().Location());
        }
        finally
        {
            await SettingsAsync(s => s.Enabled = true);
        }
    }

    [Fact]
    public async Task Debug_log_is_written_downloaded_and_cleared()
    {
        var admin = await _host.InstalledAdminAsync();
        var id = await CreateCollectionAsync(admin, "logged");
        // Clears the log first, so the file starts with the lines from this test's request.
        await admin.GetAsync("/Admin/CollectionSettings/ClearLogFile");
        await SettingsAsync(s => s.showDebugInfo = true);
        try
        {
            await _host.Browser().GetAsync("/logged");

            var file = await admin.GetAsync("/Admin/CollectionSettings/GetLogFile");
            Assert.Equal(("text/plain", "SimpleCollection.log"), (file.Content.Headers.ContentType?.MediaType, file.Content.Headers.ContentDisposition?.FileName));
            // Cuts off the 20-character prefix that each log line carries before the message.
            var lines = (await file.Content.ReadAsStringAsync()).Split(Environment.NewLine).Select(l => l.Length > 20 ? l[20..] : l).ToArray();
            // The first lines trace how the slug was resolved to the collection and its details
            // page.
            Assert.Equal(new[] { "CollectionSlug=logged", $"urlRecord.EntityName=CollectionItem | urlRecord.EntityId={id}", $"CollectionDetails={id}" }, lines[..3]);

            // After the clear there is no file, so the download also redirects to the log list.
            Assert.Equal("/Admin/Log/List", (await admin.GetAsync("/Admin/CollectionSettings/ClearLogFile")).EnsureRedirect().Location());
            Assert.Equal("/Admin/Log/List", (await admin.GetAsync("/Admin/CollectionSettings/GetLogFile")).EnsureRedirect().Location());
        }
        finally
        {
            await SettingsAsync(s => s.showDebugInfo = false);
        }
    }

    [Fact]
    public async Task Extend_trial_is_refused_back_on_configure()
    {
        var admin = await _host.InstalledAdminAsync();
        var trialEnd = await TrialEndAsync();

        // The extension attempt redirects back to Configure; the trial end checked below stays
        // unchanged.
        Assert.Equal(Configure, (await admin.GetAsync("/Admin/CollectionSettings/ExtendTrial")).EnsureRedirect().Location());

        var page = await admin.GetStringAsync(Configure);
        Assert.Equal(new[]
        {
            "error: The trial period cannot be extended: there is no connection to the licence server.",
            $"error: Trial version of Simple Collection: the trial ends on {trialEnd}."
        }, Notes(page));
        Assert.Equal(("Trial", trialEnd), (Status(page), await TrialEndAsync()));
    }

    [Fact]
    public async Task Licence_is_a_trial_no_serial_number_passes_and_an_ended_trial_sends_visitors_home()
    {
        var admin = await _host.InstalledAdminAsync();
        await CreateCollectionAsync(admin, "licensed");
        var trial = $"Trial version of Simple Collection: the trial ends on {await TrialEndAsync()}.";
        Assert.Contains("error: " + trial, Notes(await admin.GetStringAsync("/Admin/CollectionAdmin/List")));
        Assert.Contains("PluginLog: " + trial, (await admin.GetStringAsync("/Admin/Common/SystemWarning")).Decode());

        var start = await TrialStartAsync();
        try
        {
            // A saved serial number that cannot be verified leaves the status at Trial and only
            // adds the unverified sentence.
            await SaveAsync(admin, ("SerialNumber", "ABCD-1234-EFGH"));
            var page = await admin.GetStringAsync(Configure);
            Assert.Equal("Trial", Status(page));
            Assert.Equal(new[] { $"error: {trial} {NotVerified}" }, Notes(page));

            // Moving the start 31 days back ends the trial.
            var ended = await TrialStartAsync(DateTime.UtcNow.AddDays(-31));
            var expired = $"The trial period of Simple Collection ended on {ended.AddDays(30):yyyy-MM-dd}. Enter a serial number on the configuration page. {NotVerified}";
            page = await admin.GetStringAsync(Configure);
            Assert.Equal("TrialExpired", Status(page));
            Assert.Equal(new[] { "error: " + expired }, Notes(page));

            // Once the trial has ended, visitors to a collection are sent home, and the same text
            // is written to the log as a warning.
            Assert.Equal("/", (await _host.Browser().GetAsync("/licensed")).EnsureRedirect().Location());
            var log = await admin.GetStringAsync("/Admin/Log/List");
            Assert.Matches($"<td>Warning</td>\\s*<td>\\s*{Regex.Escape(expired)}\\s*</td>", log);
        }
        finally
        {
            await TrialStartAsync(start);
            await SettingsAsync(s => s.SerialNumber = "");
        }
    }

    [Fact]
    public async Task Trial_lasts_thirty_days_and_survives_a_reinstall()
    {
        var admin = await _host.InstalledAdminAsync();
        var start = await TrialStartAsync();
        Task<LicenseStatus> StatusAsync() => _host.InScopeAsync(services => services.GetRequiredService<TestDataPlugin>().GetLicenseStatusAsync());
        try
        {
            // Thirty days less one minute is still inside the trial, and one minute past thirty
            // days has expired, so the limit is exactly 30 days.
            await TrialStartAsync(DateTime.UtcNow.AddDays(-30).AddMinutes(1));
            Assert.Equal(LicenseStatus.Trial, await StatusAsync());

            var ended = await TrialStartAsync(DateTime.UtcNow.AddDays(-30).AddMinutes(-1));
            (await admin.PostAsync("/Admin/Plugin/Uninstall", HostFactory.Form(("systemName", "MelveVo.Plugin.Misc.SimpleCollection")))).EnsureRedirect();
            await _host.InstalledAdminAsync();
            // The start survives the uninstall and reinstall unchanged, so the reinstalled plugin
            // is still expired.
            Assert.Equal((ended, LicenseStatus.TrialExpired), (await TrialStartAsync(), await StatusAsync()));
        }
        finally
        {
            await TrialStartAsync(start);
        }
    }

    [Fact]
    public async Task Configure_keeps_settings_on_bad_input_and_saves_what_is_left_unticked()
    {
        var admin = await _host.InstalledAdminAsync();
        var before = await SettingsAsync();

        // An invalid page size fails model binding, so nothing is saved, not even the valid
        // thumbnail size.
        var page = await SaveAsync(admin, ("PageSize", "abc"), ("CollectionThumbPictureSize", "150"));
        Assert.Contains("<li>The value &#x27;abc&#x27; is not valid for Page size.</li>", page);
        Assert.DoesNotContain("notification success", page);
        var kept = await SettingsAsync();
        Assert.Equal((before.PageSize, before.CollectionThumbPictureSize), (kept.PageSize, kept.CollectionThumbPictureSize));

        // Posting with every info-message zone unticked stores an empty zone list.
        await SaveAsync(admin, ("CollectionThumbPictureSize", "150"), ("CheckedWidgetZonesInfoMessage", null));
        var saved = await SettingsAsync();
        Assert.Equal((150, ""), (saved.CollectionThumbPictureSize, saved.WidgetZoneInfoMessage));
    }

    [Fact]
    public async Task Without_debug_info_nothing_is_logged_and_a_guest_cannot_clear_the_log()
    {
        var admin = await _host.InstalledAdminAsync();
        await CreateCollectionAsync(admin, "quiet");
        await admin.GetAsync("/Admin/CollectionSettings/ClearLogFile");
        await _host.Browser().GetAsync("/quiet");
        // Without debug info the visit writes no log file, so the download redirects to the log
        // list.
        Assert.Equal("/Admin/Log/List", (await admin.GetAsync("/Admin/CollectionSettings/GetLogFile")).EnsureRedirect().Location());

        await SettingsAsync(s => s.showDebugInfo = true);
        try
        {
            await _host.Browser().GetAsync("/quiet");
            // A visitor who is not signed in is redirected to the login page and cannot clear the
            // log.
            Assert.StartsWith("/login", (await _host.Browser().GetAsync("/Admin/CollectionSettings/ClearLogFile")).EnsureRedirect().Location());
            Assert.StartsWith("20", await admin.GetStringAsync("/Admin/CollectionSettings/GetLogFile"));
        }
        finally
        {
            await SettingsAsync(s => s.showDebugInfo = false);
            // Clears the log again so that no file is left for other tests.
            await admin.GetAsync("/Admin/CollectionSettings/ClearLogFile");
        }
    }
}
