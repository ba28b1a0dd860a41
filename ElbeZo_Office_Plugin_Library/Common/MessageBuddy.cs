using System;

namespace ElbeZo_Office_Plugin_Library.Common
{
    /// <summary>Hands messages of one key to the library's listeners, in process and on the sender's thread.</summary>
    public class MessageBuddy
    {
        public enum MessageKey
        {
            ConvertNum,
        }

        /// <summary>Raised for every message sent, with its key and payload (a string or a string[]).</summary>
        public static event Action<MessageKey, object> Received;

        private readonly MessageKey key;

        public MessageBuddy(MessageKey key)
        {
            this.key = key;
        }

        public void Send(object message)
        {
            Received?.Invoke(key, message);
        }
    }
}
