/*
 * Builds the batch of Mixpanel messages recorded when a command runs, all keyed to the current
 * license key as distinct_id. The messages are returned without being sent, through a client that
 * is created lazily on first use.
 */
using Mixpanel;

namespace DalriVio.Services;

internal static class Analytics
{
    private static MixpanelClient client;
    private static string ApiKey => "YOUR_MIXPANEL_PROJECT_TOKEN";

    internal static List<MixpanelMessage> GetCommandMessages(string commandName, string result, string count,
        string message, string revitVersion, Dictionary<string, string> additionalProperties)
    {
        var distinctId = Services.Licensing.Manager.CurrentLicense().Key();
        var trackProps = new Dictionary<string, object>
        {
            { "distinct_id", distinctId }, { "Command Name", commandName }, { "Result", result }, { "Count", count },
            { "Message", message }, { "Revit Version", revitVersion }, { "BELBELIX Version", App.Version }
        };

        // Extra properties are added after the fixed ones with Add, so a key that repeats one of
        // them, such as "Result", throws ArgumentException.
        foreach (var prop in additionalProperties)
        {
            trackProps.Add(prop.Key, prop.Value);
        }

        // Four messages: the event itself, a set-once first-run time, an overwritten last-run
        // time, and an increment of the running total by 1.
        var messages = new List<MixpanelMessage>
        {
            Analytics.Client.GetTrackMessage("Execute Command", trackProps),
            Analytics.Client.GetPeopleSetOnceMessage(new Dictionary<string, object>
            {
                { "distinct_id", distinctId },
                { "First Command Executed", DateTime.Now }
            }),
            Analytics.Client.GetPeopleSetMessage(new Dictionary<string, object>
            {
                { "distinct_id", distinctId },
                { "Last Command Executed", DateTime.Now }
            }),
            Analytics.Client.GetPeopleAddMessage(new Dictionary<string, object>
            {
                { "distinct_id", distinctId },
                { "Total Commands Executed", 1 }
            })
        };
        return messages;
    }

    internal static MixpanelClient Client => client ?? (client = new MixpanelClient(ApiKey));
}
