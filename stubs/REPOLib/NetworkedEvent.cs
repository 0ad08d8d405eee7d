// Stand-in for REPOLib's networked events: each name gets its own Photon event code, and the handler
// hears the events of that code. A second event of the same name takes the first one's place.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules
{
    public class NetworkedEvent
    {
        private static readonly Dictionary<string, NetworkedEvent> ByName = new();
        private readonly Action<EventData> _handler;
        public byte EventCode { get; }

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            if (ByName.TryGetValue(name, out NetworkedEvent old))
            {
                PhotonNetwork.NetworkingClient.EventReceived -= old.Receive;
                EventCode = old.EventCode;
            }
            else EventCode = (byte)(ByName.Count + 1);
            _handler = eventAction;
            ByName[name] = this;
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
        }

        private void Receive(EventData e)
        {
            if (e.Code == EventCode) _handler(e);
        }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions) =>
            PhotonNetwork.RaiseEvent(EventCode, eventContent, raiseEventOptions, sendingOptions);
    }
}
