/*
 * Tracks one rigidbody's feet between calls to Hold. It lifts the feet back onto a ledge they
 * slipped below, and returns the body to its last grounded spot after a long fall into empty
 * space. Forget clears the previous feet position, so the next Hold skips the ledge check.
 */
using UnityEngine;

namespace Pridedex.Loop;

internal class Floor
{
    public static int Mask => LayerMask.GetMask("Default", "PlayerOnlyCollision", "NavmeshOnly");
    public void Forget() => _has = false;

    /// Feet that just slid along a step's small face come back up onto its top collider
    public void Hold(Rigidbody rb, float below)
    {
        if (rb == null || rb.isKinematic) { _has = false; return; }
        var feet = rb.position + Vector3.down * below;
        int mask = LayerMask.GetMask("Default");
        // Runs only when the feet moved less than 4 units since the last call and did not rise.
        if (_has && (feet - _last).sqrMagnitude < 16f && feet.y <= _last.y + 0.001f)
        {
            // Example: last.y 1.0 and feet.y 0.98 give a ray from 1.15 down 0.17, keeping the
            // highest upward-facing surface without a rigidbody.
            float top = _last.y + 0.15f;
            var lifted = new Vector3(feet.x, top, feet.z);
            float floor = float.MinValue;
            foreach (var h in Physics.RaycastAll(lifted, Vector3.down, top - feet.y, mask, QueryTriggerInteraction.Ignore))
                if (h.normal.y > 0.7f && h.rigidbody == null && h.point.y > floor) floor = h.point.y;
            if (floor > feet.y + 0.00002f) feet = Lift(rb, feet, floor);
        }
        // remember the last grounded spot; after a long fall with nothing below, go back there
        if (Physics.Raycast(feet + Vector3.up * 0.05f, Vector3.down, out var hit, 0.2f, mask, QueryTriggerInteraction.Ignore)
            && hit.normal.y > 0.7f)
        { _safe = rb.position; _hasSafe = true; }
        else if (_hasSafe && feet.y < _safe.y - 6f
            && !Physics.Raycast(feet, Vector3.down, 40f, mask, QueryTriggerInteraction.Ignore))
        { rb.position = _safe + Vector3.up * 0.1f; rb.linearVelocity = Vector3.zero; feet = rb.position + Vector3.down * below; }
        _last = feet;
        _has = true;
    }

    /// Raise a rigidbody so its feet sit on a floor; returns the new feet position.
    public static Vector3 Lift(Rigidbody rb, Vector3 feet, float floor)
    {
        rb.position += Vector3.up * (floor - feet.y);
        var v = rb.linearVelocity;
        // Downward speed is cleared so the body does not sink straight back.
        if (v.y < 0f) { v.y = 0f; rb.linearVelocity = v; }
        feet.y = floor;
        return feet;
    }

    private Vector3 _last, _safe;
    private bool _has, _hasSafe;
}
