/*
 * Post-processes the camera image once K exceeds 0.001: the frame is copied, drawn as a zoomed
 * quad with nine larger, fainter, jittering echoes, and a tinted white overlay fades in as K nears
 * one. With K near zero or no shader, the frame passes through unchanged.
 */
using UnityEngine;

namespace Pridedex.Loop;

/// Full-screen zoom-and-echo pass that ends in a tinted white flash as K
/// approaches one.
internal class Burst : MonoBehaviour
{
    public float K;
    private Material _material;

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (_material == null)
        {
            // The material is created on first render from a built-in sprite or UI shader; if
            // neither is found, the effect stays off.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader != null) _material = new Material(shader);
        }
        if (K <= 0.001f || _material == null)
        {
            Graphics.Blit(source, destination);
            return;
        }

        var snapshot = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.RGB111110Float);
        // Clamp keeps edge samples from blending with the opposite side of the frame.
        snapshot.wrapMode = TextureWrapMode.Clamp;
        Graphics.Blit(source, snapshot);
        var previous = RenderTexture.active;
        RenderTexture.active = destination;
        GL.Clear(true, true, Color.black);
        GL.PushMatrix();
        GL.LoadOrtho();

        // Zoom grows with K squared: K 0.5 gives a quad 2.75 screens wide, and K 1 gives 8.
        var zoom = 1f + K * K * 7f;
        var drift = K * K * 0.012f;
        var offset = new Vector2(Mathf.Sin(Time.time * 71f), Mathf.Cos(Time.time * 53f)) * drift;
        Layer(snapshot, zoom, 1f, offset);
        for (var i = 1; i <= 9; i++)
            Layer(snapshot, zoom * (1f + i * 0.11f * K), 0.38f * K * (1f - i / 11f), -offset * i * 0.4f);

        // The flash begins at K 0.55 and reaches full strength at K 1.
        var flash = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, K));
        if (flash > 0f) Layer(Texture2D.whiteTexture, 1f, flash, Vector2.zero, new Color(0.93f, 0.88f, 1f));

        GL.PopMatrix();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(snapshot);
    }

    private void Layer(Texture texture, float zoom, float alpha, Vector2 offset, Color? tint = null)
    {
        _material.mainTexture = texture;
        _material.SetPass(0);
        var c = tint ?? Color.white; c.a = alpha;
        // GL.LoadOrtho maps the screen to 0..1, so the quad is centred at 0.5 with half-size h and
        // shifted by offset.
        var h = 0.5f * zoom;
        GL.Begin(GL.QUADS);
        GL.Color(c);
        GL.TexCoord2(0, 0); GL.Vertex3(0.5f - h + offset.x, 0.5f - h + offset.y, 0f);
        GL.TexCoord2(0, 1); GL.Vertex3(0.5f - h + offset.x, 0.5f + h + offset.y, 0f);
        GL.TexCoord2(1, 1); GL.Vertex3(0.5f + h + offset.x, 0.5f + h + offset.y, 0f);
        GL.TexCoord2(1, 0); GL.Vertex3(0.5f + h + offset.x, 0.5f - h + offset.y, 0f);
        GL.End();
    }
}
