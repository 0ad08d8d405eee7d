// Stand-in for Photon (PUN and Realtime): an offline room with the local client as master. RaiseEvent
// delivers to the local listeners when the receiver options include this client, and logs every
// event it sends (Sent) so a run can show what reached the other clients. Deliver hands in an
// event as if another client had sent it.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Dispatch(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>The actor number of this client; another client that Deliver stands for is 2.</summary>
        public const int LocalActor = 1;
        public static readonly LoadBalancingClient NetworkingClient = new();
        /// <summary>Every event raised here: its code, content and receivers.</summary>
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> Sent = new();
        public static bool OfflineMode { get; set; } = true;
        public static bool IsMasterClient => true;

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions sendOptions)
        {
            ReceiverGroup to = options?.Receivers ?? ReceiverGroup.Others;
            Sent.Add((code, content, to));
            if (to == ReceiverGroup.All || to == ReceiverGroup.MasterClient && IsMasterClient)
                NetworkingClient.Dispatch(new EventData { Code = code, CustomData = content, Sender = LocalActor });
            return true;
        }

        /// <summary>An event arriving from another client of the room.</summary>
        public static void Deliver(byte code, object content) =>
            NetworkingClient.Dispatch(new EventData { Code = code, CustomData = content, Sender = LocalActor + 1 });
    }

    /// <summary>A networked object's view: each object (and each copy of one) gets its own ID.</summary>
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        private static int _last;
        [NonSerialized] private int _id;
        public List<UnityEngine.Component> ObservedComponents = new();
        public int ViewID => _id != 0 ? _id : _id = ++_last;

        public static PhotonView Find(int viewID) =>
            UnityEngine.Object.FindObjectsOfType<PhotonView>(true).FirstOrDefault(v => v.ViewID == viewID);
    }
}
