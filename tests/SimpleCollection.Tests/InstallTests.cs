/*
 * Tests that drive an in-process host through a signed-in admin HTTP client and check what
 * installing, uninstalling and upgrading the plugin leave in the SQLite data file. All tests share
 * one HostFactory fixture, so they share one database. Most tests first call AdminAsync to put the
 * plugin into the state they need. Sql reads the database directly: it opens a new unpooled
 * connection for each call and flattens every row into a bar-joined string, so assertions compare
 * plain string lists. RestartAsync starts a second host over the same data file so that startup
 * runs the upgrade, and afterwards points the engine context back at the fixture's services.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MelveVo.Plugin.Misc.SimpleCollection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using static SimpleCollection.Tests.HostFactory;

namespace SimpleCollection.Tests;

public class InstallTests : IClassFixture<HostFactory>
{
    private const string SystemName = "MelveVo.Plugin.Misc.SimpleCollection";
    private const string Permission = "MelveVo.SimpleCollection.AccessManageCollection";
    /// <summary>
    /// Written in lower case because it is compared with = against Setting.Name, and SQLite's = is
    /// case-sensitive for text.
    /// </summary>
    private const string TrialKey = "melvevo.simplecollection.trialstart";
    private readonly HostFactory _host;

    public InstallTests(HostFactory host) => _host = host;

    /// <summary>
    /// A second host whose DataFile setting points at the fixture's file, so a fresh startup runs
    /// against the database the other tests have already changed.
    /// </summary>
    private class RestartedHost(string dataFile) : HostFactory
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DataFile", dataFile);
    }

    /// <summary>
    /// Returns each row as its column values joined by "|"; for example, a row with Name x and
    /// Value 1 becomes "x|1", and a NULL column becomes an empty string through DBNull.ToString.
    /// Statements that return no rows, such as update or delete, give an empty list. Pooling is off
    /// so that disposing the connection really closes it and no connection stays open on the data
    /// file between calls.
    /// </summary>
    private List<string> Sql(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqliteConnection($"Data Source={_host.DataFile};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));
        return rows;
    }

    /// <summary>
    /// Sorted by name so the result can be compared with a fixed list; SQLite's LIKE ignores case
    /// for ASCII letters.
    /// </summary>
    private List<string> PluginTables() => Sql("select name from sqlite_master where type='table' and name like 'Collection%' order by name");

    /// <summary>
    /// substr(Name, 20) drops the 19-character prefix "collectionsettings." (SQLite substr starts
    /// at 1), so "collectionsettings.pagesize" is returned as "pagesize|12"; ordering by Name gives
    /// the alphabetical order that InstalledSettings follows.
    /// </summary>
    private List<string> CollectionSettingRows() => Sql("select substr(Name, 20), Value from Setting where Name like 'collectionsettings.%' order by Name");

    /// <summary>Signs in; installs or uninstalls from the plugin list if needed</summary>
    private async Task<HttpClient> AdminAsync(bool installed)
    {
        var admin = await _host.AdminAsync();
        // Only an installed plugin shows an Uninstall button, so its presence is compared with the
        // wanted state, and the plugin is installed or uninstalled only when the two differ.
        if ((await admin.GetStringAsync("/Admin/Plugin/List")).Contains(">Uninstall<") != installed)
        {
            (await PostAsync(admin, installed ? "Install" : "Uninstall")).EnsureRedirect();
            // Loads the list once more so the install or uninstall notification is shown here, and
            // not on the page the test reads next.
            await admin.GetStringAsync("/Admin/Plugin/List");
        }
        return admin;
    }

    private static Task<HttpResponseMessage> PostAsync(HttpClient browser, string action, string systemName = SystemName) =>
        browser.PostAsync($"/Admin/Plugin/{action}", Form(("systemName", systemName)));

    /// <summary>
    /// After Decode, collapses each run of whitespace into one space, so text can be compared
    /// however the markup is indented.
    /// </summary>
    private static string Text(string html) => Regex.Replace(html.Decode(), @"\s+", " ").Trim();

    /// <summary>
    /// Each entry is "type: text", for example "success: The plugin ... has been installed"; the
    /// lazy match stops at the first closing div.
    /// </summary>
    private static List<string> Notifications(string html) =>
        Regex.Matches(html, "class=\"notification (\\w+)\">(.*?)</div>", RegexOptions.Singleline).Select(m => $"{m.Groups[1].Value}: {Text(m.Groups[2].Value)}").ToList();

    private static async Task<List<string>> WarningsAsync(HttpClient browser) =>
        Regex.Matches(await browser.GetStringAsync("/Admin/Common/SystemWarning"), "<li class=[^>]*>(.*?)</li>", RegexOptions.Singleline).Select(m => Text(m.Groups[1].Value)).ToList();

    /// <summary>The admin menu as "depth name url title"</summary>
    private static async Task<List<string>> MenuAsync(HttpClient browser)
    {
        // depth counts open ul tags. A node with a link gives its href, and a node with a span
        // gives "-". Groups 3 and 4 are alternatives, so joining them yields whichever title
        // matched. For example, a span titled Catalog inside one ul gives "1 Catalog - Catalog".
        var (depth, lines) = (0, new List<string>());
        foreach (Match m in Regex.Matches(await browser.GetStringAsync("/Admin/Plugin/List"), "<ul>|</ul>|<li data-system-name=\"([^\"]+)\">\\s*(?:<a href=\"([^\"]*)\">([^<]*)</a>|<span>([^<]*)</span>)"))
            if (m.Value == "<ul>") depth++;
            else if (m.Value == "</ul>") depth--;
            else lines.Add($"{depth} {m.Groups[1].Value} {(m.Groups[2].Success ? m.Groups[2].Value : "-")} {m.Groups[3].Value}{m.Groups[4].Value}");
        return lines;
    }

    /// <summary>The names in the plugin's resource file, and those stored as "language|name"</summary>
    private (List<string> File, List<string> Stored) Resources()
    {
        // Names are lower-cased so they can be compared with the stored resource names.
        var file = XDocument.Load(_host.Services.GetRequiredService<INopFileProvider>().MapPath(PluginLog.Folder + "Localization/ResourceStrings.xml")).Root
            .Elements("LocaleResource").Select(r => ((string)r.Attribute("Name")).ToLowerInvariant()).ToList();
        // r[2..] drops a one-digit language id and its bar, so "1|name" is compared as "name".
        // Only stored resources that also appear in the file are kept.
        return (file, Sql("select LanguageId, ResourceName from LocaleStringResource").Where(r => file.Contains(r[2..])).ToList());
    }

    private List<string> ActiveWidgets() => Sql("select Value from Setting where Name = 'widgetsettings.activewidgetsystemnames'");

    private List<string> TrialStart() => Sql("select Value from Setting where Name = $key", ("$key", TrialKey));

    /// <summary>
    /// The customer GUID is taken from the Nop.customer cookie and matched as bytes, because
    /// CustomerGuid is stored in the layout that Guid.ToByteArray produces; roles are returned in
    /// role id order.
    /// </summary>
    private List<string> Roles(string setCookie) => Sql("select r.SystemName from Customer c join CustomerCustomerRoleMapping m on m.CustomerId = c.Id join CustomerRole r on r.Id = m.CustomerRoleId " +
        "where c.CustomerGuid = $guid order by r.Id", ("$guid", Guid.Parse(Regex.Match(setCookie, "Nop.customer=([0-9a-f-]+)").Groups[1].Value).ToByteArray()));

    /// <summary>
    /// Ordered by full setting name, as CollectionSettingRows returns them; serialnumber is empty,
    /// so its row ends with the bar.
    /// </summary>
    private static readonly string[] InstalledSettings =
    {
        "allowcustomerstoselectpagesize|True", "allowproductsorting|True", "allowproductviewmodechanging|True", "collectionthumbpicturesize|420", "enabled|True",
        "enabledcollectionsonhomepage|True", "enabledcollectionsonmanufacturerpage|True", "enabledcollectionsonproductpage|True", "enabledinfomessage|True",
        "maximumcollectionsonhomepage|18", "maximumcollectionsonmanufacturerpage|9999", "pagesize|12", "pagesizeoptions|8, 4, 12, 16, 32, 64", "serialnumber|",
        "showdebuginfo|False", "version|104", "widgetzonehomepage|home_page_bottom", "widgetzoneinfomessage|manufacturerdetails_top,home_page_top",
        "widgetzonemanufacturerpage|manufacturerdetails_top", "widgetzoneproductpage|productdetails_top"
    };

    [Fact]
    public async Task Install_from_the_plugin_list_sets_up_the_plugin_and_its_trial_starts_after_install()
    {
        var admin = await AdminAsync(installed: false);
        // Removes any trial start left by earlier tests, so the check below sees none before the
        // install.
        Sql("delete from Setting where Name = $key", ("$key", TrialKey));

        //not installed: its licence consumer hears no event, so no warning and no trial clock
        Assert.Empty(await WarningsAsync(admin));
        Assert.Empty(TrialStart());

        // Taken before the install, so the trial start recorded later must lie between this and
        // the time of the check.
        var installing = DateTime.UtcNow;
        (await PostAsync(admin, "Install")).EnsureRedirect();
        var list = await admin.GetStringAsync("/Admin/Plugin/List");
        Assert.Equal(new[] { "success: The plugin 'Simple collection' has been installed" }, Notifications(list));
        // The displayed version 1.04 corresponds to the version|104 setting.
        Assert.Contains("Installed (1.04)", list);

        Assert.Equal(new[] { "CollectionItem", "CollectionPicture", "CollectionProduct", "CollectionTemplate" }, PluginTables());
        Assert.Equal(InstalledSettings, CollectionSettingRows());
        var (file, stored) = Resources();
        // Every name in the resource file is stored once for language 1 and once for language 2;
        // both sides are sorted ordinally, so the storage order does not matter.
        Assert.Equal(file.SelectMany(r => new[] { "1|" + r, "2|" + r }).Order(StringComparer.Ordinal), stored.Order(StringComparer.Ordinal));
        Assert.Equal(new[] { "Administrators" }, Sql("select r.SystemName from PermissionRecord p join PermissionRecordCustomerRoleMapping m on m.PermissionRecordId = p.Id " +
            $"join CustomerRole r on r.Id = m.CustomerRoleId where p.SystemName = '{Permission}'"));
        Assert.Equal(new[] { $"[\"{SystemName}\"]" }, ActiveWidgets());
        Assert.Equal(new[] { "List|CollectionTemplate.List|1" }, Sql("select Name, ViewPath, DisplayOrder from CollectionTemplate"));
        Assert.Contains("CollectionEmailAFriendMessage|1|1", Sql("select Name, IsActive, EmailAccountId from MessageTemplate"));

        //installed: the first licence check starts the trial
        var warnings = await WarningsAsync(admin);
        // RoundtripKind keeps the "o"-formatted value in UTC, so it compares correctly with the
        // UtcNow bounds.
        var trialStart = DateTime.Parse(TrialStart().Single(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        Assert.InRange(trialStart, installing, DateTime.UtcNow);
        // The trial end is the start plus 30 days, printed as yyyy-MM-dd.
        Assert.Equal(new[] { $"CopyrightRemovalKey : PluginLog: Trial version of Simple Collection: the trial ends on {trialStart.AddDays(30):yyyy-MM-dd}." }, warnings);
    }

    [Fact]
    public async Task Uninstall_from_the_plugin_list_removes_the_plugin_and_it_installs_again()
    {
        var admin = await AdminAsync(installed: true);
        // Runs one licence check so that a trial start exists before the uninstall; the test later
        // shows that the uninstall keeps it.
        await WarningsAsync(admin);

        (await PostAsync(admin, "Uninstall")).EnsureRedirect();
        var list = await admin.GetStringAsync("/Admin/Plugin/List");
        Assert.Equal(new[] { "success: The plugin 'Simple collection' has been uninstalled" }, Notifications(list));
        Assert.Contains("Not installed", list);

        Assert.Empty(PluginTables());
        Assert.Empty(CollectionSettingRows());
        Assert.Empty(Resources().Stored);
        // After uninstalling, only the host's own permission and its single role mapping remain.
        Assert.Equal(new[] { "AccessAdminPanel" }, Sql("select SystemName from PermissionRecord"));
        Assert.Equal(new[] { "1|1" }, Sql("select PermissionRecordId, CustomerRoleId from PermissionRecordCustomerRoleMapping"));
        Assert.Equal(new[] { "[]" }, ActiveWidgets());
        //the trial start is kept outside the plugin's settings, and an uninstalled plugin gives no warning
        Assert.Single(TrialStart());
        Assert.Empty(await WarningsAsync(admin));

        (await PostAsync(admin, "Install")).EnsureRedirect();
        Assert.Equal(new[] { "success: The plugin 'Simple collection' has been installed" }, Notifications(await admin.GetStringAsync("/Admin/Plugin/List")));
        // Reinstalling creates the four tables again and seeds the List template again.
        Assert.Equal(4, PluginTables().Count);
        Assert.Equal(new[] { "List" }, Sql("select Name from CollectionTemplate"));
    }

    /// <summary>Records the plugin as installed at 1.03 with the given settings Version and other page settings; starts the host again</summary>
    private async Task<List<string>> RestartAsync(int settingsVersion)
    {
        // Sets the settings version and gives non-default values to four page settings, so the
        // results show which values the upgrade overwrites.
        foreach (var (name, value) in new[] { ("version", $"{settingsVersion}"), ("pagesize", "5"), ("pagesizeoptions", "3, 6"), ("allowproductsorting", "False"), ("allowcustomerstoselectpagesize", "False") })
            Sql("update Setting set Value = $value where Name = $name", ("$value", value), ("$name", "collectionsettings." + name));
        // plugins.json records the installed version as 1.03, so the restarted host sees an
        // installed version older than 1.04 and runs the upgrade.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(_host.DataFile), "plugins.json"), $"{{ \"{SystemName}\": \"1.03\" }}");
        try
        {
            using var restarted = new RestartedHost(_host.DataFile);
            Assert.Contains("Installed (1.04)", await (await restarted.AdminAsync()).GetStringAsync("/Admin/Plugin/List"));
        }
        finally
        {
            // Starting the second host replaces the static engine context; creating it again from
            // the fixture's services lets later code resolve services from the shared host.
            EngineContext.Create(_host.Services);
        }
        // Keeps only the five rows this method changed, in setting-name order.
        return CollectionSettingRows().Where(r => Regex.IsMatch(r, @"^(version|pagesize|pagesizeoptions|allowproductsorting|allowcustomerstoselectpagesize)\|")).ToList();
    }

    [Fact]
    public async Task A_host_start_updates_an_older_installed_version()
    {
        await AdminAsync(installed: true);

        // Starting from settings version 103, the upgrade resets these values and writes the new
        // page size options and version 104.
        Assert.Equal(new[] { "allowcustomerstoselectpagesize|True", "allowproductsorting|True", "pagesize|12", "pagesizeoptions|2, 6, 9, 18, 36, 72", "version|104" },
            await RestartAsync(103));

        //settings already at 104: the update leaves them as they are
        Assert.Equal(new[] { "allowcustomerstoselectpagesize|False", "allowproductsorting|False", "pagesize|5", "pagesizeoptions|3, 6", "version|104" }, await RestartAsync(104));
    }

    [Fact]
    public async Task Admin_menu_holds_the_plugin_nodes_while_installed_and_permitted()
    {
        var admin = await AdminAsync(installed: true);
        // The plugin appears twice: once under Catalog, and once as its own group with three
        // children under a vendor node.
        var menu = await MenuAsync(admin);
        Assert.Equal(new[]
        {
            "1 Catalog - Catalog", "2 Products /Admin/Product/List Products", "2 Manufacturers /Admin/Manufacturer/List Manufacturers", "2 Product reviews - Product reviews",
            $"2 {SystemName}.Manage /Admin/CollectionAdmin/List Simple Collection",
            "1 Configuration - Configuration", "2 Local plugins /Admin/Plugin/List Plugins",
            "1 System - System", "2 Warnings /Admin/Common/SystemWarning Warnings", "2 System log /Admin/Log/List Log",
            "1 CompanyName - Company Name", $"2 {SystemName} - Simple Collection",
            $"3 {SystemName}.Manage /Admin/CollectionAdmin/List Manage collections",
            $"3 {SystemName}.ImportCollection /Admin/CollectionAdmin/List Import / export",
            $"3 {SystemName}.Config /Admin/CollectionSettings/Configure Settings"
        }, menu);
        Assert.Contains("<h1>Collections</h1>", await admin.GetStringAsync("/Admin/CollectionAdmin/List"));
        Assert.Contains("<h1>Simple Collection settings</h1>", await admin.GetStringAsync("/Admin/CollectionSettings/Configure"));

        //without the plugin's permission, then uninstalled: only the host's nodes
        Sql("delete from PermissionRecordCustomerRoleMapping where PermissionRecordId = (select Id from PermissionRecord where SystemName = $permission)", ("$permission", Permission));
        // The expected menu is the full menu without any line that names the plugin or the vendor
        // node.
        var hostMenu = menu.Where(line => !line.Contains(SystemName) && !line.Contains("CompanyName")).ToList();
        Assert.Equal(hostMenu, await MenuAsync(admin));
        await AdminAsync(installed: false);
        Assert.Equal(hostMenu, await MenuAsync(admin));
    }

    [Fact]
    public async Task System_warning_tells_an_expired_trial_and_an_unverified_serial_number()
    {
        var admin = await AdminAsync(installed: true);
        // Thirty-one days back, so the 30-day trial already ended a day ago.
        var start = DateTime.UtcNow.AddDays(-31);
        // The trial start is stored in round-trip "o" format; setting a serial number adds the
        // "cannot be verified" sentence to the warning.
        Sql("delete from Setting where Name = $key; insert into Setting (Name, Value, StoreId) values ($key, $start, 0); " +
            "update Setting set Value = 'ABC-123' where Name = 'collectionsettings.serialnumber'", ("$key", TrialKey), ("$start", start.ToString("o")));
        Assert.Equal(new[] { $"CopyrightRemovalKey : PluginLog: The trial period of Simple Collection ended on {start.AddDays(30):yyyy-MM-dd}. Enter a serial number on the configuration page. " +
            "The serial number cannot be verified: there is no connection to the licence server." }, await WarningsAsync(admin));
        // Clears the serial number again, because the database is shared with the other tests.
        Sql("update Setting set Value = '' where Name = 'collectionsettings.serialnumber'");
    }

    [Fact]
    public async Task A_visitor_is_a_guest_until_the_sign_in_makes_it_the_administrator()
    {
        var browser = _host.Browser();
        // A fresh browser has no sign-in, so the admin page redirects to the login page with the
        // encoded return URL.
        var denied = (await browser.GetAsync("/Admin/Common/SystemWarning")).EnsureRedirect();
        Assert.Equal("/login?returnUrl=%2FAdmin%2FCommon%2FSystemWarning", denied.Location());
        // Even the refused request creates a customer, identified by the returned cookie, that
        // holds only the Guests role.
        Assert.Equal(new[] { "Guests" }, Roles(denied.Headers.GetValues("Set-Cookie").Single()));

        // The form carries no credentials; the test host's login turns this same customer into the
        // administrator, as the roles below show.
        var signedIn = (await browser.PostAsync("/login", Form(("returnUrl", "/Admin/Common/SystemWarning")))).EnsureRedirect();
        Assert.Equal("/Admin/Common/SystemWarning", signedIn.Location());
        Assert.Equal(new[] { "Administrators", "Registered" }, Roles(signedIn.Headers.GetValues("Set-Cookie").Single()));
        Assert.Contains("<h1>Warnings</h1>", await browser.GetStringAsync("/Admin/Common/SystemWarning"));

        //a return URL of another site is not followed
        Assert.Equal("/Admin/Plugin/List", (await _host.Browser().PostAsync("/login", Form(("returnUrl", "http://example.com/")))).EnsureRedirect().Location());
    }
}
