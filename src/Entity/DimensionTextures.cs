/*
 * Builds three 256x256 textures on first access of each property and caches them in static fields.
 * Each generator walks every pixel, picks a base colour from integer patterns, then layers
 * Perlin-noise masks, sets alpha to 1 and uploads with Apply.
 */
using UnityEngine;

namespace Pridedex.Entity;

// Procedural, tileable dungeon textures.
internal static class DimensionTextures
{
    static Texture2D _wall, _planks, _ceil;

    /// <summary>
    /// Unity's overloaded null check also treats a destroyed texture as missing, so it is rebuilt.
    /// </summary>
    public static Texture2D Wallpaper => _wall != null ? _wall : (_wall = MakeWallpaper());
    public static Texture2D Planks => _planks != null ? _planks : (_planks = MakePlanks());
    public static Texture2D Ceiling => _ceil != null ? _ceil : (_ceil = MakeCeiling());

    static Texture2D New()
    {
        // Mipmaps are on, so thin details must be a few pixels wide to survive at a distance.
        var t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Point;    // keeps the pixel look
        return t;
    }

    // Coherent noise in [0,1].
    static float N(float x, float y, float s) => Mathf.PerlinNoise(x * s, y * s);

    static Texture2D MakeWallpaper()
    {
        var t = New();
        var a = new Color(0.25f, 0.20f, 0.12f);   // dark nicotine wallpaper
        var b = new Color(0.19f, 0.15f, 0.09f);
        var plaster = new Color(0.36f, 0.33f, 0.27f); // yellowed plaster behind/under peeling bits
        for (int y = 0; y < 256; y++)
        for (int x = 0; x < 256; x++)
        {
            // big faded floral brush repeat (not technical stripes)
            var c = ((x / 16) % 2 == 0) ? a : b;
            // Manhattan distance from the centre of each 32-pixel cell; below 6 gives a small
            // reddish diamond, e.g. x=18,y=14 gives 2+2=4.
            int r1 = Mathf.Abs(x % 32 - 16), r2 = Mathf.Abs(y % 32 - 16);
            if (r1 + r2 < 6) c = Color.Lerp(c, new Color(0.30f, 0.12f, 0.10f), 0.5f);

            // damp patches
            float dmp = N(x, y * 0.4f, 0.03f);
            // Weight grows from 0 at 0.58 to about 0.92 when noise reaches 1.
            if (dmp > 0.58f) c = Color.Lerp(c, new Color(0.08f, 0.07f, 0.03f), (dmp - 0.58f) * 2.2f);

            // peeled strips: torn rectangles of wall showing through, with crumbling edges
            float peel = N(x + 300, y + 100, 0.025f);
            // Order matters: above 0.68 the pixel becomes plaster, and the band from 0.645 to 0.68
            // darkens into a torn edge around it.
            if (peel > 0.68f) c = plaster * (0.9f + N(x, y, 0.3f) * 0.2f);
            else if (peel > 0.645f) c = Color.Lerp(c, Color.black, 0.6f);
            // pinholes pepper the wallpaper
            if ((x * 7 + y * 3) % 97 == 0 && N(x, y, 0.05f) > 0.5f) c *= 0.4f;

            // Final brightness jitter scales colour by 0.8 to 1.1.
            c *= 0.8f + N(x, y, 0.2f) * 0.3f;
            // The multiplications above also scale alpha, so it is reset to opaque.
            c.a = 1f;
            t.SetPixel(x, y, c);
        }
        t.Apply();
        return t;
    }

    static Texture2D MakePlanks()
    {
        var t = New();
        for (int y = 0; y < 256; y++)
        for (int x = 0; x < 256; x++)
        {
            int board = x / 32;
            // (board*37)%11 lies in 0..10, so shade spans 0.75 to about 1.08; board 1 gives
            // 37%11=4, shade about 0.88.
            float shade = 0.75f + ((board * 37) % 11) / 30f;               // each board a different dark tone
            var c = new Color(0.20f, 0.12f, 0.07f) * shade;
            if (x % 32 < 2) c = new Color(0.03f, 0.02f, 0.01f);            // the gaps between boards, thick enough to survive mipmaps
            // Seams repeat every 128 rows, and the board*71 offset shifts them per board so
            // neighbouring ends do not line up.
            if ((y + board * 71) % 128 < 2) c = new Color(0.04f, 0.025f, 0.015f); // end seams between planks
            // The y coordinate is scaled 15 times more than x, so the noise changes much faster
            // vertically.
            c *= 0.75f + N(x * 0.2f, y * 3f, 0.08f) * 0.4f;               // heavy grain
            float dmp = N(x + 50, y + 80, 0.02f);
            // Stain weight tops out at 0.72 when noise is 1.
            if (dmp > 0.6f) c = Color.Lerp(c, new Color(0.12f, 0.01f, 0.01f), (dmp - 0.6f) * 1.8f); // dark stains
            c.a = 1f;
            t.SetPixel(x, y, c);
        }
        t.Apply();
        return t;
    }

    static Texture2D MakeCeiling()
    {
        var t = New();
        for (int y = 0; y < 256; y++)
        for (int x = 0; x < 256; x++)
        {
            // damp yellow acoustic tiles, grid-free grain
            var c = new Color(0.22f, 0.21f, 0.19f) * (0.75f + N(x, y, 0.08f) * 0.35f);
            float w = N(x + 9, y + 3, 0.02f);                              // water stains
            // Stain weight rises from 0 at 0.55 to 0.9 at noise 1.
            if (w > 0.55f) c = Color.Lerp(c, new Color(0.12f, 0.10f, 0.05f), (w - 0.55f) * 2f);
            c.a = 1f;
            t.SetPixel(x, y, c);
        }
        t.Apply();
        return t;
    }
}
