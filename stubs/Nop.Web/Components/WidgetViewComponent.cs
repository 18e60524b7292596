// Stand-in of the nopCommerce web host: a widget zone renders the view component of each active, installed widget plugin that has the zone.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Web.Framework.Components;
using Nop.Web.Infrastructure;

namespace Nop.Web.Components
{
    public record WidgetModel(string WidgetZone, object AdditionalData, IList<Type> ViewComponents);

    [ViewComponent(Name = "Widget")]
    public class WidgetViewComponent : NopViewComponent
    {
        private readonly PluginManager _pluginManager;
        private readonly WidgetSettings _widgetSettings;

        public WidgetViewComponent(PluginManager pluginManager, WidgetSettings widgetSettings)
        {
            _pluginManager = pluginManager;
            _widgetSettings = widgetSettings;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
        {
            var viewComponents = new List<Type>();
            foreach (var widget in _pluginManager.GetInstalled<IWidgetPlugin>(HttpContext.RequestServices))
            {
                // Here only installation and the active widget names decide, while nopCommerce
                // also limits widgets by the current customer's roles and the current store.
                if (!_widgetSettings.ActiveWidgetSystemNames.Contains(widget.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase))
                    continue;

                if ((await widget.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                    viewComponents.Add(widget.GetWidgetViewComponent(widgetZone));
            }

            return viewComponents.Any() ? View(new WidgetModel(widgetZone, additionalData, viewComponents)) : Content(string.Empty);
        }
    }
}
