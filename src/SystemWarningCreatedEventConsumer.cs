/*
 * Handles the system-warning event by asking TestDataPlugin for a licence message and, if one
 * exists, appending it to the event's warnings as a single entry prefixed with the plugin system
 * name.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.SimpleCollection;

/// <summary>
/// Represents an event consumer which adds a system warning when there is a message about the licence
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;
    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var messageAboutLicence = await _testDataPlugin.GetMessageAboutLicenceAsync();

        // A null or empty message means there is nothing to report, so no warning is added.
        if (string.IsNullOrEmpty(messageAboutLicence))
            return;

        // Text joins the system name and the message with PluginLog.MessageSeparator, and
        // DontEncode is set so that Text is not encoded.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + PluginLog.MessageSeparator + messageAboutLicence,
            DontEncode = true
        });
    }
}
