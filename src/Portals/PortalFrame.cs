/*
 * Builds a solid frame of box colliders with no renderers around a portal opening. Its local space
 * has the opening's base as origin, z pointing into the opening and y up the seam. Build creates
 * two jambs, a sill, an optional back wall and a top box. SetOpenHeight then resizes the top so it
 * fills the opening from the open height upward.
 */
using UnityEngine;

namespace Pridedex.Portals;

/// <summary>
/// A solid frame around the opening: two jambs, a sill, an optional back wall and a
/// top that comes down to the current open height.
/// </summary>
internal class PortalFrame : MonoBehaviour
{
    /// <summary>
    /// Thickness of the jambs, and also how far the sill and back wall reach past the opening on
    /// each side.
    /// </summary>
    private const float Side = 0.6f;

    private float _w, _h, _depth;
    private Transform _top;

    public static PortalFrame Build(Transform parent, Vector3 planeBase, Vector3 into, Vector3 seamUp,
        float width, float height, float depth, bool backstop, int layer)
    {
        GameObject o = new GameObject("PortalFrame") { layer = layer };
        // World space, so the parent's transform does not move or squash the boxes.
        o.transform.SetParent(parent, true);
        o.transform.SetPositionAndRotation(planeBase, Quaternion.LookRotation(into, seamUp));
        PortalFrame f = o.AddComponent<PortalFrame>();
        f._w = width; f._h = height; f._depth = depth;

        float hw = width * 0.5f;
        // Jambs are height + 0.3 tall and centred 0.15 above half height, so they run from the
        // base to 0.3 above the opening.
        f.Box("JambL", new Vector3(-hw - Side * 0.5f, height * 0.5f + 0.15f, depth * 0.5f),
              new Vector3(Side, height + 0.3f, depth), layer);
        f.Box("JambR", new Vector3(+hw + Side * 0.5f, height * 0.5f + 0.15f, depth * 0.5f),
              new Vector3(Side, height + 0.3f, depth), layer);
        f.Box("Bottom", new Vector3(0f, -0.15f, depth * 0.5f),
              new Vector3(width + Side * 2f, 0.3f, depth), layer);

        f._top = f.Box("Top", Vector3.zero, Vector3.one, layer);
        // Sizes the top as fully closed. The -1 starting value below ensures this first call is
        // not skipped.
        f.SetOpenHeight(0f);

        if (backstop)
            f.Box("Back", new Vector3(0f, height * 0.5f, depth + 0.15f),
                  new Vector3(width + Side * 2f, height + Side, 0.3f), layer);

        return f;
    }

    /// <summary>
    /// Each box has only a collider, with no mesh or renderer.
    /// </summary>
    private Transform Box(string name, Vector3 localPos, Vector3 size, int layer)
    {
        GameObject o = new GameObject(name) { layer = layer };
        o.transform.SetParent(transform, false);
        o.transform.localPosition = localPos;
        o.transform.localScale = size;
        o.AddComponent<BoxCollider>();
        return o.transform;
    }

    public void SetOpenHeight(float openHeight)
    {
        // Changes under 3 mm are skipped.
        if (Mathf.Abs(openHeight - _lastOpenHeight) < 0.003f) return;
        _lastOpenHeight = openHeight;
        float from = Mathf.Clamp(openHeight, 0f, _h);
        float to = _h + 0.3f;
        // The top spans from the clamped open height to 0.3 above the opening. With height 2 and
        // open height 0.5 it is centred at 1.4 and is 1.8 tall. Fully open leaves a 0.3 lintel,
        // and the 0.01 minimum keeps the scale above zero.
        _top.localPosition = new Vector3(0f, (from + to) * 0.5f, _depth * 0.5f);
        _top.localScale = new Vector3(_w + Side * 2f, Mathf.Max(0.01f, to - from), _depth);
    }

    private float _lastOpenHeight = -1f;
}
