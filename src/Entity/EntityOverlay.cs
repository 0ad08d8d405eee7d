/*
 * Creates one overlay on first Get: a GameObject kept across scene loads with a screen-space
 * canvas, a vignette image, a tint image and a text band. Set then drives all three from a
 * progress clamped to 0..1 and a message. Get ends with Set(0, null), so a new overlay starts
 * invisible.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Pridedex.Entity;

// Full-screen darkness-falling effect: warm tint, corners eaten by a vignette,
// and a line of text fading in near the bottom as the dimension opens.
internal class EntityOverlay : MonoBehaviour
{
    static EntityOverlay _instance;
    Image _tint, _vignette;
    Text _text;

    public static EntityOverlay Get()
    {
        // Unity's null check also catches a destroyed overlay, which is then rebuilt.
        if (_instance != null) { return _instance; }
        var go = new GameObject("sch_EntityOverlay");
        // Surviving scene loads keeps the cached _instance valid.
        Object.DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 400;   // above the game's HUD
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _instance = go.AddComponent<EntityOverlay>();
        _instance._vignette = MakeImage(go.transform, Vignette());
        // Created after the vignette, so the tint draws over it; with no sprite the Image fills
        // its rectangle with its flat colour.
        _instance._tint = MakeImage(go.transform, null);

        var tgo = new GameObject("Text");
        tgo.transform.SetParent(go.transform, false);
        var t = tgo.AddComponent<Text>();
        // A failed font lookup is swallowed, so creation carries on without assigning a font.
        try { t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }
        t.fontSize = 34;
        t.alignment = TextAnchor.MiddleCenter;
        t.raycastTarget = false;
        var rt = t.rectTransform;
        // The text band spans the full width and runs from 12% to 22% of screen height.
        rt.anchorMin = new Vector2(0f, 0.12f); rt.anchorMax = new Vector2(1f, 0.22f);
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        _instance._text = t;
        _instance.Set(0f, null);
        return _instance;
    }

    static Image MakeImage(Transform parent, Texture2D tex)
    {
        var go = new GameObject("Image");
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.raycastTarget = false;
        if (tex != null) img.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        var rt = img.rectTransform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        return img;
    }

    // Radial vignette, transparent in the middle.
    static Texture2D Vignette()
    {
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            // Maps pixel centres to -1..1, so r is 1 at the edge midpoints and about 1.41 in the
            // corners.
            float dx = (x + 0.5f) / 128f * 2f - 1f, dy = (y + 0.5f) / 128f * 2f - 1f;
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            t.SetPixel(x, y, new Color(0, 0, 0, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1.15f, r))));
        }
        t.Apply();
        return t;
    }

    public void Set(float progress, string message)
    {
        float p = Mathf.Clamp01(progress);
        // Vignette alpha jumps from 0 to 0.55 as soon as p exceeds 0 and reaches 1 at p=1.
        _vignette.color = new Color(1, 1, 1, p > 0f ? 0.55f + 0.45f * p : 0f);
        // Tint alpha grows quadratically: p=0.5 gives about 0.09, p=1 gives 0.35.
        _tint.color = new Color(0.85f, 0.6f, 0.45f, 0.35f * p * p);
        _text.text = message ?? "";
        // A null or empty message hides the text through zero alpha.
        _text.color = new Color(0.95f, 0.8f, 0.7f, string.IsNullOrEmpty(message) ? 0f : 0.85f);
    }
}
