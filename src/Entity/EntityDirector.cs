/*
 * Runs a painting-portal enemy across a networked session. Each frame Update waits for a generated
 * level and loaded assets. The host then places paintings, spawns the enemy, drives the portal's
 * opening, moves the "original" painting and scans for hits on it. Every peer tracks its own time
 * inside the dimension, voice positions and ambient sounds. The host decides, and all peers, the
 * host included, apply those decisions in OnEvent. A Sync message rebuilds the gallery, and
 * SetOriginal derives the shared SiteInfo and portal that most other methods read. Leaving a level
 * tears everything down through ClearAll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using REPOLib.Modules;
using Pridedex.Portals;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Pridedex.Entity
{
    /// <summary>
    /// Host-authority coordinator: owns the painting gallery, decides when
    /// one moves, runs the enemy, and relays everything over the game's own
    /// Photon client with one NetworkedEvent.
    /// </summary>
    internal class EntityDirector : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it refers to the most recently awakened director.
        /// </summary>
        public static EntityDirector Instance { get; private set; }

        /// <summary>
        /// The single channel for every message in this class, registered under the key "sch_e"
        /// with OnEvent as its handler.
        /// </summary>
        private NetworkedEvent _ev;
        /// <summary>
        /// Registry key for the portal in PortalGate. SetOriginal removes and re-creates the portal
        /// under this key, so the director holds one portal at a time.
        /// </summary>
        private const string PortalOwner = "sch_p";

        /// <summary>
        /// Message type codes. Each payload is an object array whose first element is one of these
        /// bytes, and OnEvent switches on it. The values must match on every peer.
        /// </summary>
        private const byte Sync = 0;
        private const byte OriginalMoved = 1;
        private const byte Open = 2;
        private const byte AiState = 3;
        private const byte Capture = 4;
        private const byte CarriedAcross = 5;
        private const byte DoomRequest = 6;
        private const byte CaptureRequest = 7;
        private const byte DoorLocked = 8;

        /// <summary>
        /// Geometry of the current original painting. A is the painting's base centre on the wall,
        /// Dir points into the wall (the negated wall normal), B is the matching point in the
        /// dimension, and Offset = B - A maps a position from one side to the other. A default
        /// value has Valid false.
        /// </summary>
        internal struct SiteInfo
        {
            public bool Valid;
            public Vector3 A;
            public Vector3 Dir;
            public Vector3 B;
            public Vector3 Offset;
            public Vector3 Home;
            public Vector3 Front;
            public Vector3 ExitInside;
            public Vector3 PlayerDrop;
            public float FloorA, FloorB;

            /// <summary>
            /// Clamps the input to 0..1 and eases it with smoothstep, so each path segment starts
            /// and ends with zero speed.
            /// </summary>
            private static float S(float x) { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x)); }

            /// <summary>
            /// k is progress from 0 to 1. Up to k 0.55 the path runs from 1 m inside the wall to
            /// 0.35 m in front of it at painting height. From 0.55 to 0.75 it moves out to 0.9 m
            /// while dropping from A.y to FloorA. It ends on the floor 1.45 m out. Example: k 0.65
            /// gives b = S(0.5) = 0.5, so halfway between those two points and at mid height.
            /// </summary>
            public Vector3 ClimbOutPath(float k)
            {
                Vector3 o = A + Dir * 1f;
                Vector3 back = A - Dir * 0.35f;
                Vector3 foot = A - Dir * 0.9f;
                Vector3 far = A - Dir * 1.45f;
                if (k < 0.55f) return Vector3.Lerp(o, back, k / 0.55f);
                if (k < 0.75f)
                {
                    float b = S((k - 0.55f) / 0.2f);
                    Vector3 p = Vector3.Lerp(back, foot, b);
                    p.y = Mathf.Lerp(A.y, FloorA, b);
                    return p;
                }
                Vector3 p2 = Vector3.Lerp(foot, far, S((k - 0.75f) / 0.25f));
                p2.y = FloorA;
                return p2;
            }

            /// <summary>
            /// The reverse climb from an arbitrary start. By k 0.3 it reaches a lip 0.35 m in
            /// front, with height following the square root of the blend so it rises early (at b
            /// 0.5 height is about 71% of the way). By 0.7 it is 0.8 m past A into the wall. It
            /// then lands 2.3 m in at FloorA, with height following c squared so the drop comes
            /// late.
            /// </summary>
            public Vector3 ClimbInPath(float k, Vector3 start)
            {
                Vector3 lip = A - Dir * 0.35f;
                Vector3 arced = A + Dir * 0.8f;
                Vector3 landInside = A + Dir * 2.3f;
                landInside.y = FloorA;
                if (k < 0.3f)
                {
                    float b = S(k / 0.3f);
                    Vector3 p = Vector3.Lerp(start, lip, b);
                    p.y = Mathf.Lerp(start.y, A.y, Mathf.Sqrt(b));
                    return p;
                }
                if (k < 0.7f) return Vector3.Lerp(lip, arced, S((k - 0.3f) / 0.4f));
                float c = S((k - 0.7f) / 0.3f);
                Vector3 p2 = Vector3.Lerp(arced, landInside, c);
                p2.y = Mathf.Lerp(A.y, FloorA, c * c);
                return p2;
            }
        }

        /// <summary>
        /// Indexed in the same order as the arrays of the last Sync, and message indices refer to
        /// this order.
        /// </summary>
        private readonly List<EntityPainting> _paintings = new List<EntityPainting>();
        /// <summary>
        /// Art seed per painting, same index as _paintings. The original uses the same seed with
        /// its special art flag.
        /// </summary>
        private int[] _seeds = new int[0];
        /// <summary>
        /// Index of the painting that holds the portal, or -1 when there is none.
        /// </summary>
        private int _original = -1;

        /// <summary>
        /// HostUpdate compares this with the current level to detect a new level. Update nulls it
        /// outside levels, so re-entering counts as new even with the same Level object.
        /// </summary>
        private Level _lastLevel;
        /// <summary>
        /// Time at which the host places paintings, or -1 when no placement is pending. It is
        /// tested as greater than zero.
        /// </summary>
        private float _placeAt = -1f;
        /// <summary>
        /// Player count from the previous host frame. A change triggers a resync for late joiners.
        /// </summary>
        private int _lastPlayers;
        /// <summary>
        /// HostCanAttack stays false until this time. It is pushed out 25 s at level start, 30 s by
        /// a painting hit, and 20 s by a capture or a carry.
        /// </summary>
        private float _cooldownUntil;
        /// <summary>
        /// Time of the next automatic move of the original, 90 to 150 s ahead when rescheduled
        /// normally.
        /// </summary>
        private float _nextSwap;
        /// <summary>
        /// Accepted painting hits are at least 3 s apart.
        /// </summary>
        private float _smashCooldownUntil;
        /// <summary>
        /// Hit scans run at most every 0.1 s, and the HurtCollider list is refreshed at most every
        /// 0.5 s, because FindObjectsByType walks the scene.
        /// </summary>
        private float _nextHurtScan;
        private float _nextHurtCache;
        private HurtCollider[] _hurtCache = new HurtCollider[0];
        /// <summary>
        /// Per HurtCollider, the time before it can register another hit. Entries are written with
        /// a 0.4 s lockout.
        /// </summary>
        private readonly Dictionary<HurtCollider, float> _hurtCooldown = new Dictionary<HurtCollider, float>();
        /// <summary>
        /// Last open target broadcast. -1 means none has been sent for this portal, so the next
        /// target always differs and is sent. SetOriginal resets it.
        /// </summary>
        private float _openSent = -1f;
        private PortalGate _portal;
        private EnemyParent _enemy;
        /// <summary>
        /// Ensures one enemy spawn per level. It is reset on a level change and in ClearAll.
        /// </summary>
        private bool _enemySpawned;

        /// <summary>
        /// Set by SetOriginal. It is reset to default (Valid false) whenever the original changes
        /// or everything is cleared.
        /// </summary>
        public SiteInfo Site { get; private set; }

        /// <summary>
        /// True when both the enemy home and the player drop point lie within 1 m of nav mesh for
        /// the enemy's agent type.
        /// </summary>
        public bool DimensionNavOk { get; private set; }

        /// <summary>
        /// Registers the event channel and sets PortalGate.SkipEnemy to a predicate that matches
        /// enemies carrying an EntityAI component.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _ev = new NetworkedEvent("sch_e", OnEvent);
            PortalGate.SkipEnemy = e => e != null && e.GetComponent<EntityAI>() != null;
        }

        /// <summary>
        /// Compared with ids produced by SemiFunc.PlayerGetSteamID in Capture and CarriedAcross
        /// messages, so both must produce the same form of id.
        /// </summary>
        private string LocalId => Net.LocalId();
        private bool Host => SemiFunc.IsMasterClientOrSingleplayer();

        /// <summary>
        /// In Photon, ReceiverGroup.All includes the sender, so the host applies its own decisions
        /// through OnEvent like everyone else. Others suits a resync that the host need not apply,
        /// and MasterClient suits requests.
        /// </summary>
        private static readonly RaiseEventOptions ToAll = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        private static readonly RaiseEventOptions ToOthers = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        private static readonly RaiseEventOptions ToHost = new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient };

        /// <summary>
        /// Every message is sent reliable, so messages arrive in order. This matters because later
        /// messages index into the gallery that a Sync built.
        /// </summary>
        private void Send(object[] data, RaiseEventOptions to)
        {
            _ev.RaiseEvent(data, to, SendOptions.SendReliable);
        }

        public bool InDimension(Vector3 p)
        {
            // Returns false when no dimension exists.
            return EntityDimension.Instance && EntityDimension.Instance.Contains(p);
        }

        public Vector3 ClampToDimension(Vector3 p)
        {
            // Returns the point unchanged when no dimension exists.
            return EntityDimension.Instance ? EntityDimension.Instance.Clamp(p) : p;
        }

        public bool AnyPlayerInDimension
        {
            get
            {
                // Each peer evaluates this from its own view of player positions, and disabled
                // avatars never count.
                foreach (PlayerAvatar pa in SemiFunc.PlayerGetAll())
                {
                    if (pa != null && !pa.isDisabled && InDimension(pa.transform.position)) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Becomes true once the cooldown set by level start, hits, captures or carries has passed.
        /// </summary>
        public bool HostCanAttack => Time.time >= _cooldownUntil;

        /// <summary>Line of sight in both range and angle, so a back turn reads as safe.</summary>
        public bool PlayerLooksAt(PlayerAvatar pa, Vector3 point)
        {
            if (pa == null) return false;
            // Measured from a point 1.5 m above the avatar's feet. Anything further than 14 m
            // counts as not seen.
            Vector3 eye = pa.transform.position + Vector3.up * 1.5f;
            Vector3 to = point - eye;
            if (to.magnitude > 14f) return false;
            // The local player uses the camera's facing, while others use their body facing, since
            // that is all this peer knows of them.
            Vector3 fwd = pa.isLocal && Camera.main != null ? Camera.main.transform.forward : pa.transform.forward;
            // The angle is taken in the horizontal plane only, so looking up or down does not
            // matter. The half-angle is 50°. Example: a point 10 m away and 40° to the side passes
            // if unobstructed.
            if (Vector3.Angle(new Vector3(fwd.x, 0f, fwd.z), new Vector3(to.x, 0f, to.z)) > 50f) return false;
            // The ray stops 0.6 m short of the point, so colliders right at the target do not
            // count as blocking.
            return !Physics.Raycast(eye, to.normalized, to.magnitude - 0.6f,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        }

        private void Update()
        {
            // Runs whenever the enemy director exists, inside a level or not.
            if (EnemyDirector.instance != null) EntityEnemy.EnsureBuilt();

            // Everything below needs a generated level. Outside one, the gallery and dimension are
            // cleared once, while paintings or a dimension still exist.
            bool inLevel = RunManager.instance != null && SemiFunc.RunIsLevel() && SemiFunc.LevelGenDone();
            if (!inLevel)
            {
                if (_paintings.Count > 0 || EntityDimension.Instance) ClearAll();
                _lastLevel = null;
                return;
            }
            // Nothing runs until the assets are loaded, on host and guests alike.
            if (!EntityAssets.EnsureLoaded()) return;

            // Every peer mirrors the portal's current opening onto the original painting each
            // frame.
            if (_portal && _original >= 0 && _original < _paintings.Count)
                _paintings[_original].SetOpenHeight(_portal.OpenHeight);

            if (Host) HostUpdate();
            LocalDimensionUpdate();
            AmbientLaughs();
        }

        private void LateUpdate()
        {
            // Voice repositioning uses Site.Offset and Site.Dir, so it needs a valid site.
            if (!Site.Valid) return;
            VoiceBridge();
        }

        /// <summary>
        /// Throttles VoiceTargetsAll to once every 0.4 s.
        /// </summary>
        private float _nextVoiceAll;

        private void VoiceBridge()
        {
            // Applies only in multiplayer and while the portal is at least 5% open.
            if (!SemiFunc.IsMultiplayer() || _portal == null || _portal.Open < 0.05f) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // The local listener's side of the gap, decided by the camera's position.
            bool here = InDimension(cam.transform.position);

            // Only while somebody is inside the dimension.
            if (!AnyPlayerInDimension) return;

            if (Time.time >= _nextVoiceAll && PlayerVoiceChat.instance != null)
            {
                _nextVoiceAll = Time.time + 0.4f;
                PlayerVoiceChat.instance.VoiceTargetsAll(0.8f);
            }

            foreach (PlayerAvatar pa in SemiFunc.PlayerGetAll())
            {
                if (pa == null || pa.isLocal || pa.isDisabled || !pa.voiceChatFetched || pa.voiceChat == null) continue;
                bool their = InDimension(pa.transform.position);
                // Only speakers on the other side of the gap are moved. Speakers on the same side
                // keep their real position.
                if (their == here) continue;

                // Wherever they really are, pulled to our side of the gap,
                // so the voice comes from the tunnel end and sounds right.
                Vector3 head = pa.PlayerVisionTarget != null && pa.PlayerVisionTarget.VisionTransform != null
                    ? pa.PlayerVisionTarget.VisionTransform.position
                    : pa.transform.position + Vector3.up * 1.5f;
                // For a speaker inside, subtracting Offset gives the matching point in the level;
                // for one outside, adding it gives the matching point in the dimension.
                Vector3 seen = their ? head - Site.Offset : head + Site.Offset;
                seen += (their ? Site.Dir : -Site.Dir) * 0.6f;
                pa.voiceChat.OverridePosition(seen, 0.3f);
            }
        }

        // ------------------------------------------------------------
        // Host.
        // ------------------------------------------------------------

        private void HostUpdate()
        {
            Level level = RunManager.instance.levelCurrent;
            int players = SemiFunc.PlayerGetAll().Count;

            if (level != _lastLevel)
            {
                _lastLevel = level;
                // Placement is scheduled 3 s after a new level only when SpawnPatch.Selected is
                // set. The flag is cleared here, so it is read once per level.
                _placeAt = SpawnPatch.Selected ? Time.time + 3f : -1f;
                SpawnPatch.Selected = false;
                // Attacks have a 25 s grace period in each new level.
                _cooldownUntil = Time.time + 25f;
                _enemySpawned = false;
                _enemy = null;
                _nextSwap = Time.time + Random.Range(90f, 150f);
            }

            // The else keeps a resync from going out in the same frame as a fresh placement.
            if (_placeAt > 0f && Time.time >= _placeAt)
            {
                _placeAt = -1f;
                HostPlacePaintings();
            }
            else if (players != _lastPlayers && _paintings.Count > 0)
            {
                // Somebody joined after generation and could not have heard it.
                HostBroadcastSync();
            }
            // Stored after the check, so each change in the player count sends a single resync.
            _lastPlayers = players;
            // The site is valid only after the host's own Sync has come back through OnEvent, so
            // the enemy and the scans wait for it.
            if (!Site.Valid) return;

            // Spawns once per level, after the enemy is built and a dimension exists. It spawns at
            // the dimension home, facing out of the painting (-Dir).
            if (!_enemySpawned && EntityEnemy.EnsureBuilt() && EntityDimension.Instance != null)
            {
                _enemySpawned = true;
                _enemy = EntityEnemy.Spawn(Site.Home, Quaternion.LookRotation(-Site.Dir));
            }

            HostDoomedCleanup();
            HostPaintingOpen();
            HostSwapOriginal();
            // Hit scans are throttled to ten per second.
            if (Time.time >= _nextHurtScan)
            {
                _nextHurtScan = Time.time + 0.1f;
                HostScanPaintingHits();
            }
        }

        /// <summary>The frame opens while someone is in the dimension, so it reads as a window onto the gallery.</summary>
        private void HostPaintingOpen()
        {
            EntityAI ai = EntityAI.Current;
            float target = 0f;
            if (AnyPlayerInDimension) target = 1f;
            bool locked = ai != null && ai.Parent != null && ai.Parent.Spawned && ai.Punishing;
            if (locked) target = 0f; // it stays shut while punishing
            // The lock state is sent only when it changes.
            if (locked != _lockedSent)
            {
                _lockedSent = locked;
                Send(new object[] { DoorLocked, locked }, ToAll);
            }
            // Open for the whole climb, and while it carries someone close to the front.
            if (ai != null && ai.Parent != null && ai.Parent.Spawned)
            {
                var st = ai.State;
                if (st == BState.ClimbOut || st == BState.ClimbIn) target = 1f;
                if ((st == BState.Carry || st == BState.Return) && Vector3.Distance(ai.transform.position, Site.Front) < 3.5f) target = 1f;
                if (st == BState.ClimbOut && ai.StateTime > 3f && !AnyPlayerInDimension) target = 0f;
            }
            // Sent only when the target changes by more than 0.01, so calling this every frame
            // does not flood the network.
            if (Mathf.Abs(target - _openSent) > 0.01f)
            {
                _openSent = target;
                Send(new object[] { Open, target }, ToAll);
            }
        }

        /// <summary>The painting on the wall changes, so there is never a picture to recognise.</summary>
        private void HostSwapOriginal()
        {
            // Needs at least two paintings so there is another one to move to.
            if (Time.time < _nextSwap || _paintings.Count < 2) return;
            EntityAI ai = EntityAI.Current;
            // Postpones 5 s while an AI exists in any state other than Lurk, unless its parent
            // exists but is not spawned.
            if (ai != null && ai.State != BState.Lurk && !(ai.Parent != null && !ai.Parent.Spawned)) { _nextSwap = Time.time + 5f; return; }
            // Also postpones while anyone is inside or the portal is open at all.
            if (AnyPlayerInDimension || (_portal != null && _portal.Open > 0.01f))
            {
                _nextSwap = Time.time + 5f;
                return;
            }
            _nextSwap = Time.time + Random.Range(90f, 150f);
            int next = _original;
            while (next == _original) next = Random.Range(0, _paintings.Count);
            // The host changes nothing locally. It applies the move when its own message arrives
            // in OnEvent.
            Send(new object[] { OriginalMoved, next }, ToAll);
        }

        /// <summary>
        /// Public trigger for a move. Unlike the timed swap, it ignores the AI state and the portal
        /// opening, checking only for host, paintings and occupants, and it reschedules the timed
        /// swap.
        /// </summary>
        public void HostNewOriginal()
        {
            if (!Host || _paintings.Count < 2 || AnyPlayerInDimension) return;
            int next = _original;
            while (next == _original) next = Random.Range(0, _paintings.Count);
            _nextSwap = Time.time + Random.Range(90f, 150f);
            Send(new object[] { OriginalMoved, next }, ToAll);
        }

        private void HostPlacePaintings()
        {
            // Int Random.Range excludes its maximum, so this asks for 10 to 20 spots.
            int want = Random.Range(10, 21);
            List<(Vector3 pos, Vector3 normal, float floor)> spots = FindWallSpots(want);
            // Prefer walls on the Default layer; fall back to any layer when
            // too few spots were found there.
            if (spots.Count < 10)
            {
                foreach (var extra in FindWallSpots(want - spots.Count, false))
                {
                    if (!spots.Any(s => (s.pos - extra.pos).sqrMagnitude < 16f)) spots.Add(extra);
                }
            }
            // With fewer than two spots nothing is sent, so no site exists for this level.
            if (spots.Count < 2) return;

            // Vectors are flattened into float and int arrays so Photon can serialise them. Spot i
            // occupies entries 3i to 3i+2.
            float[] pos = new float[spots.Count * 3];
            float[] nrm = new float[spots.Count * 3];
            float[] flr = new float[spots.Count];
            int[] seeds = new int[spots.Count];
            for (int i = 0; i < spots.Count; i++)
            {
                pos[i * 3] = spots[i].pos.x; pos[i * 3 + 1] = spots[i].pos.y; pos[i * 3 + 2] = spots[i].pos.z;
                nrm[i * 3] = spots[i].normal.x; nrm[i * 3 + 1] = spots[i].normal.y; nrm[i * 3 + 2] = spots[i].normal.z;
                flr[i] = spots[i].floor;
                // Seeds range from 1 to int.MaxValue - 1, so a seed is never zero.
                seeds[i] = Random.Range(1, int.MaxValue);
            }
            int original = Random.Range(0, spots.Count);

            // Sent along, so host and guests build the dimension at the same origin.
            Vector3 origin = EntityDimension.ComputeOrigin();
            Send(new object[] {
                Sync, pos, nrm, flr, seeds, original,
                new float[] { origin.x, origin.y, origin.z },
            }, ToAll);
        }

        /// <summary>
        /// Rebuilds the Sync payload from the paintings already built, keeping the same seeds,
        /// original and dimension origin. It sends to others only, followed by the current open
        /// target and AI state, so a joiner catches up.
        /// </summary>
        private void HostBroadcastSync()
        {
            float[] pos = new float[_paintings.Count * 3];
            float[] nrm = new float[_paintings.Count * 3];
            float[] flr = new float[_paintings.Count];
            for (int i = 0; i < _paintings.Count; i++)
            {
                Vector3 p = _paintings[i].BaseCenter;
                Vector3 n = _paintings[i].Normal;
                pos[i * 3] = p.x; pos[i * 3 + 1] = p.y; pos[i * 3 + 2] = p.z;
                nrm[i * 3] = n.x; nrm[i * 3 + 1] = n.y; nrm[i * 3 + 2] = n.z;
                flr[i] = _paintings[i].FloorY;
            }
            Vector3 origin = EntityDimension.Origin;
            Send(new object[] { Sync, pos, nrm, flr, _seeds, _original,
                new float[] { origin.x, origin.y, origin.z } }, ToOthers);
            // Before any open target has been sent, joiners are told 0.
            Send(new object[] { Open, _openSent < 0 ? 0f : _openSent }, ToOthers);
            EntityAI ai = EntityAI.Current;
            // A null target travels as an empty string, which OnEvent turns back into null.
            if (ai != null) Send(new object[] { AiState, (byte)ai.State, ai.TargetId ?? "" }, ToOthers);
        }

        /// <summary>
        /// Propose many wall spots, then keep an even spread across the level:
        /// start from a random one and keep taking one of the candidates
        /// furthest from all the ones chosen so far.
        /// </summary>
        private static List<(Vector3 pos, Vector3 normal, float floor)> FindWallSpots(int count, bool defaultLayerOnly = true)
        {
            var cands = new List<(Vector3 pos, Vector3 normal, float floor)>();
            RoomVolume[] all = UnityEngine.Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.None);
            // Rooms are sampled through their BoxCollider bounds, so rooms without one are left
            // out.
            var rooms = all.Where(r => r != null && !r.Truck && !r.Extraction && r.GetComponent<BoxCollider>() != null).ToList();
            if (rooms.Count == 0) return cands;

            // Casts see every layer but Ignore Raycast; the wall itself has to
            // be on the wanted layer.
            const int everything = ~(1 << 2);
            // Casts use the broad mask. This value only filters which layer the hit wall must be
            // on.
            int layer = defaultLayerOnly ? LayerMask.GetMask("Default") : everything;

            float width = EntityPainting.CanvasW;
            float height = EntityPainting.CanvasH;
            float lift = EntityPainting.Bottom;
            float physOut = EntityPainting.FrameW;
            // Keep-out boxes around hinged props and doors.
            var solids = new List<Bounds>();
            // Each hinge's keep-out box covers every collider under the hinge's parent. Expand
            // adds to the total size, so the box grows 1.2 m on each horizontal side and 0.25 m up
            // and down.
            foreach (PhysGrabHinge h in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                if (h == null) continue;
                Transform group = h.transform.parent != null ? h.transform.parent : h.transform;
                var b = new Bounds(h.transform.position, Vector3.one * 0.5f);
                foreach (Collider c in group.GetComponentsInChildren<Collider>()) b.Encapsulate(c.bounds);
                b.Expand(new Vector3(2.4f, 0.5f, 2.4f));
                solids.Add(b);
            }
            // Any solid collider whose own name or parent's name contains "door" is kept out, with
            // 1 m extra on each horizontal side.
            foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (c == null || c.isTrigger) continue;
                string self = c.gameObject.name.ToLowerInvariant();
                string parent = c.transform.parent != null ? c.transform.parent.name.ToLowerInvariant() : "";
                if (!self.Contains("door") && !parent.Contains("door")) continue;
                var b = c.bounds;
                b.Expand(new Vector3(2f, 0.5f, 2f));
                solids.Add(b);
            }
            // Module connections and blocks.
            var pieces = new List<Vector3>();
            foreach (ModuleConnectObject m in UnityEngine.Object.FindObjectsByType<ModuleConnectObject>(FindObjectsSortMode.None))
                if (m != null) pieces.Add(m.transform.position);
            foreach (ModuleBlockObject m in UnityEngine.Object.FindObjectsByType<ModuleBlockObject>(FindObjectsSortMode.None))
                if (m != null) pieces.Add(m.transform.position);
            foreach (CustomConnectionObject m in UnityEngine.Object.FindObjectsByType<CustomConnectionObject>(FindObjectsSortMode.None))
                if (m != null) pieces.Add(m.transform.position);
            foreach (var p in pieces)
            {
                // A 6.2 x 5 x 6.2 box centred 1.5 m above each module piece. That gives 3.1 m on
                // each horizontal side, spanning from 1 m below the piece to 4 m above it.
                solids.Add(new Bounds(p + Vector3.up * 1.5f, new Vector3(6.2f, 5f, 6.2f)));
            }
            // Door frames and arches, so no painting ends up partly in a doorway.
            foreach (MeshRenderer r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (r == null) continue;
                string self = r.gameObject.name.ToLowerInvariant();
                string parent = r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : "";
                if (self.Contains("door") || self.Contains("frame") || self.Contains("arch") || self.Contains("doorway") || parent.Contains("door"))
                {
                    var b = r.bounds;
                    b.Expand(new Vector3(1.6f, 0.4f, 1.6f));
                    solids.Add(b);
                }
            }
            // No paintings in the truck or anywhere near an extraction point.
            var forbiddenRooms = all.Where(r => r != null && (r.Extraction || r.Truck))
                .Select(r => r.GetComponent<Collider>()).Where(c => c != null)
                .Select(c => { Bounds b = c.bounds; b.Expand(1.5f); return b; }).ToList();
            var extractionPoints = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
                .Where(e => e != null).Select(e => e.transform.position).ToList();
            // Only walls that are actually drawn at the hit point count.
            bool Visible(Collider col, Vector3 point)
            {
                // Checks the hit collider's object, its parent and its grandparent. The point must
                // lie inside the bounds of an enabled renderer under one of them, with 5 cm of
                // slack on each side.
                Transform t = col.transform;
                for (int up = 0; up < 3 && t != null; up++, t = t.parent)
                {
                    foreach (MeshRenderer r in t.GetComponentsInChildren<MeshRenderer>())
                    {
                        if (!r.enabled) continue;
                        Bounds b = r.bounds;
                        b.Expand(0.1f);
                        if (b.Contains(point)) return true;
                    }
                }
                return false;
            }
            int roomMask = LayerMask.GetMask("RoomVolume");
            // A point is forbidden if it is inside a grown truck or extraction room, within 9 m of
            // an extraction point, or within 0.8 m of a RoomVolume trigger flagged as truck or
            // extraction.
            bool ForbiddenRoom(Vector3 pj)
            {
                if (forbiddenRooms.Any(b => b.Contains(pj))) return true;
                if (extractionPoints.Any(e => Vector3.Distance(e, pj) < 9f)) return true;
                foreach (Collider c in Physics.OverlapSphere(pj, 0.8f, roomMask, QueryTriggerInteraction.Collide))
                {
                    RoomVolume r = c.GetComponent<RoomVolume>() ?? c.GetComponentInParent<RoomVolume>();
                    if (r != null && (r.Extraction || r.Truck)) return true;
                }
                return false;
            }

            // Shuffled so the round-robin below starts from a random room.
            var shuffled = rooms.OrderBy(_ => Random.value).ToList();
            var chosenRooms = new List<int>();
            var roomCounts = new int[shuffled.Count];
            // Despite its name, this caps the total number of candidates: at least four per
            // requested spot and two per room. Example: count 15 and 30 rooms give max(60, 60) =
            // 60.
            int maxPerRoom = Mathf.Max(count * 4, shuffled.Count * 2);

            // Visits rooms round-robin, bounded by the larger of count x 400 and rooms x 120
            // tries.
            for (int tries = 0; tries < Mathf.Max(count * 400, shuffled.Count * 120) && cands.Count < maxPerRoom; tries++)
            {
                int i = tries % shuffled.Count;
                // A room contributes at most four candidates.
                if (roomCounts[i] >= 4) continue;
                Collider col = shuffled[i].GetComponent<BoxCollider>();
                Bounds b = col.bounds;
                // Casts down from a random point near the top of the room box. The ground must be
                // close to flat: a normal y of at least 0.9 means a slope of about 26° or less.
                Vector3 origin = new Vector3(Random.Range(b.min.x, b.max.x), b.max.y - 0.1f, Random.Range(b.min.z, b.max.z));
                if (!Physics.Raycast(origin, Vector3.down, out RaycastHit ground, b.size.y + 1f, everything, QueryTriggerInteraction.Ignore) ||
                    ground.normal.y < 0.9f) continue;
                float floor = ground.point.y;

                // From 1.2 m above the floor, a random horizontal ray must reach a wall within 6
                // m.
                Vector3 eye = ground.point + Vector3.up * 1.2f;
                float a = Random.Range(0f, Mathf.PI * 2f);
                Vector3 g = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));

                if (!Physics.Raycast(eye, g, out RaycastHit hit, 6f, everything, QueryTriggerInteraction.Ignore)) continue;
                // The wall must be at least 1.2 m away and vertical, with an absolute normal y of
                // at most 0.05.
                if (hit.distance < 1.2f || Mathf.Abs(hit.normal.y) > 0.05f) continue;
                if (((1 << hit.collider.gameObject.layer) & layer) == 0) continue;
                // Grabbable props and hinged objects are not walls.
                if (hit.collider.GetComponentInParent<PhysGrabObject>() != null || hit.collider.GetComponentInParent<PhysGrabHinge>() != null) continue;
                if (!Visible(hit.collider, hit.point)) continue;

                // The normal is flattened to horizontal, so the painting hangs upright.
                Vector3 n = hit.normal;
                n.y = 0f;
                n.Normalize();
                Vector3 side = Vector3.Cross(Vector3.up, n);
                Vector3 center = hit.point;
                // The centre sits on the wall surface, with its bottom at floor + lift.
                center.y = floor + lift;

                // The painting's frame as an AABB.
                Bounds paintBounds = new Bounds(
                    center + Vector3.up * (height * 0.5f) + n * 0.1f,
                    Vector3.zero);
                paintBounds.Encapsulate(center + side * (width / 2f + physOut)
                                        + Vector3.up * (height + physOut));
                paintBounds.Encapsulate(center - side * (width / 2f + physOut)
                                        - Vector3.up * 0.25f);
                paintBounds.Encapsulate(center + n * 0.4f);

                if (solids.Any(z => z.Intersects(paintBounds))) continue;
                // Room checks at points 1 m above the bottom: 1 m in front of the wall, 0.8 m
                // behind it, and on the wall itself.
                if (ForbiddenRoom(center + n * 1f + Vector3.up)) continue;
                if (ForbiddenRoom(center - n * 0.8f + Vector3.up)) continue;
                if (ForbiddenRoom(center + Vector3.up)) continue;
                // The wall has to be flat and solid across the whole frame.
                bool planSafe = true;
                // A 9 x 9 grid, stepping halfV/4 across and an eighth of the span up, from 12 cm
                // above the floor to above the frame's top. Each ray starts 0.3 m out and must hit
                // within 0.6 m, with its normal within 3° and its distance 0.3 m ± 1.5 cm. The
                // wall is thus flat to 1.5 cm over an area wider than the frame.
                float halfV = width / 2f + physOut + 0.55f;
                float minF = -lift + 0.12f;
                float maxF = height + physOut + 0.45f;
                for (float v = -halfV; v <= halfV + 0.001f && planSafe; v += halfV / 4f)
                {
                    for (float f = minF; f <= maxF + 0.001f && planSafe; f += (maxF - minF) / 8f)
                    {
                        Vector3 start = center + side * v + Vector3.up * f + n * 0.3f;
                        if (!Physics.Raycast(start, -n, out RaycastHit inward, 0.6f, everything, QueryTriggerInteraction.Ignore)) { planSafe = false; break; }
                        if (Vector3.Angle(inward.normal, n) > 3f || Mathf.Abs(inward.distance - 0.3f) > 0.015f) { planSafe = false; break; }
                        if (((1 << inward.collider.gameObject.layer) & layer) == 0 ||
                            inward.collider.GetComponentInParent<PhysGrabObject>() != null) { planSafe = false; break; }
                    }
                }
                if (!planSafe) continue;
                // Flat floor in front of the frame.
                foreach (float depth in new[] { 0.35f, 0.9f, 1.5f })
                foreach (float across in new[] { -0.6f, 0f, 0.6f })
                {
                    if (!planSafe) break;
                    if (!Physics.Raycast(center + n * depth + side * across + Vector3.up * 1f, Vector3.down, out RaycastHit beside, 2.0f, everything, QueryTriggerInteraction.Ignore) ||
                        beside.normal.y < 0.9f || Mathf.Abs(beside.point.y - floor) > 0.06f)
                        planSafe = false;
                }
                if (!planSafe) continue;
                // Nothing standing in front of the frame.
                if (Physics.CheckBox(center + n * 1f + Vector3.up * (height * 0.5f + 0.05f),
                    new Vector3(width * 0.5f + 0.35f, height * 0.5f + 0.1f, 0.9f), Quaternion.LookRotation(n),
                    everything, QueryTriggerInteraction.Ignore)) continue;

                NavMeshHit nm;
                // No overhang may sit above the area 0.6 m in front, up to the height plus 0.6 m.
                if (Physics.Raycast(center + n * 0.6f, Vector3.up, height + 0.6f, everything, QueryTriggerInteraction.Ignore)) continue;
                // Candidates are at least 4 m apart.
                if (cands.Any(r => (r.pos - center).sqrMagnitude < 16f)) continue;
                // Nav mesh of any area must lie within 0.7 m of a floor point 1.3 m in front of
                // the wall.
                if (!NavMesh.SamplePosition(new Vector3(center.x, floor, center.z) + n * 1.3f, out nm, 0.7f, ~0)) continue;

                cands.Add((center, n, floor));
                // chosenRooms runs parallel to cands and gives each candidate's room index, which
                // SpreadOut reads.
                chosenRooms.Add(i);
                roomCounts[i]++;
            }

            return SpreadOut(cands, chosenRooms, count);
        }

        /// <summary>
        /// rooms[i] is the room of cands[i]. The result holds at most count entries and can be
        /// shorter.
        /// </summary>
        private static List<(Vector3 pos, Vector3 normal, float floor)> SpreadOut(List<(Vector3 pos, Vector3 normal, float floor)> cands, List<int> rooms, int count)
        {
            var chosen = new List<(Vector3 pos, Vector3 normal, float floor)>();
            if (cands.Count == 0) return chosen;

            var order = Enumerable.Range(0, cands.Count).ToList();
            var used = new Dictionary<int, int>();

            // The first pick is uniformly random.
            int first = order[Random.Range(0, order.Count)];
            chosen.Add(cands[first]);
            order.Remove(first);
            used[rooms[first]] = 1;

            while (chosen.Count < count && order.Count > 0)
            {
                // One of the three furthest from everything chosen, at most
                // two per room.
                var scored = order
                    .Where(i => !used.TryGetValue(rooms[i], out int u) || u < 2)
                    .Select(i => (i, nearest: chosen.Min(c => (c.pos - cands[i].pos).sqrMagnitude)))
                    .OrderByDescending(x => x.nearest)
                    .Take(3)
                    .ToList();
                // Stops early once every remaining candidate's room already has two picks.
                if (scored.Count == 0) break;
                int pick = scored[Random.Range(0, scored.Count)].Item1;
                chosen.Add(cands[pick]);
                order.Remove(pick);
                used[rooms[pick]] = used.TryGetValue(rooms[pick], out int u2) ? u2 + 1 : 1;
            }

            return chosen;
        }

        // ------------------------------------------------------------
        // Painting hits. Anything that hurts, hitting the original painting,
        // moves it somewhere else.
        // ------------------------------------------------------------

        private void HostScanPaintingHits()
        {
            // Only the original painting reacts to hits, and only while its hitbox is enabled.
            if (_original < 0 || _original >= _paintings.Count || _paintings[_original] == null) return;
            EntityPainting p = _paintings[_original];
            if (p.Hitbox == null || !p.Hitbox.enabled) return;

            if (Time.time >= _nextHurtCache)
            {
                _nextHurtCache = Time.time + 0.5f;
                _hurtCache = UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None);
            }
            Bounds pb = p.Hitbox.bounds;
            foreach (HurtCollider h in _hurtCache)
            {
                if (h == null || !h.enabled || !h.gameObject.activeInHierarchy) continue;
                if (_hurtCooldown.TryGetValue(h, out float until) && Time.time < until) continue;
                Collider c = h.GetComponent<Collider>();
                if (c == null) continue;
                // A collider counts only if it damages enemies or players, and not if it belongs
                // to an enemy.
                if (h.enemyDamage <= 0 && h.playerDamage <= 0) continue;
                if (h.GetComponentInParent<Enemy>() != null) continue;
                // A plain bounds overlap, so contact anywhere in the two boxes counts.
                if (!c.bounds.Intersects(pb)) continue;

                _hurtCooldown[h] = Time.time + 0.4f;
                HostPaintingHit(_original);
                // At most one hit is taken per scan.
                return;
            }
        }

        /// <summary>A hit on the original painting moves it to another one while the enemy lurks.</summary>
        public void HostPaintingHit(int index)
        {
            // Rejects anything but the original, and calls within 3 s of the last accepted hit.
            if (!Host || index != _original || Time.time < _smashCooldownUntil) return;
            if (_portal != null && _portal.Open > 0.02f) return; // ignored while it is open

            // The cooldown starts before the move is decided, so a hit that does not move the
            // painting still locks out further hits for 3 s.
            _smashCooldownUntil = Time.time + 3f;

            // The sound plays locally on the host.
            if (_original >= 0) _paintings[_original].Audio.PlayOneShot(EntityAssets.Hit(), 1f);
            EntityAI ai = EntityAI.Current;
            // The painting moves only while the AI is absent or lurking, nobody is inside, and
            // another painting exists.
            if ((ai == null || ai.State == BState.Lurk) && !AnyPlayerInDimension && _paintings.Count > 1)
            {
                int next = _original;
                while (next == _original) next = Random.Range(0, _paintings.Count);
                Send(new object[] { OriginalMoved, next }, ToAll);
            }
            // Attacks are held off 30 s after any accepted hit, whether or not the painting moved.
            _cooldownUntil = Time.time + 30f; // it is busy reappearing, so leave it be
        }

        /// <summary>A player within arm's reach of the painting's front, from the host's own view of everyone.</summary>
        public string HostVictimAtPainting()
        {
            // Returns the id of the first matching player in PlayerGetAll order, or null.
            if (!Site.Valid) return null;
            foreach (PlayerAvatar pa in SemiFunc.PlayerGetAll())
            {
                if (pa == null || pa.isDisabled || Guest.Disguise.Is(pa) || InDimension(pa.transform.position)) continue;
                // Inside the frame's own footprint and just in front of it, so a
                // player near the painting but off to the side is not chosen.
                Vector3 rel = pa.transform.position - Site.A;
                // -Dir points out of the wall, so dFront is the distance in front of A. Adding Dir
                // x dFront back removes that component, and with y zeroed what is left is the
                // sideways offset. Example: a player 1.5 m in front and 1 m to the side has dFront
                // 1.5 and across 1, so they are chosen.
                float dFront = Vector3.Dot(rel, -Site.Dir);
                Vector3 across = rel + Site.Dir * dFront;
                across.y = 0f;
                if (dFront > 0.1f && dFront < 2.8000002f
                    && across.magnitude < 1.4f
                    && Mathf.Abs(rel.y) < 2.5f) return SemiFunc.PlayerGetSteamID(pa);
            }
            return null;
        }

        public void SendAiState(BState s, string target)
        {
            // Guests receive this, and OnEvent turns the empty string back into null.
            Send(new object[] { AiState, (byte)s, target ?? "" }, ToOthers);
        }

        /// <summary>Stops the victim tumbling and tells them to drop into the dimension.</summary>
        public void HostCapture(PlayerAvatar t)
        {
            if (!Host || t == null) return;
            // Any tumble is stopped before the capture message goes out.
            if (t.tumble != null && t.tumble.isTumbling) t.tumble.TumbleSet(false, false, false);
            // Sent to all, but only the named player's client acts on it in OnCapture, teleporting
            // its own player.
            Send(new object[] { Capture, SemiFunc.PlayerGetSteamID(t) }, ToAll);
            _cooldownUntil = Time.time + 20f;
        }

        public void HostIgnoreWall(PlayerAvatar t, bool on)
        {
            if (!Host || t == null || t.tumble == null || _portal == null) return;
            // Includes colliders on inactive children and leaves triggers out.
            Collider[] cols = t.tumble.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
            _portal.IgnoreWallFor(t.tumble, cols, on);
        }

        /// <summary>Moves the victim's tumble body through the painting, keeping its velocity.</summary>
        public void HostCarryAcross(PlayerAvatar t)
        {
            if (!Host || t == null || t.tumble == null || !Site.Valid) return;
            PhysGrabObject grab = t.tumble.physGrabObject;
            Rigidbody rb = t.tumble.rb;
            // The velocities are captured before the teleport and restored after it, so the body
            // keeps moving as before.
            Vector3 v = rb.linearVelocity, w = rb.angularVelocity;
            // Shifts the body by Site.Offset, from the level side into the dimension.
            grab.Teleport(rb.position + Site.Offset, rb.rotation);
            rb.linearVelocity = v;
            rb.angularVelocity = w;
            // The named client then moves its own controller and camera in OnCarriedAcross.
            Send(new object[] { CarriedAcross, SemiFunc.PlayerGetSteamID(t) }, ToAll);
            _cooldownUntil = Time.time + 20f;
        }

        // ------------------------------------------------------------
        // Inside the dimension: players whose time ran out are marked
        // doomed by the host while they stay inside.
        // ------------------------------------------------------------

        private readonly List<string> _doomed = new List<string>();

        public PlayerAvatar HostNextDoomed()
        {
            // Returns the first eligible player in request order. Disguised players are skipped
            // but stay in the list.
            foreach (string id in _doomed)
            {
                PlayerAvatar pa = SemiFunc.PlayerAvatarGetFromSteamID(id);
                if (pa != null && !pa.isDisabled && !Guest.Disguise.Is(pa) && InDimension(pa.transform.position)) return pa;
            }
            return null;
        }

        private void HostDoomedCleanup()
        {
            // Drops players who are missing, disabled or no longer inside.
            _doomed.RemoveAll(id =>
            {
                PlayerAvatar pa = SemiFunc.PlayerAvatarGetFromSteamID(id);
                return pa == null || pa.isDisabled || !InDimension(pa.transform.position);
            });
        }

        /// <summary>Which wall of the dimension a point is nearest, as a direction to push it off of.</summary>
        public Vector3 NearestDimensionWallDir(Vector3 p)
        {
            EntityDimension d = EntityDimension.Instance;
            // Without a dimension, world forward is returned.
            if (d == null) return Vector3.forward;
            Vector3 l = d.transform.InverseTransformPoint(p);
            float hw = EntityDimension.Width / 2f, back = EntityDimension.Depth;
            // Smallest distance wins, measured against the shape:
            // 8 wide (-4..+4) and 15 long (0..back).
            float dx = l.x + hw, dxr = hw - l.x, dz = back - l.z;
            Vector3 normal = dx < dxr ? Vector3.left : Vector3.right;
            if (dz < Mathf.Min(dx, dxr)) normal = Vector3.forward;
            return d.transform.TransformDirection(normal);
        }

        public void HostSlamDamage(PlayerAvatar t, int damage, float delay)
        {
            if (!Host || t == null) return;
            // Damage is applied after the delay, and only if the player still exists and is not
            // disabled.
            StartCoroutine(SlamDamageRoutine(t, damage, delay));
        }

        private IEnumerator SlamDamageRoutine(PlayerAvatar t, int damage, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (t == null || t.isDisabled || t.playerHealth == null) yield break;
            t.playerHealth.HurtOther(damage, Vector3.zero, false, -1, false);
        }

        public void HostThrow(PlayerAvatar t, Vector3 velocity)
        {
            if (!Host || t == null || t.tumble == null) return;
            StartCoroutine(ThrowRoutine(t, velocity));
        }

        private IEnumerator ThrowRoutine(PlayerAvatar t, Vector3 velocity)
        {
            // The tumble is requested first. The velocity is set two physics steps later, so the
            // throw applies to the tumble body after the request.
            t.tumble.TumbleRequest(true, false);
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            if (t == null || t.tumble == null || t.tumble.rb == null) yield break;
            t.tumble.rb.linearVelocity = velocity;
            t.tumble.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
            // For about 2 s of physics steps, fall damage, tumble time and enemy hurt overrides
            // are refreshed each step.
            for (float i = 0f; i < 2f && t != null; i += Time.fixedDeltaTime)
            {
                t.FallDamageResetSet(0.3f);
                t.tumble.TumbleOverrideTime(0.6f);
                t.tumble.OverrideEnemyHurt(0.2f);
                yield return new WaitForFixedUpdate();
            }
        }

        // ------------------------------------------------------------
        // Everyone.
        // ------------------------------------------------------------

        private void OnEvent(EventData e)
        {
            // Payloads that are not an object array, or that are empty, are ignored.
            object[] d = e.CustomData as object[];
            if (d == null || d.Length == 0) return;
            // Messages arriving before assets load are dropped.
            if (!EntityAssets.EnsureLoaded()) return;

            switch ((byte)d[0])
            {
                case Sync:
                    // The origin is optional in the payload; when present, it is set before the
                    // rebuild so the dimension is built there.
                    if (d.Length > 6 && d[6] is float[] orig && orig.Length == 3)
                        EntityDimension.Origin = new Vector3(orig[0], orig[1], orig[2]);
                    OnSync((float[])d[1], (float[])d[2], (float[])d[3], (int[])d[4], (int)d[5]);
                    break;
                case OriginalMoved:
                    OnOriginalMoved((int)d[1]);
                    break;
                case Open:
                    if (_portal != null) _portal.SetOpenTarget((float)d[1]);
                    break;
                case AiState:
                {
                    // The host is the source of AI states, so it ignores this message.
                    if (Host || EntityAI.Current == null) break;
                    string target = (string)d[2];
                    EntityAI.Current.ApplyState((BState)(byte)d[1],
                        string.IsNullOrEmpty(target) ? null : target);
                    break;
                }
                case Capture:
                    OnCapture((string)d[1]);
                    break;
                case CarriedAcross:
                    OnCarriedAcross((string)d[1]);
                    break;
                case DoomRequest:
                    // Only the host records doomed players, each id once.
                    if (Host && !_doomed.Contains((string)d[1])) _doomed.Add((string)d[1]);
                    break;
                case CaptureRequest:
                    // The host turns a request into a Capture broadcast only if that player is
                    // still outside the dimension.
                    if (!Host) break;
                    PlayerAvatar pa = SemiFunc.PlayerAvatarGetFromSteamID((string)d[1]);
                    if (pa != null && !InDimension(pa.transform.position)) Send(new object[] { Capture, (string)d[1] }, ToAll);
                    break;
            }
        }

        private void OnSync(float[] pos, float[] nrm, float[] floors, int[] seeds, int original)
        {
            // A Sync replaces the whole gallery, so old paintings and cached art are discarded
            // first.
            foreach (EntityPainting p in _paintings)
                if (p != null) Destroy(p.gameObject);
            _paintings.Clear();
            PaintingArt.ClearCache();

            _seeds = seeds;
            // The painting count comes from the seeds array, and the original is given its special
            // art from the start.
            for (int i = 0; i < seeds.Length; i++)
            {
                Vector3 p = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
                Vector3 n = new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
                _paintings.Add(EntityPainting.Build(i, p, n, floors[i], PaintingArt.Get(seeds[i], i == original)));
            }

            _original = -1;
            SetOriginal(original);
        }

        private void OnOriginalMoved(int next)
        {
            // Out-of-range indices and the current original are ignored.
            if (next < 0 || next >= _paintings.Count || next == _original) return;

            // The old original reverts to its ordinary art for its seed.
            if (_original >= 0 && _original < _paintings.Count)
                _paintings[_original].SetTexture(PaintingArt.Get(_seeds[_original], false));
            SetOriginal(next);

            // The site has just been rebuilt for the new painting, so Site.Home is the new home
            // when the host teleports the enemy.
            if (Host)
            {
                // The enemy is moved to the new painting's home.
                EntityAI ai = EntityAI.Current;
                if (ai != null && ai.Enemy != null && ai.Parent != null && ai.Parent.Spawned)
                    ai.Enemy.EnemyTeleported(Site.Home);
            }
        }

        private void SetOriginal(int index)
        {
            // The old portal and site are cleared first. An out-of-range index leaves the director
            // with no original.
            _original = index;
            PortalGate.Remove(PortalOwner);
            _portal = null;
            Site = default;
            if (index < 0 || index >= _paintings.Count) return;

            EntityPainting p = _paintings[index];
            p.SetTexture(PaintingArt.Get(_seeds[index], true));

            // Points into the wall, and the dimension is built along it.
            Vector3 toward = -p.Normal;
            // The dimension's nav mesh is built for the enemy's own agent type.
            int agent = 0;
            EntityAI ai = EntityAI.Current;
            if (ai != null && ai.Enemy != null && ai.Enemy.NavMeshAgent != null && ai.Enemy.NavMeshAgent.Agent != null)
                agent = ai.Enemy.NavMeshAgent.Agent.agentTypeID;
            else if (EntityEnemy.AgentTypeId >= 0) agent = EntityEnemy.AgentTypeId;
            EntityDimension d = EntityDimension.Build(toward, LayerMask.NameToLayer("Default"), agent);
            // Tested with the same agent type the enemy walks with.
            var npf = new NavMeshQueryFilter { agentTypeID = agent, areaMask = NavMesh.AllAreas };
            DimensionNavOk = NavMesh.SamplePosition(d.Home, out _, 1f, npf)
                && NavMesh.SamplePosition(d.PlayerDrop, out _, 1f, npf);
            var info = new SiteInfo
            {
                Valid = true,
                A = p.BaseCenter, Dir = toward, B = d.B,
                FloorA = p.FloorY, FloorB = d.Floor,
                Home = d.Home, ExitInside = d.ExitInside, PlayerDrop = d.PlayerDrop,
            };
            info.Offset = info.B - info.A;
            // A standing point 1.3 m in front of the painting at floor height, snapped to nav mesh
            // when any lies within 1 m.
            Vector3 front = new Vector3(info.A.x, info.FloorA, info.A.z) - toward * 1.3f;
            if (NavMesh.SamplePosition(front, out NavMeshHit onStep, 1f, NavMesh.AllAreas)) front = onStep.position;
            info.Front = front;
            Site = info;
            // The window view comes from 1.25 m above the base and 0.15 m in front, looking out of
            // the wall and pitched 8° downward.
            d.SetWindowSource(info.A + Vector3.up * 1.25f - toward * 0.15f,
                Quaternion.LookRotation(-toward) * Quaternion.Euler(8f, 0, 0));

            var plan = new PortalPlan
            {
                A = info.A, Dir = toward, Width = EntityPainting.CanvasW, Height = EntityPainting.CanvasH, Roll = 0f,
                Pocket = false, B = info.B, FloorA = info.FloorA, FloorB = info.FloorB,
                Layer = LayerMask.NameToLayer("Default"), Painting = true, TubeDepth = 0.6f, OpenSpeed = 0.9f,
                Canvas = EntityPainting.CanvasMaterial(PaintingArt.Get(_seeds[index], true), EntityPainting.CanvasW, EntityPainting.CanvasH)
            };
            PortalGate.Create(PortalOwner, plan);
            PortalGate.TryGet(PortalOwner, out _portal);
            // The new portal starts shut. _openSent is reset so the host's next HostPaintingOpen
            // broadcasts a fresh target.
            _portal?.SetOpenTarget(0f);
            _openSent = -1f;
        }

        // ------------------------------------------------------------
        // Carrying someone across happens on the side that owns their movement.
        // ------------------------------------------------------------

        private void OnCarriedAcross(string id)
        {
            // Only the named player acts, and only while a site exists.
            if (id != LocalId || !Site.Valid) return;
            Camera cam = Camera.main;
            PlayerController pc = PlayerController.instance;
            if (cam == null || pc == null) return;
            if (InDimension(pc.transform.position)) return; // already came through under their own steam
            // The local player is moved by the same offset that the host applied to the tumble
            // body.
            PortalSystem.TeleportLocalPlayer(cam, Site.Offset);
        }

        private void OnCapture(string id)
        {
            if (id != LocalId) return;
            PlayerController pc = PlayerController.instance;
            PlayerAvatar pa = SemiFunc.PlayerAvatarLocal();
            Camera cam = Camera.main;
            if (pc == null || pa == null || cam == null || !Site.Valid) return;

            // Heights are measured from the avatar visuals when present, so the body lands 5 cm
            // above the drop point. Horizontal placement uses the controller position.
            float bodyY = pa.playerAvatarVisuals != null ? pa.playerAvatarVisuals.transform.position.y : pc.transform.position.y;
            Vector3 drop = Site.PlayerDrop;
            Vector3 delta = new Vector3(drop.x - pc.transform.position.x, drop.y + 0.05f - bodyY, drop.z - pc.transform.position.z);
            PortalSystem.TeleportLocalPlayer(cam, delta);
            // Velocity is zeroed and the aim is turned along -Site.Dir after the teleport.
            if (pc.rb != null) pc.rb.linearVelocity = Vector3.zero;
            if (CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(-Site.Dir), true);
        }

        // ------------------------------------------------------------
        // Doom time. Being inside the dimension fills a bar; looking at the
        // enemy doubles the fill speed. When the bar is full the host is
        // asked to mark the player doomed.
        // ------------------------------------------------------------

        private bool _wasInside;
        /// <summary>
        /// Fill level of the local doom bar, from 0 to 1.
        /// </summary>
        private float _progress;
        private float _nextDoomSend;
        /// <summary>
        /// Last lock state sent by HostPaintingOpen.
        /// </summary>
        private bool _lockedSent;

        private void LocalDimensionUpdate()
        {
            PlayerController pc = PlayerController.instance;
            PlayerAvatar pa = SemiFunc.PlayerAvatarLocal();
            if (pc == null || pa == null || LocalId == null) return;

            bool inside = !pa.isDisabled && InDimension(pc.transform.position);
            if (inside)
            {
                // The bar restarts each time the player enters.
                if (!_wasInside) _progress = 0f;
                EntityAI ai = EntityAI.Current;
                bool looking = false;
                Camera cam = Camera.main;
                // Looking at the enemy, with nothing in the way.
                if (ai != null && cam != null && ai.Parent != null && ai.Parent.Spawned)
                {
                    // The aim point is 2.1 m above the enemy's origin and must be within 32° of
                    // the camera's forward. The ray stops 0.8 m short, so the enemy's own
                    // colliders do not block it.
                    Vector3 to = ai.transform.position + Vector3.up * 2.1f - cam.transform.position;
                    looking = Vector3.Angle(cam.transform.forward, to) < 32f
                        && !Physics.Raycast(cam.transform.position, to.normalized, to.magnitude - 0.8f,
                            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
                }
                // Example: 30 s looking fills 0.5, and 30 s more not looking adds 0.25, giving
                // 0.75.
                float rate = (looking ? 2f : 1f) / 120f; // doubled rate fills in 60 s total
                _progress = Mathf.Min(1f, _progress + rate * Time.deltaTime);
                EntityOverlay.Get().Set(_progress, null);

                // While full and still inside, the request repeats every 1.5 s. The host keeps
                // each id once.
                if (_progress >= 1f && Time.time >= _nextDoomSend)
                {
                    _nextDoomSend = Time.time + 1.5f;
                    Send(new object[] { DoomRequest, LocalId }, ToHost);
                }
            }
            else if (_wasInside)
            {
                EntityOverlay.Get().Set(0f, null);
                _progress = 0f;
            }
            _wasInside = inside;
        }

        private float _nextPaintingLaugh;

        /// <summary>Every so often a painting near the local player laughs.</summary>
        private void AmbientLaughs()
        {
            // Rolls every 25 to 50 s, and only while paintings exist.
            if (Time.time < _nextPaintingLaugh || _paintings.Count == 0) return;
            _nextPaintingLaugh = Time.time + Random.Range(25f, 50f);
            PlayerController pc = PlayerController.instance;
            if (pc == null) return;
            // Picks one painting within 8 m of the local player, and the laugh plays only on this
            // peer.
            var near = _paintings.Where(p => p != null && Vector3.Distance(p.Center, pc.transform.position) < 8f).ToList();
            if (near.Count == 0) return;
            near[Random.Range(0, near.Count)].Audio.PlayOneShot(EntityAssets.Laugh(), 0.35f);
        }

        private void ClearAll()
        {
            // Resets local doom state, host doom state, portals, site, paintings and the per-level
            // enemy flag, then removes the dimension.
            EntityOverlay.Get().Set(0f, null);
            _wasInside = false;
            _progress = 0f;
            _doomed.Clear();
            _lockedSent = false;
            PortalGate.RemoveAll();
            _portal = null;
            Site = default;
            foreach (EntityPainting p in _paintings)
                if (p != null) Destroy(p.gameObject);
            _paintings.Clear();
            _original = -1;
            _enemySpawned = false;
            _enemy = null;
            EntityDimension.Remove();
        }
    }
}
