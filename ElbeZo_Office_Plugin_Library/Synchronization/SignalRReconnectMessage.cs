using Prism.Events;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>The ribbon went online (true: reconnect the hub) or offline (false).</summary>
    public class SignalRReconnectMessage : PubSubEvent<bool>
    {
    }
}
