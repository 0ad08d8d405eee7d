/*
 * Sends and receives two Photon events through REPOLib. One is a grab link carrying a steam id and
 * an offset; the other is a crossing carrying the portal owner, a player id and the move delta.
 * Register must run before either send, and each handler reads the array fields in the order the
 * sender packed them.
 */
using ExitGames.Client.Photon;
using Photon.Realtime;
using REPOLib.Modules;
using Pridedex.Portals;
using UnityEngine;

namespace Pridedex;

// Portal grabs stay networked because crossings prepare and consume a snapshot.
// Entity, atom, and guest actions are local-only.
internal static class Net
{
    private static NetworkedEvent _evGrab;
    private static NetworkedEvent _evCross;

    public static void Register()
    {
        _evGrab = new NetworkedEvent("sch_g", OnGrab);
        _evCross = new NetworkedEvent("sch_c", OnCross);
    }

    internal static string LocalId()
    {
        PlayerAvatar a = SemiFunc.PlayerAvatarLocal();
        return a != null ? SemiFunc.PlayerGetSteamID(a) : null;
    }

    public static void SendGrabLink(string steamId, Vector3 offset)
    {
        // Sent reliably and to others only, so the sender never receives its own event.
        _evGrab.RaiseEvent(new object[] { steamId, offset }, ToOthers, SendOptions.SendReliable);
    }

    public static void SendCross(string owner, string playerId, Vector3 delta)
    {
        _evCross.RaiseEvent(new object[] { owner, playerId, delta }, ToOthers, SendOptions.SendReliable);
    }

    private static void OnGrab(EventData e)
    {
        object[] d = e.CustomData as object[];
        // Payloads that are not arrays, or are too short, are dropped.
        if (d == null || d.Length < 2) return;
        PortalGrab.Apply((string)d[0], (Vector3)d[1]);
    }

    private static void OnCross(EventData e)
    {
        object[] d = e.CustomData as object[];
        if (d == null || d.Length < 3) return;
        PortalGate.OnCarry((string)d[0], (string)d[1], (Vector3)d[2]);
    }

    private static readonly RaiseEventOptions ToOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
}
