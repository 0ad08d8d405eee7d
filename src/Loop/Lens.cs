/*
 * Show, called with the player's size, adds or updates this effect on the main camera.
 * OnRenderImage then draws the frame as a grid of quads whose texture coordinates are pulled
 * toward the centre, magnifying the middle. The component is added only once strength exceeds
 * 0.001 and is disabled below that.
 */
using UnityEngine;

namespace Pridedex.Loop;

/// Bends the main camera's image toward its centre, more strongly the smaller the player is.
internal class Lens : MonoBehaviour
{
    float _k;
    Material _material;
    /// <summary>
    /// Strength is the log of size over the log of Field.PlayerMin, raised to 0.65: size 0.01 gives
    /// 0.5^0.65 ≈ 0.64, and PlayerMin gives 1.
    /// </summary>
    static float Strength(float size) => size < 0.999f
        ? Mathf.Pow(Mathf.Clamp01(Mathf.Log(size) / Mathf.Log(Field.PlayerMin)), 0.65f) : 0f;

    public static void Show(float size)
    {
        var cam = Camera.main;
        if (cam == null) return;
        float k = Atoms.Inside ? 0f : Strength(size);
        var lens = cam.GetComponent<Lens>();
        if (lens == null)
        {
            if (k <= 0.001f) return;
            lens = cam.gameObject.AddComponent<Lens>();
        }
        lens._k = k;
        lens.enabled = k > 0.001f;
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (_material == null)
        {
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader != null) _material = new Material(shader);
        }
        if (_k <= 0.001f || _material == null) { Graphics.Blit(source, destination); return; }

        // The frame is copied to a clamped temporary texture so it can be read while drawing into
        // destination.
        var copy = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.RGB111110Float);
        copy.wrapMode = TextureWrapMode.Clamp;
        Graphics.Blit(source, copy);
        var previous = RenderTexture.active;
        RenderTexture.active = destination;
        GL.Clear(true, true, Color.black);
        _material.mainTexture = copy;
        _material.SetPass(0);
        GL.PushMatrix();
        GL.LoadOrtho();
        float aspect = (float)source.width / Mathf.Max(1, source.height);
        GL.Begin(GL.QUADS);
        GL.Color(Color.white);
        const int columns = 48, rows = 28;
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < columns; x++)
            {
                Corner(x / (float)columns, y / (float)rows, aspect);
                Corner(x / (float)columns, (y + 1) / (float)rows, aspect);
                Corner((x + 1) / (float)columns, (y + 1) / (float)rows, aspect);
                Corner((x + 1) / (float)columns, y / (float)rows, aspect);
            }
        GL.End();
        GL.PopMatrix();
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(copy);
    }

    void Corner(float u, float v, float aspect)
    {
        var p = new Vector2((u - .5f) * aspect, v - .5f);
        float half = new Vector2(.5f * aspect, .5f).sqrMagnitude;
        // r is 0 at the centre and 1 at the corners; x is scaled by aspect so the distance stays
        // round.
        float r = p.sqrMagnitude / half;
        float scale = 1f - .56f * _k;
        // At k = 1 the centre samples at 0.44 of its offset, about 2.3× zoom, while the corners
        // stay unchanged.
        float s = scale + (1f - scale) * r;
        GL.TexCoord2(.5f + p.x * s / aspect, .5f + p.y * s);
        GL.Vertex3(u, v, 0f);
    }
}
