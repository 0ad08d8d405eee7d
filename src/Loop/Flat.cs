/*
 * Builds flat-colour materials and puts them on renderers, drawing a shared black Standard
 * material first when that shader exists.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Pridedex.Loop;

/// One flat, unlit colour drawn over an opaque black base.
internal static class Flat
{
    static Material _depth;
    public static Material Make(Color tint)
    {
        // Returns null when none of the three shaders is found, and Apply then leaves the renderer
        // alone.
        var shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
        if (shader == null) return null;
        var m = new Material(shader) { name = "sch_f", color = tint, renderQueue = 3000 };
        // Source One with destination Zero writes the tint without blending. Depth write, a
        // LessEqual test, no culling and a -1 bias let it draw over the black pass on the same
        // surface.
        m.SetInt("_SrcBlend", 1); m.SetInt("_DstBlend", 0); m.SetInt("_ZWrite", 1);
        m.SetInt("_ZTest", (int)CompareFunction.LessEqual); m.SetInt("_Cull", 0);
        m.SetFloat("_ZBias", -1f);
        return m;
    }

    /// Opaque black base material drawn beneath the flat colour
    static Material Depth()
    {
        if (_depth != null) return _depth;
        var shader = Shader.Find("Standard");
        if (shader == null) return null;
        _depth = new Material(shader) { name = "sch_z", color = Color.black };
        _depth.SetFloat("_Glossiness", 0f);
        _depth.SetFloat("_Metallic", 0f);
        return _depth;
    }

    public static void Apply(Renderer r, Material colour)
    {
        if (colour == null) return;
        var depth = Depth();
        r.sharedMaterials = depth != null ? new[] { depth, colour } : new[] { colour };
    }
}
