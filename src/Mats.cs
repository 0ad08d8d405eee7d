/*
 * Builds tinted materials for bodies, eyes, pupils, glows, auras and smoke, plus small primitives
 * without colliders to carry them. The body, eye and pupil builders copy templates taken from
 * players' health components. If no template exists yet, they fall back to a Standard material.
 * Aura and smoke each keep one cached base material and clone it. Every material handed out is a
 * new one, so tinting one never changes another, and only properties the shader actually has are
 * written.
 */
using UnityEngine;

namespace Pridedex;

/// <summary>
/// The game's own animal avatars use Hurtable/Hurtable Fade, which has a built in
/// rim light and a hurt flash, so a cloned avatar keeps both. Materials are cloned
/// from a live player avatar because PhotonView replays them by name to everyone else;
/// only colours are written, never textures, keywords or ReplaceTo.
/// </summary>
internal static class Mats
{
    private static Material _body, _eye, _pupil, _aura, _smoke;
    private static Shader _fade;
    /// <summary>
    /// Ensures the fade shader is looked up only once. Templates, by contrast, are searched for
    /// again on each call until all three are found.
    /// </summary>
    private static bool _searched;

    private static readonly int AlbedoColor = Shader.PropertyToID("_AlbedoColor");
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int ColorProp = Shader.PropertyToID("_Color");
    private static readonly int FresnelColor = Shader.PropertyToID("_FresnelColor");
    private static readonly int FresnelAmount = Shader.PropertyToID("_FresnelAmount");
    private static readonly int FresnelEmission = Shader.PropertyToID("_FresnelEmission");
    private static readonly int FresnelPower = Shader.PropertyToID("_FresnelPower");
    private static readonly int FresnelScale = Shader.PropertyToID("_FresnelScale");
    private static readonly int FresnelBias = Shader.PropertyToID("_FresnelBias");
    private static readonly int AlbedoTexture = Shader.PropertyToID("_AlbedoTexture");
    private static readonly int EmissionTexture = Shader.PropertyToID("_EmissionTexture");
    private static readonly int Metallic = Shader.PropertyToID("_Metallic");
    private static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
    internal static readonly int ColorOverlay = Shader.PropertyToID("_ColorOverlay");
    internal static readonly int ColorOverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");

    private static void FindTemplates()
    {
        if (!_searched)
        {
            _searched = true;
            _fade = Shader.Find("Hurtable/Hurtable Fade") ?? Shader.Find("Hurtable/Hurtable Transparent");
        }
        // Once all three templates are cached, the player scan is skipped. A template still
        // missing stays null and is looked for on the next call.
        if (_body != null && _eye != null && _pupil != null) return;

        foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
        {
            PlayerHealth h = p != null ? p.playerHealth : null;
            if (h == null) continue;
            if (_body == null && h.bodyMaterial != null) _body = h.bodyMaterial;
            if (_eye == null && h.eyeMaterial != null) _eye = h.eyeMaterial;
            if (_pupil == null && h.pupilMaterial != null) _pupil = h.pupilMaterial;
        }
    }

    /// <summary>
    /// Returns null when even Standard cannot be found, and every builder then returns null as
    /// well.
    /// </summary>
    private static Material Fallback()
    {
        Shader s = Shader.Find("Standard");
        return s != null ? new Material(s) : null;
    }

    /// <summary>
    /// The HasProperty guard lets the same calls work on the game's shaders and on the Standard
    /// fallback, which lacks most of these properties.
    /// </summary>
    private static void Set(Material m, int id, Color c) { if (m.HasProperty(id)) m.SetColor(id, c); }
    private static void Set(Material m, int id, float f) { if (m.HasProperty(id)) m.SetFloat(id, f); }

    public static Material Body(Color albedo, float alpha, Color rim,
        float glow = 0.05f, float rimStrength = 0.9f)
    {
        FindTemplates();
        // Only see-through bodies get the fade shader. Alpha 0.5 goes through it at render queue
        // 3000, while alpha 1 stays an opaque clone of the body template.
        bool hurtable = alpha < 0.99f && _fade != null;
        Material m = hurtable ? (_body != null ? new Material(_body) { shader = _fade } : new Material(_fade)) : null;
        if (m != null) m.renderQueue = 3000;
        else m = _body != null ? new Material(_body) : Fallback();
        if (m == null) return null;
        m.name = "sch_mat";
        // Hurtable's fake reflection and patterns are sampled textures, and a texture
        // that is null samples as error.
        if (m.HasProperty(AlbedoTexture)) m.SetTexture(AlbedoTexture, Texture2D.whiteTexture);
        if (m.HasProperty(EmissionTexture)) m.SetTexture(EmissionTexture, Texture2D.whiteTexture);
        Set(m, FresnelBias, 0f);
        // Alpha is stored both in the albedo colour and in a white _Color, and SetAlpha later
        // keeps the two in step.
        Set(m, AlbedoColor, new Color(albedo.r, albedo.g, albedo.b, alpha));
        Set(m, ColorProp, new Color(1f, 1f, 1f, alpha));
        m.EnableKeyword("_EMISSION");
        // Emission is the albedo scaled by glow. The default 0.05 barely lights the body, while
        // Glow's 1.2 makes it brighter than its own colour.
        Set(m, EmissionColor, albedo * glow);
        Set(m, FresnelColor, rim);
        Set(m, FresnelAmount, rimStrength);
        Set(m, FresnelEmission, rimStrength);
        Set(m, FresnelPower, 2.4f);
        Set(m, FresnelScale, 3.5f);
        Set(m, Metallic, 0.45f);
        Set(m, Smoothness, 0.45f);
        // Setting the overlay amount to zero stops any overlay colour copied from the template
        // from showing.
        Set(m, ColorOverlayAmount, 0f);
        return m;
    }

