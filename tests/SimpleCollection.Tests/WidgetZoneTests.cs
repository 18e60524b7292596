/*
 * Checks that the plugin's widget zone list follows its stored settings. Each step saves changed
 * settings in its own scope, then asks a fresh scope for the zones and compares the exact ordered
 * list, so order and duplicates both matter.
 */
using MelveVo.Plugin.Misc.SimpleCollection;
using MelveVo.Plugin.Misc.SimpleCollection.Components;
using MelveVo.Plugin.Misc.SimpleCollection.Components.Admin;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Web.Framework.Infrastructure;

namespace SimpleCollection.Tests;

public class WidgetZoneTests : IClassFixture<HostFactory>
{
    private readonly HostFactory _host;

    public WidgetZoneTests(HostFactory host) => _host = host;

    /// <summary>
    /// Resolves the plugin in a new scope so each call sees the settings saved by the step before
    /// it.
    /// </summary>
    private Task<(IList<string> Zones, CollectionPlugin Plugin)> ZonesAsync() => _host.InScopeAsync(async services =>
    {
        var plugin = services.GetRequiredService<CollectionPlugin>();
        return (await plugin.GetWidgetZonesAsync(), plugin);
    });

    [Fact]
    public async Task Zones_follow_the_installed_settings_and_give_their_components()
    {
        await _host.InstalledAdminAsync();

        var (zones, plugin) = await ZonesAsync();
        // ManufacturerDetailsTop appears twice, so the list is expected to keep duplicates.
        Assert.Equal(new[]
        {
            AdminWidgetZones.ProductDetailsBlock, AdminWidgetZones.ManufacturerDetailsBlock,
            PublicWidgetZones.HomepageBottom, PublicWidgetZones.ManufacturerDetailsTop, PublicWidgetZones.ProductDetailsTop,
            PublicWidgetZones.ManufacturerDetailsTop, PublicWidgetZones.HomepageTop
        }, zones);
        // Admin zones map to the admin component and public zones to the public one.
        Assert.Equal(typeof(SimpleCollectionAdminViewComponent), plugin.GetWidgetViewComponent(AdminWidgetZones.ManufacturerDetailsBlock));
        Assert.Equal(typeof(SimpleCollectionViewComponent), plugin.GetWidgetViewComponent(PublicWidgetZones.HomepageTop));

        await _host.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<CollectionSettings>();
            settings.EnabledCollectionsOnProductPage = false;
            // The empty segment between the commas must produce no zone.
            settings.WidgetZoneInfoMessage = "a,,b";
            await settingService.SaveSettingAsync(settings);
            // The value is unused; InScopeAsync takes a delegate that returns a result.
            return 0;
        });
        // With the product page off, ProductDetailsTop is gone, and the two trailing zones give
        // way to the comma-split entries a and b.
        Assert.Equal(new[] { "admin_product_details_block", "admin_manufacturer_details_block", "home_page_bottom", "manufacturerdetails_top", "a", "b" },
            (await ZonesAsync()).Zones);

        await _host.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<CollectionSettings>();
            settings.Enabled = false;
            await settingService.SaveSettingAsync(settings);
            return 0;
        });
        // Once the plugin is disabled, only the two admin zones remain.
        Assert.Equal(new[] { "admin_product_details_block", "admin_manufacturer_details_block" }, (await ZonesAsync()).Zones);
    }
}
