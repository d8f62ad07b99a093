// Stand-in for the Mixpanel client: builds each message from what it is given; SendAsync keeps the messages
// in memory, as there is no server here.
namespace Mixpanel;

public class MixpanelMessage
{
    public string Kind { get; init; }
    public string Event { get; init; }
    public IDictionary<string, object> Properties { get; init; }
}

public class MixpanelClient(string token)
{
    public string Token { get; } = token;
    public List<MixpanelMessage> Sent { get; } = [];

    public MixpanelMessage GetTrackMessage(string @event, object properties) =>
        new() { Kind = "track", Event = @event, Properties = (IDictionary<string, object>)properties };
    public MixpanelMessage GetPeopleSetMessage(object properties) => new() { Kind = "people_set", Properties = (IDictionary<string, object>)properties };
    public MixpanelMessage GetPeopleSetOnceMessage(object properties) => new() { Kind = "people_set_once", Properties = (IDictionary<string, object>)properties };
    public MixpanelMessage GetPeopleAddMessage(object properties) => new() { Kind = "people_add", Properties = (IDictionary<string, object>)properties };

    public Task<bool> SendAsync(IEnumerable<MixpanelMessage> messages)
    {
        lock (Sent) Sent.AddRange(messages);
        return Task.FromResult(true);
    }
}
