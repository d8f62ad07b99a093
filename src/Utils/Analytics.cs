/*
 * Creates one shared Mixpanel client from the API key the first time Client is read, and reuses it
 * afterwards.
 */
using Mixpanel;

namespace DalriVio.Utils
{
    internal class Analytics
    {
        private static MixpanelClient client;

        private static string ApiKey => "YOUR_MIXPANEL_TOKEN";

        internal static MixpanelClient Client => client ?? (client = new MixpanelClient(ApiKey));
    }
}
