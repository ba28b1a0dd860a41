using ElbeZo_Office_Plugin_Library.Model;
using Prism.Events;

namespace ElbeZo_Office_Plugin_Library
{
    /// <summary>The aggregator through which the panels and the add-in exchange messages.</summary>
    public static class EventAggregator
    {
        public static IEventAggregator ev = new Prism.Events.EventAggregator();
    }

    /// <summary>The user edited a field's value in the editor.</summary>
    public class ValueChangedMessage : PubSubEvent<VPObject>
    {
    }
}
