/*
 * Builds small white textures with alpha in code, caches each one in a static field on first use,
 * and draws them with GUI.DrawTexture tinted through GUI.color. Stars and sparkles come from
 * MakeStar, which supersamples a star polygon using the even-odd test in Inside. The two dots come
 * from a distance-to-centre formula. Each drawing helper saves GUI.color and restores it
 * afterwards. Several helpers multiply in the caller's alpha, and several draw only during Repaint
 * events.
 */
using UnityEngine;

namespace VCC.UI;

/// <summary>
/// Procedural drawing. Textures are built once on first use and handed to GUI.DrawTexture.
/// </summary>
public static class Glyphs
{
    private static Texture2D _star, _sparkle, _softDot, _dot;

    /// <summary>
    /// Star has five points with an inner radius of 0.42 of the outer; the sparkle has four sharper
    /// points at 0.22.
    /// </summary>
    private static Texture2D Star => _star ?? (_star = MakeStar(5, 0.42f));
    private static Texture2D Sparkle => _sparkle ?? (_sparkle = MakeStar(4, 0.22f));

    public static Texture2D SparkleTexture => Sparkle;

    /// <summary>A soft round dot. Cached.</summary>
    public static Texture2D SoftDot
    {
        get
        {
            if (_softDot != null) { return _softDot; }
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            _softDot = t;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps the pixel centre to -1..1 on each axis, so d is the distance from the
                    // centre with the rim circle at 1.
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is (1 - d) squared: 1 at the centre, 0.25 halfway out, and 0 at the
                    // rim and beyond.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
                }
            }
            t.Apply();
            return t;
        }
    }

    /// <summary>A hard round dot. Cached.</summary>
    public static Texture2D Dot
    {
        get
        {
            if (_dot != null) { return _dot; }
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            _dot = t;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // The radius is 32 pixels, so (1 - d) * 32 is roughly the distance inside the
                    // rim in pixels. Alpha reaches 1 one pixel in, which gives a hard edge with a
                    // one pixel ramp.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * n / 2f)));
                }
            }
            t.Apply();
            return t;
        }
    }

    public static readonly Color StarGold = new Color(1f, 0.80f, 0.20f);
    public static readonly Color ShinyPink = new Color(1f, 0.62f, 0.96f);
    public static readonly Color XpBlue = new Color(0.45f, 0.70f, 1f);

    public static void DrawStar(Rect r, Color c) => DrawTinted(r, Star, c);
    public static void DrawSparkle(Rect r, Color c) => DrawTinted(r, Sparkle, c);

    /// <summary>Returns the width actually drawn (stars are tightly spaced).</summary>
    public static float Stars(float x, float y, float size, int n, Color? color = null)
    {
        for (int i = 0; i < n; i++)
        {
            DrawStar(new Rect(x + i * (size + 1f), y, size, size), color ?? StarGold);
        }
        // Each star takes size + 1 pixels. For example, 3 stars at size 13 return 42, which
        // includes the trailing gap.
        return n <= 0 ? 0f : n * (size + 1f);
    }

    public static void Bar(Rect r, float fill, Color color)
    {
        Color old = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.55f);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = color;
        // The fill is inset 1 pixel and its width scales with fill clamped to 0..1. A fill of 0.5
        // on a 102 wide bar fills 50 pixels.
        GUI.DrawTexture(new Rect(r.x + 1, r.y + 1, Mathf.Max(0f, (r.width - 2f) * Mathf.Clamp01(fill)), r.height - 2f),
            Texture2D.whiteTexture);
        GUI.color = old;
    }

    public static void DrawLock(Rect r, Color c)
    {
        if (Event.current.type != EventType.Repaint) { return; }
        Color old = GUI.color;
        // The shackle is 18 percent of the width thick, but at least 1.5 pixels. The body is the
        // lower 55 percent, and the shackle spans the middle 60 percent.
        float t = Mathf.Max(1.5f, r.width * 0.18f);
        float bodyH = r.height * 0.55f;
        Rect body = new Rect(r.x, r.yMax - bodyH, r.width, bodyH);
        float sx = r.x + r.width * 0.20f, sw = r.width * 0.60f, top = r.y;

        // A dark outline one pixel larger is drawn first, then the coloured shackle and body, then
        // a dark keyhole slot over them.
        GUI.color = new Color(0f, 0f, 0f, 0.6f * old.a);
        GUI.DrawTexture(new Rect(body.x - 1, body.y - 1, body.width + 2, body.height + 2), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(sx - 1, top - 1, sw + 2, t + 2), Texture2D.whiteTexture);
        GUI.color = new Color(c.r, c.g, c.b, c.a * old.a);
        GUI.DrawTexture(new Rect(sx, top, t, body.y - top), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(sx + sw - t, top, t, body.y - top), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(sx, top, sw, t), Texture2D.whiteTexture);
        GUI.DrawTexture(body, Texture2D.whiteTexture);
        GUI.color = new Color(0f, 0f, 0f, 0.7f * old.a);
        GUI.DrawTexture(new Rect(body.center.x - t * 0.5f, body.y + body.height * 0.30f, t, body.height * 0.4f), Texture2D.whiteTexture);
        GUI.color = old;
    }

    public static void Check(Rect r, bool on)
    {
        if (Event.current.type != EventType.Repaint) { return; }
        Color old = GUI.color;
        GUI.color = new Color(0.95f, 0.75f, 0.45f, old.a);
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = new Color(0.08f, 0.05f, 0.03f, old.a);
        GUI.DrawTexture(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), Texture2D.whiteTexture);
        if (on)
        {
            GUI.color = new Color(1f, 0.63f, 0.24f, old.a);
            GUI.DrawTexture(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), Texture2D.whiteTexture);
        }
        GUI.color = old;
    }

    public static Color HealthColor(float frac)
    {
        // The bounds are exclusive: 0.5 gives amber and 0.25 gives red.
        if (frac > 0.5f) { return new Color(0.45f, 0.85f, 0.35f); }
        if (frac > 0.25f) { return new Color(0.95f, 0.75f, 0.25f); }
        return new Color(0.95f, 0.35f, 0.30f);
    }

    private static void DrawTinted(Rect r, Texture2D t, Color c)
    {
        if (Event.current.type != EventType.Repaint) { return; }
        Color old = GUI.color;
        // Multiplying by the caller's alpha lets a fading panel fade these glyphs too.
        GUI.color = new Color(c.r, c.g, c.b, c.a * old.a);
        GUI.DrawTexture(r, t);
        GUI.color = old;
    }

    /// <summary>
    /// Stars rasterised with 4×4 supersampling per pixel on a 48px texture.
    /// </summary>
    private static Texture2D MakeStar(int points, float inner)
    {
        const int N = 48, K = 4;
        Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Vector2[] poly = new Vector2[points * 2];
        for (int i = 0; i < poly.Length; i++)
        {
            // Vertices alternate between outer tips at radius 0.5 and inner corners, π/points
            // apart starting at angle π/2. That gives 2 × points vertices inside the unit square.
            float ang = Mathf.PI * 0.5f + i * Mathf.PI / points;
            float rad = (i % 2 == 0) ? 0.5f : 0.5f * inner;
            poly[i] = new Vector2(0.5f + Mathf.Cos(ang) * rad, 0.5f + Mathf.Sin(ang) * rad);
        }
        for (int py = 0; py < N; py++)
        {
            for (int px = 0; px < N; px++)
            {
                int hit = 0;
                for (int sy = 0; sy < K; sy++)
                {
                    for (int sx = 0; sx < K; sx++)
                    {
                        // Sample positions are in 0..1 texture space at the centres of a 4 by 4
                        // grid within the pixel.
                        Vector2 p = new Vector2((px + (sx + 0.5f) / K) / N, (py + (sy + 0.5f) / K) / N);
                        if (Inside(poly, p)) { hit++; }
                    }
                }
                // Alpha is the covered fraction; for example, 12 of 16 samples inside gives 0.75.
                t.SetPixel(px, py, new Color(1f, 1f, 1f, hit / (float)(K * K)));
            }
        }
        t.Apply();
        return t;
    }

    private static bool Inside(Vector2[] poly, Vector2 p)
    {
        bool inside = false;
        // Even-odd rule: a ray cast to the right from p flips inside once for each polygon edge it
        // crosses.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // The straddle test also skips horizontal edges, so the division never has a zero
            // denominator.
            if (poly[i].y > p.y != poly[j].y > p.y &&
                p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
            {
                inside = !inside;
            }
        }
        return inside;
    }
}
