// Stand-in for Photon's client library types (ExitGames.Client.Photon): plain data, no wire format.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: keys and values of any type, as custom properties use them.</summary>
    public class Hashtable : Dictionary<object, object>
    {
    }

    /// <summary>An event as it reaches IOnEventCallback targets.</summary>
    public class EventData
    {
        public byte Code { get; set; }

        /// <summary>Actor number of the sender; 0 for the server.</summary>
        public int Sender { get; set; }

        public object CustomData { get; set; }
    }

    public enum DeliveryMode
    {
        Unreliable = 0,
        Reliable = 1,
        UnreliableUnsequenced = 2,
        ReliableUnsequenced = 3
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { DeliveryMode = DeliveryMode.Reliable };
        public static readonly SendOptions SendUnreliable = new SendOptions { DeliveryMode = DeliveryMode.Unreliable };

        public DeliveryMode DeliveryMode;
        public byte Channel;

        public bool Reliability
        {
            get { return DeliveryMode == DeliveryMode.Reliable; }
            set { DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable; }
        }
    }
}
