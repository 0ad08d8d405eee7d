/*
 * Tracks, per player, how far a held object sits across a portal from its grabber, and patches
 * grabbing so everything works in one space. When the local player crosses, the portal delta is
 * subtracted from that offset; when the object crosses, it is added for each grabber, so crossing
 * together cancels out. The patches shift the grab point for PhysGrabLogic, aim pickup casts
 * through portals, record the offset on a fresh grab, and redraw the beam. Each Set also sends the
 * new value to the other machines.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Pridedex.Portals
{
    // Positional-grab compensation for the moment an object passes through a portal.
    //
    // Through a portal the grab path is discontinuous - the player stands at A, the object at B.
    // Each grabber's offset across the portal is remembered (keyed by Steam ID) and shared with the
    // other machines. It is updated whenever the local player or a held object crosses, so the grab
    // logic and the grab beam can be shifted back into one consistent space.
    internal static class PortalGrab
    {
        /// <summary>
        /// Keyed by Steam ID. Apply drops offsets shorter than 0.01 m, so a missing entry and a
        /// zero offset both mean no link.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Links = new Dictionary<string, Vector3>();

        public static Vector3 Get(PlayerAvatar avatar)
        {
            if (avatar == null)
                return Vector3.zero;
            string id = SemiFunc.PlayerGetSteamID(avatar);
            return id != null && Links.TryGetValue(id, out Vector3 o) ? o : Vector3.zero;
        }

        public static bool Has(PlayerAvatar avatar) => Get(avatar).sqrMagnitude > 0.0001f;

        // Stores the link for this avatar and broadcasts it so other machines apply the same offset.
        public static void Set(PlayerAvatar avatar, Vector3 offset)
        {
            if (avatar == null)
                return;
            string id = SemiFunc.PlayerGetSteamID(avatar);
            if (id == null)
                return;
            // Tiny offsets become exactly zero, so the entry is removed here and the clear is what
            // gets sent.
            if (offset.sqrMagnitude < 0.0001f) offset = Vector3.zero;
            Apply(id, offset);
            Net.SendGrabLink(id, offset);
        }

        public static void Apply(string steamId, Vector3 offset)
        {
            // Changes only this machine's table; Set is the path that also sends the value.
            if (offset.sqrMagnitude < 0.0001f) Links.Remove(steamId);
            else Links[steamId] = offset;
        }

        public static void ClearAll() => Links.Clear();

        // ----- hooks --------------------------------------------------------------------------

        public static void OnLocalPlayerCrossed(Vector3 delta)
        {
            PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
            if (avatar == null || avatar.physGrabber == null || !avatar.physGrabber.grabbed ||
                avatar.physGrabber.grabbedPhysGrabObject == null)
                return;
            // Runs only while something is held. A link of (0,0,0) with a delta of (10,0,0)
            // becomes (-10,0,0), because the object now lies behind the player by that amount.
            Set(avatar, Get(avatar) - delta);
        }

        public static void OnObjectCrossed(PhysGrabObject p, Vector3 delta)
        {
            if (p == null || p.playerGrabbing == null)
                return;
            // If the player and the object cross the same portal, -delta and +delta cancel and Set
            // removes the link.
            foreach (PhysGrabber g in p.playerGrabbing)
                if (g != null && g.playerAvatar != null)
                    Set(g.playerAvatar, Get(g.playerAvatar) + delta);
        }

        // Steps a ray from `origin` through the nearest open portal within `maxDist` that nothing
        // blocks, and reports where it carries on and the offset it crossed.
        internal static bool TryThroughPortal(Vector3 origin, Vector3 dir, float maxDist,
            out Vector3 newOrigin, out Vector3 offset)
        {
            newOrigin = origin;
            offset = Vector3.zero;
            // Shrinks to each accepted distance, so only the nearest portal face wins.
            float best = maxDist;
            foreach (PortalGate g in PortalGate.All.Values)
            {
                if (g == null || g.OpenHeight < 0.05f)
                    continue;
                for (int side = 0; side < 2; side++)
                {
                    bool fromA = side == 0;
                    Vector3 plane = fromA ? g.A : g.B;
                    // Entering at A means moving along Dir and entering at B means moving against
                    // it. facing is the cosine between the ray and that way in, and rays grazing
                    // under 0.05 are skipped.
                    Vector3 n = fromA ? -g.Dir : g.Dir;
                    float facing = Vector3.Dot(dir, -n);
                    if (facing <= 0.05f)
                        continue;
                    // Distance along the ray to the plane: origin (0,0,0), dir = Dir = (0,0,1) and
                    // A = (0,0,3) give facing 1 and d = 3.
                    float d = Vector3.Dot(plane - origin, -n) / facing;
                    if (d <= 0f || d >= best)
                        continue;
                    Vector3 hit = origin + dir * d;
                    if (!g.InOpeningAt(hit, fromA, 0f))
                        continue;
                    // Stops 0.05 short of the plane so the portal face itself is not hit. Layer 2
                    // (Ignore Raycast) and triggers are left out of the test.
                    if (Physics.Raycast(origin, dir, d - 0.05f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                        continue;
                    best = d;
                    offset = fromA ? g.Offset : -g.Offset;
                    // Starts 0.02 past the far plane so the continued cast begins clear of it.
                    newOrigin = hit + offset + dir * 0.02f;
                }
            }
            return offset != Vector3.zero;
        }
    }

    // While a grab link is active, the local grabber's grab point is shifted back by the link for
    // the duration of PhysGrabLogic, so the grabbed object sees a point on its own side of the
    // portal. Afterwards the point is restored and the puller position is carried across by the link.
    [HarmonyPatch(typeof(PhysGrabber), "PhysGrabLogic")]
    internal static class PortalGrabLogicPatch
    {
        /// <summary>
        /// Shared by the Prefix and Postfix of one call. _shifted is reset first, so a prefix that
        /// returns early leaves nothing for the postfix to undo.
        /// </summary>
        private static Vector3 _shift;
        private static bool _shifted;

        [HarmonyPrefix]
        private static void Prefix(PhysGrabber __instance)
        {
            _shifted = false;
            if (!__instance.isLocal)
                return;
            Vector3 shift = PortalGrab.Get(__instance.playerAvatar);
            if (shift == Vector3.zero)
                return;
            // The grab broke or the object is gone: stop compensating.
            if (!__instance.grabbed || __instance.grabbedPhysGrabObject == null)
            {
                // Clears the link here and on the other machines through Set.
                PortalGrab.Set(__instance.playerAvatar, Vector3.zero);
                return;
            }
            if (__instance.physGrabPoint != null)
            {
                _shift = -shift;
                __instance.physGrabPoint.position += _shift;
                _shifted = true;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(PhysGrabber __instance)
        {
            if (_shifted && __instance.physGrabPoint != null)
                __instance.physGrabPoint.position -= _shift;
            _shifted = false;

            if (!__instance.isLocal || !__instance.grabbed)
                return;
            Vector3 link = PortalGrab.Get(__instance.playerAvatar);
            if (link != Vector3.zero)
                __instance.physGrabPointPullerPosition += link;
        }
    }

    // Mouse pickup checks cast from this avatar's own view. When that view passes through an open
    // portal, cast from the matching point on the far side instead. On a fresh grab, remember the
    // portal's offset as the grab link.
    [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
    internal static class PortalGrabRayPatch
    {
        private static Transform _moved;
        private static Vector3 _original;
        private static bool _wasGrabbed;

        [HarmonyPrefix]
        private static void Prefix(PhysGrabber __instance, bool _grab)
        {
            _moved = null;
            // Recorded before the cast so Postfix can tell that this call started a grab.
            _wasGrabbed = __instance.grabbed;
            // Acts only on pickup attempts with free hands while at least one portal exists.
            if (!_grab || __instance.grabbed || PortalGate.All.Count == 0)
                return;
            Transform ov = __instance.playerAvatar != null && __instance.playerAvatar.localCamera != null
                ? __instance.playerAvatar.localCamera.GetOverrideTransform()
                : null;
            if (ov == null)
                return;
            if (!PortalGrab.TryThroughPortal(ov.position, ov.forward, __instance.grabRange,
                    out Vector3 testPosition, out _))
                return;
            _moved = ov;
            _original = ov.position;
            // The view transform is moved only for the duration of RayCheck; Postfix restores it
            // from _original.
            ov.position = testPosition;
        }

        [HarmonyPostfix]
        private static void Postfix(PhysGrabber __instance)
        {
            if (_moved == null)
                return;
            _moved.position = _original;

            if (!_wasGrabbed && __instance.grabbed)
            {
                // The offset is recomputed from the restored position because Prefix discarded it;
                // a miss yields zero, which clears the link.
                PortalGrab.TryThroughPortal(_original, _moved.forward, __instance.grabRange,
                    out Vector3 _, out Vector3 offset);
                PortalGrab.Set(__instance.playerAvatar, offset);
            }
            _moved = null;
        }
    }

    // PhysGrabBeam draws a straight line from PhysGrabPointOrigin to PhysGrabPoint. While a grab
    // link is active, redraw it to the grab point shifted back by the link.
    [HarmonyPatch(typeof(PhysGrabBeam), "LateUpdate")]
    internal static class PortalGrabBeamPatch
    {
        /// <summary>
        /// Reused from frame to frame and reallocated only when the point count changes.
        /// </summary>
        private static Vector3[] _buffer = new Vector3[0];

        [HarmonyPostfix]
        private static void Postfix(PhysGrabBeam __instance)
        {
            LineRenderer lr = __instance.lineRenderer;
            if (lr == null || !lr.enabled || __instance.PhysGrabPoint == null || __instance.PhysGrabPointOrigin == null)
                return;
            Vector3 shift = PortalGrab.Get(__instance.playerAvatar);
            if (shift == Vector3.zero)
                return;

            // At least two points, so the line always has both ends.
            int n = Mathf.Max(2, lr.positionCount);
            if (_buffer.Length != n)
                _buffer = new Vector3[n];
            Vector3 from = __instance.PhysGrabPointOrigin.position;
            Vector3 to = __instance.PhysGrabPoint.position - shift;
            // Evenly spaced points on a straight line ending at the shifted grab point; with n = 5
            // the fractions are 0, 0.25, 0.5, 0.75 and 1.
            for (int i = 0; i < n; ++i)
                _buffer[i] = Vector3.Lerp(from, to, i / (float)(n - 1));
            lr.positionCount = n;
            lr.SetPositions(_buffer);
        }
    }
}
