/*
 * Coordinates the vaper across players through one REPOLib networked event, with the host deciding
 * and clients asking or echoing. Each frame, Update resets state when the level changes or the run
 * leaves a level. On the host it schedules the spawn, grows and broadcasts fog zones, and drives
 * PhantomHost; on every peer it resolves phantom marks and watches for the local grab on the
 * offered vape. OnEvent dispatches on the first payload byte, and host-only codes are ignored by
 * clients.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Pridedex.Guest;

/// <summary>Host-authoritative brain. Packets are tiny, occasional and one-way.</summary>
internal class GuestDirector : MonoBehaviour
{
    public static GuestDirector Instance { get; private set; }

    /// <summary>
    /// The first element of every payload is one of these codes, and OnEvent switches on it. The
    /// comments give the payload layouts.
    /// </summary>
    private const byte State = 0; // host→all: state change   {0, state, target}
    private const byte FogSync = 1; // host→all: density zones {1, Vector3[], float[]}
    private const byte Take = 2; // client→host: "take me"    {2, steamId}
    private const byte Morph = 3; // host→all: a body lands   {3, steamId, prefabId, pos}
    private const byte Ask = 4; // client→host: copy request{4, steamId, claimsMonster, at}
    private const byte Mark = 5; // host→all: the clone/phantom registers{5, viewId, owner, monster}
    private const byte End = 6; // host→all: a phantom ends{6, owner}
    private const byte Drop = 7; // client→host: all gone{7, steamId, everything}

    private REPOLib.Modules.NetworkedEvent _ev;
    private static readonly RaiseEventOptions ToAll = new() { Receivers = ReceiverGroup.All };
    private static readonly RaiseEventOptions ToOthers = new() { Receivers = ReceiverGroup.Others };
    private static readonly RaiseEventOptions ToHost = new() { Receivers = ReceiverGroup.MasterClient };

    private Level _level;
    private bool _active;
    private static RoomVolume[] _rooms;

    private void Awake()
    {
        Instance = this;
        _ev = new("sch_v", OnEvent);
    }

    private static bool Host => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>
    /// Every packet is sent reliable, since each is a one-off state change and not a stream.
    /// </summary>
    private void Send(object[] data, RaiseEventOptions to) =>
        _ev.RaiseEvent(data, to, SendOptions.SendReliable);

    /// <summary>
    /// This goes to others only, so the sender is expected to have already applied the state
    /// locally.
    /// </summary>
    public void SendState(GState s, string target) => Send([State, (byte)s, target], ToOthers);
    public void AskPhantom(bool monster, Vector3 spot) => Send([Ask, Net.LocalId(), monster, spot], ToHost);
    public void DismissPhantom(bool everything) => Send([Drop, Net.LocalId(), everything], ToHost);

    /// <summary>A phantom just spawned: everyone marks it; whoever it belongs to gets the game-breaking bits.</summary>
    public void SendPhantom(Phantom p)
    {
        // Without multiplayer there is nobody to mark for, so only the local rewind starts, and
        // only for a monster phantom.
        if (!SemiFunc.IsMultiplayer())
        {
            if (p.IsMonster) Rewind.Begin();
            return;
        }
        var pv = p.GetComponent<PhotonView>();
        if (pv != null) Send([Mark, pv.ViewID, p.Owner, p.IsMonster], ToAll);
    }

    /// <summary>The phantom is gone: its owner stops rewinding.</summary>
    public void SendPhantomEnd(string owner) => Send([End, owner], ToAll);

    /// <summary>
    /// Each entry holds a view id, owner id, monster flag and expiry time. A Mark can arrive before
    /// the PhotonView exists locally, so it waits here until found or expired.
    /// </summary>
    private readonly System.Collections.Generic.List<(int, string, bool, float)> _pending = [];

    private void ResolvePending()
    {
        // The loop runs backwards so that RemoveAt does not skip the following entry.
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            var (view, owner, monster, until) = _pending[i];
            var pv = PhotonView.Find(view);
            if (pv != null)
            {
                Phantom.Mark(pv.gameObject, owner, monster);
                _pending.RemoveAt(i);
            }
            else if (Time.time > until) _pending.RemoveAt(i);
        }
    }

    private float _nextFog;

    /// <summary>
    /// This is a host-side fog zone. Key is the position that first fed it and is what gets
    /// broadcast; FedAt is the last time it was fed.
    /// </summary>
    private class HostZone { public Vector3 Key; public Bounds Bounds; public float Density, FedAt; }
    private readonly System.Collections.Generic.List<HostZone> _zones = [];
    private float _spawnAt = -1f;

    private void Update()
    {
        if (EnemyDirector.instance != null) GuestEnemy.EnsureBuilt();

        // Outside a generated level, everything tied to the old world is dropped once and the
        // remembered level is forgotten.
        if (RunManager.instance == null || !SemiFunc.RunIsLevel() || !SemiFunc.LevelGenDone())
        {
            if (_active) ClearAll();
            _level = null;
            return;
        }

        _active = true;

        // On a new level, cached rooms, zones and phantoms are reset. The spawn is scheduled 6 s
        // out only when this peer is host and the guest was selected, and the selection flag is
        // consumed either way.
        if (RunManager.instance.levelCurrent != _level)
        {
            _level = RunManager.instance.levelCurrent;
            _rooms = null;
            _zones.Clear();
            PhantomHost.Clear();
            var mine = SpawnPatch.GuestSelected;
            _spawnAt = Host && mine ? Time.time + 6f : -1f;
            SpawnPatch.GuestSelected = false;
        }

        if (Host)
        {
            // The spawn fires once: _spawnAt goes back to -1 before spawning, so a failed point
            // search does not retry.
            if (_spawnAt > 0 && Time.time >= _spawnAt && GuestEnemy.EnsureBuilt())
            {
                _spawnAt = -1;
                // A level point at some distance from the local player, or any point at all.
                var pa = SemiFunc.PlayerAvatarLocal();
                var from = pa != null ? pa.transform.position : Vector3.zero;
                // A level point within a distance band from the local player is preferred, with a
                // search over any distance as fallback. If neither exists, nothing spawns.
                var point = SemiFunc.LevelPointGetPlayerDistance(from, Test.Or(5f, 15f), Test.Or(25f, 999f), false)
                            ?? SemiFunc.LevelPointGet(from, 0f, 999f);
                if (point != null) GuestEnemy.Spawn(point.transform.position);
            }

            HostFog();
            PhantomHost.Update();
        }

        ResolvePending();
        LocalOffer();
    }

    /// <summary>Team wipe, return to truck: the world will be regenerated, so every reference to it goes.</summary>
    private void ClearAll()
    {
        _active = false;
        _zones.Clear();
        _spawnAt = -1;
        Fog.Clear();
        PhantomHost.Clear();
        Rewind.Reset();
        _pending.Clear();
        Disguise.ClearAll();
        Trip.Instance?.ResetAll();
    }

    private static System.Collections.Generic.IEnumerable<RoomVolume> Rooms()
    {
        // The cache is rescanned if any entry was destroyed, which Unity's overloaded null check
        // reports.
        if (_rooms == null || _rooms.Any(r => r == null)) _rooms = FindObjectsOfType<RoomVolume>();
        return _rooms;
    }

    public static bool RoomFound(Vector3 p) => RoomAt(p) != null;

    private static RoomVolume RoomAt(Vector3 p)
    {
        // The test point is raised 1 m so a position on the floor falls inside the room's
        // colliders.
        var at = p + Vector3.up;
        foreach (var r in Rooms())
            foreach (var c in r.GetComponentsInChildren<Collider>())
                if (c.bounds.Contains(at)) return r;
        return null;
    }

    /// <summary>A modular level's room is not one volume: the bounds cover every volume of the same module.</summary>
    public static Bounds RoomBounds(Vector3 p)
    {
        var r = RoomAt(p);
        // When no room is found, this 9 × 3.2 × 9 box, centred 1.6 m above p, is used.
        var bounds = new Bounds(p + Vector3.up * 1.6f, new(9f, 3.2f, 9f));
        if (r == null) return bounds;
        var first = true;
        foreach (var v in Rooms())
        {
            // A room without a module contributes only its own volume. Otherwise every volume
            // sharing its module is merged into the bounds.
            if (v != r && (r.Module == null || v.Module != r.Module)) continue;
            foreach (var c in v.GetComponentsInChildren<Collider>())
            {
                if (first) { bounds = c.bounds; first = false; } else bounds.Encapsulate(c.bounds);
            }
        }
        return bounds;
    }

    private void HostFog()
    {
        var ai = GuestAI.Current;
        // After 3 s of puffing, the room around him starts filling.
        if (ai != null && ai.Parent != null && ai.Parent.Spawned && ai.State == GState.Puff && ai.StateTime > 3f)
        {
            var p = ai.transform.position;
            // The zone is matched by its room bounds, so puffing anywhere in an existing zone's
            // room feeds that zone and does not create a second one.
            var z = _zones.Find(x => x.Bounds.Contains(p + Vector3.up));
            if (z == null) _zones.Add(z = new() { Key = p, Bounds = RoomBounds(p), Density = 0.08f });
            z.FedAt = Time.time;
        }

        for (var i = _zones.Count - 1; i >= 0; i--)
        {
            var z = _zones[i];
            // A zone fed within the last 12 s grows linearly. From the initial 0.08 it needs 0.92
            // times the divisor in seconds to reach 1.
            if (Time.time - z.FedAt < 12f)
                z.Density = Mathf.Min(1f, z.Density + Time.deltaTime / Test.Or(35f, 115f));
            else
                z.Density -= Time.deltaTime / 180f; // ~3 min from full to clear
            // Zones are removed once fully decayed, which also drops them from the next broadcast.
            if (z.Density <= 0) _zones.RemoveAt(i);
        }

        if (Time.time < _nextFog) return;
        // The zones are broadcast as parallel key and density arrays at most once a second,
        // regardless of frame rate.
        _nextFog = Time.time + 1f;
        Send([FogSync, _zones.Select(z => z.Key).ToArray(), _zones.Select(z => z.Density).ToArray()], ToAll);
    }

    private void LocalOffer()
    {
        var ai = GuestAI.Current;
        // This runs only while the guest is spawned, offering, and has a visual.
        if (ai == null || ai.State != GState.Offer || ai.Visual == null || ai.Parent == null || !ai.Parent.Spawned) return;
        var me = SemiFunc.PlayerAvatarLocal();
        var cam = Camera.main;
        if (me == null || cam == null || me.isDisabled || Disguise.Is(me)) return;
        var to = ai.Visual.VapePoint - cam.transform.position;
        if (to.magnitude > 3.6f) return;
        var dot = Vector3.Dot(cam.transform.forward, to);
        // Because the camera's forward vector is unit length, the cross product's magnitude is the
        // vape point's distance from the view ray. So the grab must be within 0.32 m of the
        // crosshair line, in front, and within 3.6 m.
        if (dot > 0f && Vector3.Cross(cam.transform.forward, to).magnitude < 0.32f
            && SemiFunc.InputDown(InputKey.Grab) && Time.time >= _nextTakeSend)
        {
            // Repeat grab presses are throttled to one request per second.
            _nextTakeSend = Time.time + 1f;
            Send([Take, Net.LocalId()], ToHost);
        }
    }

    private float _nextTakeSend;
    private void HostTake(string id)
    {
        var who = SemiFunc.PlayerAvatarGetFromSteamID(id);
        var ai = GuestAI.Current;
        // The take proceeds only if the guest accepts this player. The disguise and landing point
        // are chosen on the host and sent to all, so every peer applies the same result.
        if (who == null || ai == null || !ai.HostTryTake(who)) return;
        var reveal = Clone.RandomWalker();
        // Lands at least 12 m away if such a point exists.
        var point = SemiFunc.LevelPointGet(who.transform.position, 12f, 999f) ?? SemiFunc.LevelPointGet(who.transform.position, 0f, 999f);
        var at = point != null ? point.transform.position : who.transform.position;
        Send([Morph, id, reveal, at], ToAll);
    }

    private void OnEvent(EventData e)
    {
        // Payloads that are not an object array, or that are empty, are dropped.
        if (e.CustomData is not object[] d || d.Length < 1) return;
        switch ((byte)d[0])
        {
            case State: if (!Host) GuestAI.Current?.ApplyState((GState)(byte)d[1], (string)d[2]); break;
            case FogSync:
                Fog.Set((Vector3[])d[1], (float[])d[2]); break;
            case Take: if (Host) HostTake((string)d[1]); break;
            case Morph:
                Disguise.Apply((string)d[1], (string)d[2], (Vector3)d[3]);
                break;
            case Ask: if (Host) PhantomHost.Request((string)d[1], (bool)d[2], (Vector3)d[3]); break;
            case Mark:
                // Each mark gets a 10 s deadline, after which ResolvePending discards it if the
                // view never appears.
                _pending.Add(((int)d[1], (string)d[2], (bool)d[3], Time.time + 10f));
                // The owner of a monster phantom starts rewinding at once, without waiting for the
                // view to resolve.
                if ((bool)d[3] && (string)d[2] == Net.LocalId()) Rewind.Begin();
                ResolvePending();
                break;
            case End:
                if ((string)d[1] == Net.LocalId()) Rewind.End();
                break;
            case Drop: if (Host) PhantomHost.Dismiss((string)d[1], (bool)d[2]); break;
        }
    }
}