    /// <summary>
    /// The fade shader keeps its clone's render queue but writes the colour,
    /// so setting alpha afterwards is enough.
    /// </summary>
    public static float GetAlpha(Material m) =>
        m != null && m.HasProperty(AlbedoColor) ? m.GetColor(AlbedoColor).a : 1f;

    /// <summary>
    /// Null materials and shaders without _AlbedoColor are ignored. Otherwise only alpha changes
    /// and the RGB is kept.
    /// </summary>
    public static void SetAlpha(Material m, float alpha)
    {
        if (m == null || !m.HasProperty(AlbedoColor)) return;
        Color c = m.GetColor(AlbedoColor);
        c.a = alpha;
        m.SetColor(AlbedoColor, c);
        if (m.HasProperty(ColorProp)) m.SetColor(ColorProp, new Color(1f, 1f, 1f, alpha));
    }

    // Entity bodies. The colour is _AlbedoColor and _Color: it writes both.
    public static Material Body(Color albedo, float glow)
    {
        // Opaque, with a rim at 30% of the albedo and a rim strength of 0.2.
        return Body(albedo, 1f, albedo * 0.3f, glow, 0.2f);
    }

    /// <summary>Small objects made of light, not coloured mass. The runner and what it takes.</summary>
    public static Material Glow(Color color, float glow = 1.2f)
    {
        // The rim uses the same colour at strength 0.4, so the edges glow in the same hue.
        return Body(color, 1f, color, glow, 0.4f);
    }

    public static Material Eye(Color tint)
    {
        FindTemplates();
        Material m = _eye != null ? new Material(_eye) : Fallback();
        if (m == null) return null;
        Set(m, AlbedoColor, tint);
        Set(m, ColorProp, Color.white);
        // Eye emission is 5% of the tint. Unlike Body and Pupil, this builder does not enable the
        // _EMISSION keyword.
        Set(m, EmissionColor, tint * 0.05f);
        Set(m, ColorOverlayAmount, 0f);
        return m;
    }

    public static Material Pupil(Color glow)
    {
        FindTemplates();
        Material m = _pupil != null ? new Material(_pupil) : Fallback();
        if (m == null) return null;
        m.EnableKeyword("_EMISSION");
        Set(m, AlbedoColor, glow);
        Set(m, ColorProp, Color.white);
        // Emission at 2.2 times the colour makes pupils brighter than their albedo.
        Set(m, EmissionColor, glow * 2.2f);
        Set(m, ColorOverlayAmount, 0f);
        return m;
    }

    public static Material Aura(Color color)
    {
        // The base material is built once, from the first shader found. If no shader is found,
        // nothing is cached and the next call searches again.
        if (_aura == null)
        {
            // "Particles/Additive" is ambiguous (REPOLib also registers one) and Find
            // logs an error when it cannot choose; the legacy name is unambiguous.
            Shader s = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Particles/Additive")
                    ?? Shader.Find("Semiwork/Particles Unlit No Fog")
                    ?? Shader.Find("Sprites/Default")
                    ?? Shader.Find("UI/Default");
            if (s == null) return null;
            _aura = new Material(s) { renderQueue = 3100 };
        }
        // Each call clones the base so colours don't carry over between calls. _TintColor is also
        // set for particle shaders that read it instead of the main colour.
        Material m = new Material(_aura) { color = color };
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", color);
        return m;
    }

    public static Material Smoke()
    {
        if (_smoke == null)
        {
            Shader s = Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply")
                    ?? Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (s == null) return null;
            _smoke = new Material(s) { renderQueue = 3050 };
        }
        // Cached the same way as Aura, at render queue 3050. The clone is returned without any
        // colour set.
        return new Material(_smoke);
    }

    internal static Transform Part(Transform parent, PrimitiveType type, Vector3 pos,
        Vector3 scale, Material mat, Vector3? euler = null)
    {
        GameObject o = GameObject.CreatePrimitive(type);
        // DestroyImmediate removes the collider within this call, so the part never blocks
        // anything or gets hit, even for a single frame.
        Object.DestroyImmediate(o.GetComponent<Collider>());
        o.name = type.ToString();
        // Passing false keeps pos and scale as local values under the parent.
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = scale;
        if (euler.HasValue) o.transform.localEulerAngles = euler.Value;
        MeshRenderer r = o.GetComponent<MeshRenderer>();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Without a material, the primitive keeps its default one.
        if (mat != null) r.sharedMaterial = mat;
        return o.transform;
    }
}
