/*
 * Adds a link to the plugin's collection page on the admin product and manufacturer edit screens.
 * When a tab strip named "product-edit" or "manufacturer-edit" is created and the plugin is
 * installed, it takes the entity id from the page's view model and builds an anchor to the
 * LinkCollection action with the entity type and id in the query string. It then adds a jQuery
 * script block that appends the anchor to the tab strip as a new item. Any other tab strip, a
 * missing helper, an uninstalled plugin or an id of zero renders nothing.
 */
using System;
using System.Text;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using Microsoft.AspNetCore.Html;
using Nop.Core.Infrastructure;
using Nop.Core.Plugins;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.SimpleCollection
{
    /// <summary>
    /// Represents tab strip creation consumer.
    /// </summary>
    public class AdminTabStripCreatedEventConsumer : IConsumer<AdminTabStripCreated>
    {
        /// <summary>
        /// Handles the Nop model tab event.
        /// </summary>
        /// <param name="eventMessage">AdminTabStripCreated object</param>
        public void HandleEvent(AdminTabStripCreated eventMessage)
        {
            if (eventMessage?.Helper == null)
                return;

            if (string.IsNullOrWhiteSpace(eventMessage.TabStripName))
                return;

            // Only these two tab strips get the link; the comparison is ordinal and
            // case-sensitive.
            if (!eventMessage.TabStripName.Equals("product-edit") && !eventMessage.TabStripName.Equals("manufacturer-edit"))
                return;

            var model = eventMessage.TabStripName;

            var pluginDescriptor = EngineContext.Current.Resolve<IPluginFinder>()
            .GetPluginDescriptorBySystemName(PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            if (pluginDescriptor == null || !pluginDescriptor.Installed)
            {
                return;
            }

            string tabName = "";
            int tabEntityId = 0;

            // If the model is not a ProductModel, tabName stays empty and tabEntityId stays 0, so
            // the check below stops the handler.
            if (model.Equals("product-edit"))
            {
                var modelTabEntity = eventMessage.Helper.ViewData.Model as ProductModel;
                if (modelTabEntity != null)
                {
                    tabName = "product";
                    tabEntityId = modelTabEntity.Id;
                }
            }

            if (model.Equals("manufacturer-edit"))
            {
                var modelTabEntity = eventMessage.Helper.ViewData.Model as ManufacturerModel;
                if (modelTabEntity != null)
                {
                    tabName = "manufacturer";
                    tabEntityId = modelTabEntity.Id;
                }
            }

            // An id of 0 stops here, whether it came from the entity itself or from a model of
            // another type, so a link is never built without an id.
            if (tabEntityId == 0)
            {
                return;
            }

            var localization = EngineContext.Current.Resolve<ILocalizationService>();
            var lText = localization.GetResource("Plugins.Widgets.MelveVo.SimpleCollection.Collection");
            // For product 15 this gives
            // "collectioncollection/LinkCollection/?LinkType=product&LinkTypeId=15".
            var link = string.Format("collectioncollection/LinkCollection/?LinkType={0}&LinkTypeId={1}", tabName, tabEntityId);
            var title = @"Admin/MelveVo.SimpleCollection";
            // The link text is JavaScript-encoded because the anchor is placed inside a
            // single-quoted script string below.
            var url = string.Format("<a href=\"/{0}/{1}\">{2}</a>", title, link, System.Web.HttpUtility.JavaScriptStringEncode(lText));

            var str = new StringBuilder();
            str.AppendLine("<script>$(document).ready(function() {");
            // The tab strip name is also the id of the element the selector targets, and
            // document.ready waits until that element exists.
            str.AppendLine("$('#" + model + "').append('<li><a><span>" + url + "</span></a></li>');");
            str.AppendLine(" });</script>");

            eventMessage.BlocksToRender.Add(new HtmlString(str.ToString()));

        }
    }
}
