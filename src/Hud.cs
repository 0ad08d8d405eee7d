/*
 * Shows a brief centred notice on screen. Flash builds the overlay on its first call, sets the
 * text and a deadline 2.5 seconds ahead, and Update shows the text each frame only until that
 * deadline. The _built flag makes building happen once and stops Update from touching the text
 * before it exists. Instance is set in Awake, so callers can reach it only after the component has
 * woken.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Pridedex
{
    // ============================================================
    // HUD - plain-text toast display.
    //
    // Call Hud.Instance.Flash(msg) to show a notice for 2.5 seconds.
    // ============================================================
    internal class Hud : MonoBehaviour
    {
        public static Hud Instance { get; private set; }
        private Text _flash;
        private float _flashUntil;
        private bool _built;

        private void Awake() => Instance = this;

        private void Build()
        {
            if (_built) return;
            _built = true;

            GameObject canvasGo = new GameObject("sch_ui");
            // The canvas survives scene loads and is hidden from the hierarchy and not saved.
            UnityEngine.Object.DontDestroyOnLoad(canvasGo);
            canvasGo.hideFlags = HideFlags.HideAndDontSave;

            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;

            CanvasScaler scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);

            Font font = null;
            // If the built-in font lookup throws, the error is swallowed and the text keeps its
            // default font.
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch { }

            GameObject textGo = new GameObject("Text");
            textGo.transform.SetParent(canvasGo.transform, false);

            _flash = textGo.AddComponent<Text>();
            if (font != null) _flash.font = font;
            _flash.fontSize = 30;
            _flash.alignment = TextAnchor.MiddleCenter;
            _flash.raycastTarget = false;
            _flash.horizontalOverflow = HorizontalWrapMode.Overflow;
            _flash.verticalOverflow = VerticalWrapMode.Overflow;

            Outline outline = textGo.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.8f);
            outline.effectDistance = new Vector2(2, -2);

            RectTransform rt = _flash.rectTransform;
            // Pivot and both anchors sit at the horizontal centre, 30% up from the bottom of the
            // screen.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.3f);
            rt.sizeDelta = new Vector2(1400, 80);
        }

        public void Flash(string text)
        {
            Build();
            _flash.text = text;
            // With Time.time at 10 the text shows until 12.5. A later call replaces the text and
            // restarts the window.
            _flashUntil = Time.time + 2.5f;
        }

        private void Update()
        {
            if (_built) _flash.enabled = Time.time < _flashUntil;
        }
    }
}
