using Deadeye.Domain;

namespace Deadeye.GameData;

/// <summary>
/// Bakes a per-part look onto an item's diffuse and MPM textures. A part map binds
/// every texel to its part; parts left original keep their pixels untouched.
///
/// A part's style combines:
///  · a finish (Chrome, Brushed, Blued, …) that drives the material: roughness,
///    metal and how much of the surface's own shading survives;
///  · a colour, or one of the finish's default hues;
///  · a pattern tiled over the cell with a chosen SCALE and ROTATION — or an
///    image: pattern file tiled the same way;
///  · or an effect sampled at the surface's 3D position (Spectrum, Void, Nebula,
///    Oil slick, Damascus, and neon looks); scale and rotation apply.
///
/// The texture's luminance against its part's mean keeps highlights, grooves and
/// dent shadows on the new colour instead of painting over them.
/// </summary>
public static class SkinBaker
{
    /// <summary>
    /// The noise lattice wraps every 32 cells on each axis. At Fbm3's base frequency of 4, effects
    /// repeat every 8 units of position.
    /// </summary>
    private const int Lattice = 32;
    /// <summary>Generated pattern/finish tiles are this many pixels across.</summary>
    public const int PatternSize = 512;

    /// <summary>True for the built-in effect styles.</summary>
    public static bool IsEffect(string? id) => id != null && Effects.Any(e => e.Id == id);

    /// <summary>
    /// Roughness and Metal of -1 mean the finish has no material, so the MPM is left as is.
    /// DetailKeep is the share of the luminance ratio that survives.
    /// </summary>
    private sealed record FinishSpec(double Roughness, double Metal, double DetailKeep);
    private static FinishSpec Spec(SkinFinish f) => f switch
    {
        //                          roughness metal detailKeep
        SkinFinish.Matte =>      new(0.86,     0,    0.55),
        SkinFinish.Satin =>      new(0.55,     0,    0.60),
        SkinFinish.Gloss =>      new(0.16,     0,    0.50),
        SkinFinish.Metallic =>   new(0.32,     0.65, 0.50),
        SkinFinish.Brushed =>    new(0.40,     1.00, 0.50),
        SkinFinish.Chrome =>     new(0.05,     1.00, 0.35),
        SkinFinish.Blued =>      new(0.28,     1.00, 0.50),
        SkinFinish.Walnut =>     new(0.50,     0,    0.35),
        SkinFinish.Carbon =>     new(0.28,     0,    0.30),
        SkinFinish.Leather =>    new(0.72,     0,    0.45),
        SkinFinish.Candy =>      new(0.06,     0.6,  0.40),
        SkinFinish.Pearl =>      new(0.14,     0.3,  0.40),
        SkinFinish.HighGloss =>  new(0.015,    0,    0.45),
        SkinFinish.Neon =>       new(0.28,     0,    0.25),
        _ => new(-1, -1, 1),
    };

    /// <summary>The finish's default hue where it has one; null keeps the
    /// item's own hue.</summary>
    public static string? DefaultColor(SkinFinish f) => f switch
    {
        SkinFinish.Walnut => "#5A3A22",
        SkinFinish.Carbon => "#1E2023",
        SkinFinish.Blued => "#27303D",
        SkinFinish.Chrome => "#D8DCE0",
        SkinFinish.Leather => "#3A2A20",
        SkinFinish.Candy => "#B0102A",
        SkinFinish.Pearl => "#EDE6DA",
        SkinFinish.Neon => "#39FF14",
        _ => null,
    };

    /// <summary>Size of one pattern/effect tile across a cell: ATVs use a
    /// smaller tile than other items.</summary>
    public static double TileSpan(SkinKind kind) => kind == SkinKind.Atv ? 0.16 : 0.30;

    /// <summary>Bakes every part's style; returns the baked diffuse and,
    /// when <paramref name="mpm"/> is given, its MPM. Parts using effects
    /// sample the model's surface, passed as three floats per part-map cell.</summary>
    public static (DecodedImage dif, DecodedImage? mpm) Bake(SkinKind kind,
        IReadOnlyList<SkinPartInfo> parts, byte[] partMap, int mapSize,
        DecodedImage dif, DecodedImage? mpm, SkinRecipe recipe,
        DecodedImage? replacement = null, Func<string, DecodedImage?>? images = null,
        float[]? positions = null)
    {
        int w = dif.Width, h = dif.Height;
        // A replacement diffuse is scaled to the texture's size; without one the
        // texture itself is the source.
        var src = replacement != null && (replacement.Width != w || replacement.Height != h)
            ? Scale(replacement, w, h)
            : replacement ?? dif;
        var outDif = new byte[w * h * 4];
        // Copying the whole buffer keeps unmapped texels and original parts unchanged and carries
        // alpha over. It requires src.Bgra to hold w*h*4 bytes.
        Buffer.BlockCopy(src.Bgra, 0, outDif, 0, outDif.Length);
        byte[]? outMpm = mpm?.Bgra is { } m ? (byte[])m.Clone() : null;

        // Every part's style, with its colour and finish.
        var styles = parts.Select(p => recipe.StyleOf(p.Key)).ToArray();
        // With nothing to bake, the copies are returned as they are, so a replacement diffuse
        // still comes back scaled.
        if (styles.All(s => s.IsOriginal))
            return (new DecodedImage(w, h, outDif), outMpm == null ? null : new DecodedImage(mpm!.Width, mpm.Height, outMpm));
        var lum = new double[parts.Count];
        var count = new long[parts.Count];
        // The mean is estimated from every second texel in each direction, a quarter of the
        // pixels, which is enough for an average.
        for (int y = 0; y < h; y += 2)
            for (int x = 0; x < w; x += 2)
            {
                int t = MapIndex(x, y, w, h, mapSize);
                byte p = partMap[t];
                if (p >= parts.Count) continue;
                int i = (y * w + x) * 4;
                lum[p] += Lum(src.Bgra[i + 2], src.Bgra[i + 1], src.Bgra[i]);
                count[p]++;
            }
        // The mean is floored at 8 so that a near-black part cannot inflate the luminance ratio. A
        // part with no sampled texels gets 128.
        var mean = lum.Select((s, k) => count[k] > 0 ? Math.Max(8, s / count[k]) : 128).ToArray();
        var span = TileSpan(kind);

        // Prepared once per part before the parallel pass, so tiles are built and images loaded
        // outside it.
        var prepared = styles.Select(s => Prepare(s, span, images)).ToArray();

        // The surface point under a part-map cell; where none was measured the
        // cell's UV stands in, on a flat plane.
        (float X, float Y, float Z) Position(int index, double u, double v) =>
            positions != null && index * 3 + 2 < positions.Length && !float.IsNaN(positions[index * 3])
                ? (positions[index * 3], positions[index * 3 + 1], positions[index * 3 + 2])
                : (0f, (float)(v - 0.5), (float)(u - 0.5));

        // Each row writes only its own bytes of outDif. prepared, mean and src are only read here.
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int t = MapIndex(x, y, w, h, mapSize);
                byte part = partMap[t];
                if (part >= parts.Count) continue;
                var pr = prepared[part];
                if (pr.Original) continue;
                int i = (y * w + x) * 4;
                double r = src.Bgra[i + 2], g = src.Bgra[i + 1], b = src.Bgra[i];
                // The luminance ratio carries the texture's shading. With a part mean of 100 and a
                // texel luminance of 150, f is 1.5. The clamp to 0.25..2.5 stops specks and deep
                // shadows from blowing out.
                double f = Math.Clamp(Lum(r, g, b) / mean[part], 0.25, 2.5);
                // Only the DetailKeep share of the shading survives. With f = 1.5 and Keep = 0.5,
                // keep is 1.25; with Keep = 1 the full ratio is kept.
                double keep = 1 + (f - 1) * pr.Keep;
                double u = (x + 0.5) / w, v = (y + 0.5) / h;

                // Colour: effects sample the item's surface (world position);
                // patterns and images sample the cell at their chosen scale and
                // rotation; otherwise the colour replaces the shade, or the
                // shade is flattened to the part's mean.
                double nr, ng, nb;
                if (pr.Effect != null)
                {
                    // t indexes the part-map cell; positions holds three floats per cell, with NaN
                    // marking cells that were not measured.
                    var pos = Position(t, u, v);
                    (nr, ng, nb) = pr.EffectColor(pos.X, pos.Y, pos.Z);
                }
                else if (pr.Pattern != null || pr.Image != null)
                {
                    (nr, ng, nb) = pr.SamplePattern(u, v);
                }
                else if (pr.Color is { } c)
                {
                    (nr, ng, nb) = c;
                }
                else { nr = r / f; ng = g / f; nb = b / f; }

                (nr, ng, nb) = pr.FinishColor(nr, ng, nb);
                // Finish marking: walnut grain, carbon weave, brushed streaks and
                // the like are layered over the texture's own shading.
                double mod = pr.FinishMod(u, v, x, y);
                // Only B, G and R are written; alpha keeps the source's byte.
                outDif[i + 2] = Clamp(nr * keep * mod);
                outDif[i + 1] = Clamp(ng * keep * mod);
                outDif[i] = Clamp(nb * keep * mod);
            }
        });

        // MPM: roughness in G (raised where the finish marking darkens), metal
        // in B. Effect parts without a finish of their own take the effect's
        // material; parts whose finish has no material keep the original MPM.
        if (outMpm != null)
        {
            int mw = mpm!.Width, mh = mpm.Height;
            Parallel.For(0, mh, my =>
            {
                for (int mx = 0; mx < mw; mx++)
                {
                    // The MPM can differ in size from the diffuse. Each MPM texel is mapped to a
                    // diffuse pixel to find its part, and Min keeps rounding inside the image.
                    int x = Math.Min(w - 1, mx * w / mw), y = Math.Min(h - 1, my * h / mh);
                    int t = MapIndex(x, y, w, h, mapSize);
                    byte part = partMap[t];
                    if (part >= parts.Count) continue;
                    var pr = prepared[part];
                    // A negative roughness means neither the finish nor an effect supplies a
                    // material. Such texels, and every texel of an original part, keep the source
                    // MPM unchanged.
                    if (pr.Original || pr.Roughness < 0) continue;
                    double u = (mx + 0.5) / mw, v = (my + 0.5) / mh;
                    double mod = pr.FinishMod(u, v, mx, my);
                    double rough = pr.Roughness, metal = pr.Metal;
                    // An effect's own material applies only under the Original finish; any other
                    // finish keeps its table values.
                    if (pr.Effect != null && pr.Finish == SkinFinish.Original)
                    {
                        var pos = Position(t, u, v);
                        (rough, metal) = pr.EffectMaterial(pos.X, pos.Y, pos.Z);
                    }
                    int o = (my * mw + mx) * 4;
                    // Roughness is scaled by (2 - mod), so a finish marking that darkens the
                    // colour also roughens it. For example, Walnut at 0.50 with mod 0.9 gives
                    // 0.55, written as 140. Only G and B are written; R and A keep the source
                    // MPM's bytes.
                    outMpm[o + 1] = Clamp(255 * Math.Clamp(rough * (2 - mod), 0.01, 1));
                    outMpm[o] = Clamp(255 * metal);
                }
            });
        }
        return (new DecodedImage(w, h, outDif), outMpm == null ? null : new DecodedImage(mpm!.Width, mpm.Height, outMpm));
    }

    /// <summary>True when any part uses an effect style; those sample the
    /// model's surface positions.</summary>
    public static bool UsesEffects(SkinRecipe recipe) => recipe.Parts.Values.Any(s => IsEffect(s.Pattern));

    private static int MapIndex(int x, int y, int w, int h, int mapSize)
    {
        // Pixel coordinates are scaled onto the square part map, in long arithmetic so x * mapSize
        // cannot overflow. partMap must hold mapSize² entries.
        int mx = w == mapSize ? x : (int)((long)x * mapSize / w);
        int my = h == mapSize ? y : (int)((long)y * mapSize / h);
        return my * mapSize + mx;
    }

    private static double Lum(double r, double g, double b) => 0.299 * r + 0.587 * g + 0.114 * b;

    private static byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so negatives are shifted up. For example, Wrap(-1,
    /// 512) is 511.
    /// </summary>
    private static int Wrap(int i, int n)
    {
        i %= n;
        return i >= 0 ? i : i + n;
    }

    // ── per-part preparation ───────────────────────────────────────────────

    private sealed class Prepared
    {
        public bool Original;
        /// <summary>Null = no colour given, or it was unreadable.</summary>
        public (double R, double G, double B)? Color;
        public SkinFinish Finish;
        public double Sin; public double Cos = 1;
        public double Keep = 1;
        /// <summary>
        /// -1 is the sentinel for leaving the MPM untouched.
        /// </summary>
        public double Roughness = -1;
        public double Metal = -1;
        public float[]? Pattern;
        public (double R, double G, double B)[] Palette = Array.Empty<(double R, double G, double B)>();
        public DecodedImage? Image;
        public SkinEffect? Effect;
        /// <summary>Size of the pattern tile across the cell.</summary>
        public double Span = 0.30;
        /// <summary>The style's pattern scale — multiplies Span.</summary>
        public double Scale = 1;
        /// <summary>
        /// Rotation is about the cell centre (0.5, 0.5). Cos defaults to 1, so an unprepared part
        /// is unrotated.
        /// </summary>
        public (double U, double V) Rotate(double u, double v) => ((u - 0.5) * Cos - (v - 0.5) * Sin + 0.5,
                                                                   (u - 0.5) * Sin + (v - 0.5) * Cos + 0.5);

        public (double R, double G, double B) SamplePattern(double u, double v)
        {
            var (a, b) = Rotate(u, v);
            if (Image is { } im)
            {
                // Pattern images keep their own aspect ratio: a wide skull
                // stays a skull instead of being stretched to a square, and
                // wraps at its natural repeat length along each axis.
                double ia = (double)im.Height / im.Width;
                // The u repeat is Span and the v repeat is Span times height/width, which keeps
                // the image's aspect. A 512×256 image at Span 0.3 repeats every 0.3 in u and every
                // 0.15 in v.
                int px = Wrap((int)Math.Floor(a / Span * im.Width), im.Width);
                int py = Wrap((int)Math.Floor(b / (Span * ia) * im.Height), im.Height);
                int o = (py * im.Width + px) * 4;
                return (im.Bgra[o + 2], im.Bgra[o + 1], im.Bgra[o]);
            }
            int qx = Wrap((int)Math.Floor(a / Span * PatternSize), PatternSize);
            int qy = Wrap((int)Math.Floor(b / Span * PatternSize), PatternSize);
            // Tiles hold palette indices 0..3 stored as floats, so every palette needs four
            // entries. This branch runs only with a pattern, because the image case returns first.
            return Palette[(int)Pattern![qy * PatternSize + qx]];
        }

        /// <summary>Per-pixel finish marking: leather's hide, walnut's grain and
        /// rings, brushed streaks, carbon's weave, a fine grain on metallic,
        /// candy and pearl — a multiplier layered over the item's shading, so
        /// the finish overlays the texture instead of a flat colour grade.</summary>
        public double FinishMod(double u, double v, int x, int y)
        {
            // 1.0 for unstructured finishes (their whole point is being flat).
            bool structured = Finish is SkinFinish.Walnut or SkinFinish.Carbon or SkinFinish.Brushed
                           or SkinFinish.Leather or SkinFinish.Metallic or SkinFinish.Candy or SkinFinish.Pearl;
            if (!structured) return 1;
            var (a, b) = Rotate(u, v);
            double span = Finish == SkinFinish.Carbon ? Span * 0.12   // dense fabric weave
                        : Finish == SkinFinish.Metallic ? Span * 0.08 // tight anodised grain
                        : Finish is SkinFinish.Candy or SkinFinish.Pearl ? Span * 0.05
                        : Finish == SkinFinish.Leather ? Span * 0.25  // hide
                        : Span * 0.8;                                 // coarser grain
            int px = Wrap((int)Math.Floor(a / span * PatternSize), PatternSize);
            int py = Wrap((int)Math.Floor(b / span * PatternSize), PatternSize);
            // Candy and Pearl reuse the Metallic grain tile at their own finer span.
            float t = FinishTile(Finish is SkinFinish.Candy or SkinFinish.Pearl
                                 ? SkinFinish.Metallic : Finish)[py * PatternSize + px];
            // The tile is already signed around 1; pearl halves it.
            return Finish == SkinFinish.Pearl ? 1 + (t - 1) * 0.5 : t;
        }

        public (double R, double G, double B) FinishColor(double r, double g, double b)
        {
            switch (Finish)
            {
                case SkinFinish.Candy:  // lift chroma for a saturated, glossy-candy pop
                {
                    double l = Lum(r, g, b);
                    // Each channel moves 1.3× away from luminance, then the result is dimmed by
                    // 0.86. A grey input stays grey, at 86%.
                    return (Math.Max(0, l + (r - l) * 1.30) * 0.86,
                            Math.Max(0, l + (g - l) * 1.30) * 0.86,
                            Math.Max(0, l + (b - l) * 1.30) * 0.86);
                }
                case SkinFinish.Pearl:  // lift towards near-white while keeping the hue
                    // Each channel moves 35% toward white. For example, 0 becomes 89.25 and 200
                    // becomes 219.25.
                    return (r + (255 - r) * 0.35, g + (255 - g) * 0.35, b + (255 - b) * 0.35);
                case SkinFinish.Neon:  // saturate toward the brightest channel so the hue POPS
                {
                    double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
                    // A channel spread under 12 has no usable hue, so a fixed green is returned,
                    // the same as Neon's default colour.
                    if (mx - mn < 12) return (57, 255, 20);  // near-greyscale item → classic neon green
                    // The channel range is stretched so the lowest channel becomes 0 and the
                    // highest 255. The spread is at least 12 here, so Max only guards the
                    // arithmetic.
                    double gain = 255.0 / Math.Max(1, mx - mn);
                    double sr = (r - mn) * gain, sg = (g - mn) * gain, sb = (b - mn) * gain;
                    // Each channel then moves 12% toward white. For example, (100,50,30) stretches
                    // to (255,72.9,0) and ends at (255,94.7,30.6).
                    double lift = 0.12;  // slight pull toward white keeps midtones bright, not muddy
                    return (sr + (255 - sr) * lift, sg + (255 - sg) * lift, sb + (255 - sb) * lift);
                }
                default: return (r, g, b);
            }
        }

        /// <summary>
        /// At rotation 0, Along is z. At 90° it becomes y.
        /// </summary>
        private (double X, double Y) Dir => (Sin, Cos);
        /// <summary>Position along the effect's direction: the Y/Z plane turned
        /// by the style's rotation.</summary>
        private double Along(float y, float z) => y * Dir.X + z * Dir.Y;

        /// <summary>An effect's colour for one surface point, at its world position.</summary>
        public (double R, double G, double B) EffectColor(float x, float y, float z)
        {
            double s = Scale;
            // Thin glowing lines, <freq> per unit, fading out within <width> of each.
            static double Line(double d, double freq, double width)
            {
                // dist is the distance to the nearest line, in periods. With freq 14 and width
                // 0.13, lines fall every 1/14 unit and fade to zero 0.13 of a period away.
                double c = d * freq;
                double dist = Math.Abs(c - Math.Round(c));
                return Math.Pow(Math.Max(0, 1 - dist / width), 2);
            }
            switch (Effect!.Id)
            {
                case "spectrum":  // the whole rainbow, repeated along the length
                {
                    // Hue follows position along the item, so the rainbow repeats every 1/s units.
                    // Noise jitters it by at most ±0.04 of a cycle.
                    double t = Along(y, z) * s + 0.5 + (Fbm3(x * 3, y * 3, z * 3) - 0.5) * 0.08;
                    return Hsv(t * 360, 0.82, 0.96);
                }
                case "void":  // liquid black with a faint violet sheen (tinted by your colour)
                {
                    double n = Fbm3(x * 3 * s + 11, y * 3 * s, z * 3 * s);
                    double a = SmoothStep(0.52, 0.82, n);
                    var (r, g, b) = Color ?? (120.0, 64, 255);
                    return (6 + r * 0.36 * a, 6 + g * 0.36 * a, 9 + b * 0.36 * a);
                }
                case "nebula":  // space: purple/pink/blue clouds with pinpoint stars
                {
                    double n = Fbm3(x * 2.4 * s, y * 2.4 * s, z * 2.4 * s);
                    double m = Fbm3(x * 2.4 * s + 37, y * 2.4 * s + 11, z * 2.4 * s + 5);
                    var (r, g, b) = (10.0, 6.0, 26.0);
                    (r, g, b) = Mix((r, g, b), (70, 32, 150), SmoothStep(0.38, 0.62, n));
                    (r, g, b) = Mix((r, g, b), (215, 55, 150), SmoothStep(0.56, 0.78, n) * 0.85);
                    (r, g, b) = Mix((r, g, b), (40, 160, 220), SmoothStep(0.55, 0.8, m) * 0.7);
                    // One hash per cell 1/(260·s) units across. About 0.4% of cells become bright
                    // stars and about 1.1% faint ones.
                    float star = Hash3((int)Math.Floor(x * 260 * s), (int)Math.Floor(y * 260 * s), (int)Math.Floor(z * 260 * s), 991);
                    if (star > 0.996) (r, g, b) = Mix((r, g, b), (255, 250, 240), 0.9);
                    else if (star > 0.985) (r, g, b) = Mix((r, g, b), (200, 210, 255), 0.35);
                    return (r, g, b);
                }
                case "oilslick":  // anodised metal shot through with the whole rainbow
                {
                    var (r, g, b) = Hsv((Fbm3(x * 2 * s, y * 2 * s, z * 2 * s) * 2.2 + Along(y, z) * 0.6) * 360, 0.62, 0.78);
                    double shade = 0.55 + 0.45 * Fbm3(x * 5 * s + 3, y * 5 * s, z * 5 * s);
                    return (r * shade, g * shade, b * shade);
                }
                case "damascus":  // folded layers with wavy highlights, tinted by your colour
                {
                    double t = Damascus(x, y, z);
                    var (tr, tg, tb) = Color ?? (178.0, 181, 187);
                    return Mix((52, 55, 61), (tr, tg, tb), SmoothStep(0.35, 0.65, t));
                }
                case "neon":  // black gloss with neon lines wrapping round it
                {
                    double f = 14 * s;
                    double ring = Line(Along(y, z), f, 0.13), ring2 = Line(Along(z, -y) + x * 0.5, f, 0.13);
                    var (nr, ng, nb) = Color ?? (34.0, 225, 255);
                    (double r, double g, double b) c = (10, 12, 18);
                    // Magenta and coloured lines add over the base and may exceed 255. The final
                    // byte Clamp cuts them off.
                    c = (c.r + 255 * ring2 * 1.0, c.g + 43 * ring2, c.b + 214 * ring2);
                    c = (c.r + nr * ring, c.g + ng * ring, c.b + nb * ring);
                    return c;
                }
                case "synthwave":  // a neon sunset down the item
                {
                    // k is clamped, so the sunset holds its end colours beyond ±0.5/s along the
                    // item.
                    double k = Math.Clamp(Along(y, z) * s + 0.5, 0, 1);
                    (double r, double g, double b) bg = k < 0.5
                        ? Mix((43, 10, 74), (255, 43, 214), k / 0.5)
                        : Mix((255, 43, 214), (255, 138, 31), (k - 0.5) / 0.5);
                    double band = (Along(y, z) * s + 0.5) * 22;
                    // Dark bands appear only above k 0.55 and widen as k rises.
                    if (k > 0.55 && band - Math.Floor(band) < (k - 0.55) * 0.9)
                        bg = Mix(bg, (26, 6, 46), 0.85);
                    double ring = Math.Max(Line(Along(z, -y) + x * 0.5, 12 * s, 0.1) * 0.9, 0);
                    return (bg.r + 34 * ring, bg.g + 225 * ring, bg.b + 255 * ring);
                }
                case "splatter":  // black gloss with neon paint splashed on it
                {
                    var bg = (r: 10.0, g: 10.0, b: 12.0);
                    var (pr, pg, pb) = Color ?? (57.0, 255, 20);
                    double blob = Fbm3(x * 5 * s + 3, y * 5 * s, z * 5 * s);
                    double blob2 = Fbm3(x * 5 * s + 41, y * 5 * s + 7, z * 5 * s);
                    double blob3 = Fbm3(x * 5 * s + 77, y * 5 * s + 19, z * 5 * s + 3);
                    float drop = Hash3((int)Math.Floor(x * 70 * s), (int)Math.Floor(y * 70 * s), (int)Math.Floor(z * 70 * s), 313);
                    // The tests run in order, so the style colour wins over pink, and pink over
                    // cyan.
                    if (blob > 0.64 || drop > 0.993) return (pr, pg, pb);
                    if (blob2 > 0.66 || drop < 0.006) return (255, 43, 214);
                    if (blob3 > 0.67) return (34, 225, 255);
                    return bg;
                }
                case "tiger":  // neon tiger stripes down the item
                {
                    double tt = Along(y, z) * 72 * s + Fbm3(x * 3 * s, y * 3 * s, z * 3 * s) * 7;
                    double thr = 0.42 + (Fbm3(x * 6 * s + 5, y * 6 * s, z * 6 * s) - 0.5) * 1.3;
                    bool stripe = Math.Sin(tt) > thr;
                    var (fr, fg, fb) = Color ?? (57.0, 255, 20);
                    return stripe ? (fr, fg, fb) : (9, 10, 11);
                }
                default: return (128, 128, 128);
            }
        }

        public (double Roughness, double Metal) EffectMaterial(float x, float y, float z)
        {
            switch (Effect!.Id)
            {
                // Dark layers are rougher: t = 0 gives 0.40 and t = 1 gives 0.18, always fully
                // metal.
                case "damascus": return (0.18 + 0.22 * (1 - Damascus(x, y, z)), 1);
                case "nebula": return (0.12, 0.15);
                default: return (Effect.Roughness, Effect.Metal);
            }
        }

        private double Damascus(float x, float y, float z)
        {
            double s = Scale;
            double v = Along(y, z) * 95 * s + Fbm3(x * 3 * s, y * 3 * s, z * 3 * s) * 26
                     + Fbm3(x * 9 * s + 7, y * 9 * s, z * 9 * s) * 5;
            return 0.5 + 0.5 * Math.Sin(v);
        }
    }

    private static Prepared Prepare(PartStyle s, double span, Func<string, DecodedImage?>? images)
    {
        // The scale has opposite senses. For patterns, images and finish markings it multiplies
        // Span, so 2 gives a tile twice as large. Effects multiply their frequencies by it, so 2
        // repeats them twice as often.
        double sc = Math.Clamp(s.PatternScale, 0.1, 10);
        var p = new Prepared { Original = s.IsOriginal, Finish = s.Finish, Span = span * sc, Scale = sc };
        double a = s.PatternRotation * Math.PI / 180;
        p.Cos = Math.Cos(a);
        p.Sin = Math.Sin(a);
        var fin = Spec(s.Finish);
        p.Effect = Effects.FirstOrDefault(e => e.Id == s.Pattern);
        // Original keeps the texture's own shading (an effect brings its own
        // amount, since the effect IS the colour detail).
        p.Keep = s.Finish == SkinFinish.Original ? (p.Effect?.Keep ?? 1) : fin.DetailKeep;
        p.Roughness = fin.Roughness;
        p.Metal = fin.Metal;
        // An effect replaces the material only when the finish is Original, matching the check in
        // the MPM pass.
        if (p.Effect is { } e0 && s.Finish == SkinFinish.Original) { p.Roughness = e0.Roughness; p.Metal = e0.Metal; }
        // An explicit colour wins. The finish's default hue is used only when there is no pattern,
        // and an unreadable colour leaves Color null.
        if (SkinColor.TryParse(s.Color ?? (s.Pattern == null ? DefaultColor(s.Finish) : null),
                out byte r, out byte g, out byte b))
            p.Color = (r, g, b);
        if (s.Pattern is { } id && p.Effect == null)
        {
            // The text after the "image:" prefix is the key handed to the loader. A missing loader
            // or a null result leaves Image null.
            if (id.StartsWith("image:", StringComparison.Ordinal))
            {
                // Custom pattern image, loaded and cached by the caller.
                p.Image = images?.Invoke(id[6..]);
            }
            else if (Patterns.FirstOrDefault(x => x.Id == id) is { } pat)
            {
                p.Pattern = PatternTile(pat.Id);
                p.Palette = pat.Palette.Select((hex, i) =>
                    {
                        // Palette slot 0 is replaced by the style's colour when one parsed, so a
                        // colour recolours a pattern's base.
                        if (i == 0 && p.Color is { } tc) return tc;
                        SkinColor.TryParse(hex, out byte pr, out byte pg, out byte pb);
                        return ((double)pr, (double)pg, (double)pb);
                    })
                    .ToArray();
            }

            // If the pattern id is unknown or the image failed to load and there is no colour, the
            // part stays original only under the Original finish. Otherwise it takes the
            // flattened-shade path with the finish applied.
            if (p.Pattern == null && p.Image == null && p.Color == null)
                p.Original = s.Finish == SkinFinish.Original;
        }
        return p;
    }

    /// <summary>
    /// Built once when the type initialises, and shared by all noise calls.
    /// </summary>
    private static readonly float[] LatticeValues = MakeLattice();

    private static float[] MakeLattice()
    {
        var v = new float[Lattice * Lattice * Lattice];
        for (int z = 0; z < Lattice; z++)
            for (int y = 0; y < Lattice; y++)
                for (int x = 0; x < Lattice; x++)
                    v[(z * Lattice + y) * Lattice + x] = Hash3(x, y, z, 1234);
        return v;
    }

    /// <summary>Deterministic hash in 0..1 for a lattice point.</summary>
    private static float Hash3(int x, int y, int z, int seed)
    {
        unchecked
        {
            // Overflow wraps on purpose in unchecked arithmetic, and >>> shifts without sign
            // extension.
            int h = x * 374761393 + y * 668265263 + z * 2147483647 + seed * 1442695041;
            h = (h ^ (h >>> 13)) * 1274126177;
            // The low 24 bits over 2^24 give a value in [0, 1) that float represents exactly.
            return (float)(((uint)(h ^ (h >>> 16))) & 0xFFFFFF) / 0x1000000;
        }
    }

    private static double Noise3(double x, double y, double z)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y), z0 = (int)Math.Floor(z);
        float L(int i, int j, int k) => LatticeValues[(Wrap(z0 + k, Lattice) * Lattice + Wrap(y0 + j, Lattice)) * Lattice + Wrap(x0 + i, Lattice)];
        double fx = x - x0, fy = y - y0, fz = z - z0;
        // A smoothstep fade keeps the interpolation smooth across lattice cells.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        fz = fz * fz * (3 - 2 * fz);
        double Lerp(double a, double l, double t) => a + (l - a) * t;
        double c00 = Lerp(L(0, 0, 0), L(1, 0, 0), fx), c10 = Lerp(L(0, 1, 0), L(1, 1, 0), fx);
        double c01 = Lerp(L(0, 0, 1), L(1, 0, 1), fx), c11 = Lerp(L(0, 1, 1), L(1, 1, 1), fx);
        return Lerp(Lerp(c00, c10, fy), Lerp(c01, c11, fy), fz);
    }

    /// <summary>Value noise over a 3D volume (never stretched whatever the
    /// model's proportions), four octaves.</summary>
    private static double Fbm3(double x, double y, double z)
    {
        // Octave weights sum to 0.9375 and are divided out, so the result stays in [0, 1).
        double sum = 0, amp = 0.5, norm = 0, freq = 4;
        for (int o = 0; o < 4; o++)
        {
            sum += amp * Noise3(x * freq + o * 17.3, y * freq + o * 5.1, z * freq + o * 9.7);
            norm += amp;
            amp *= 0.5;
            freq *= 2;
        }
        return sum / norm;
    }

    /// <summary>Mixes two colours (t: 0 = a, 1 = b).</summary>
    private static (double R, double G, double B) Mix((double r, double g, double b) a, (double r, double g, double b) b, double t)
        => (a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t);

    private static double SmoothStep(double e0, double e1, double x)
    {
        double t = Math.Clamp((x - e0) / (e1 - e0), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>HSV to 8-bit colour (h: degrees, s/v: 0..1).</summary>
    public static (double R, double G, double B) Hsv(double h, double s, double v)
    {
        // The double modulo brings negative hues into 0..360.
        h = ((h % 360) + 360) % 360;
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        var (r, g, b) = h < 60 ? (c, x, 0.0)
                      : h < 120 ? (x, c, 0.0)
                      : h < 180 ? (0.0, c, x)
                      : h < 240 ? (0.0, x, c)
                      : h < 300 ? (x, 0.0, c)
                      : (c, 0.0, x);
        return ((r + m) * 255, (g + m) * 255, (b + m) * 255);
    }

    /// <summary>A small deterministic swatch of an effect (no item needed),
    /// sampled on a flat plane.</summary>
    public static DecodedImage EffectSwatch(string id, int size)
    {
        // Built with Original finish and no colour, so the swatch shows the effect's own defaults.
        var p = Prepare(new PartStyle { Pattern = id, Finish = SkinFinish.Original }, 0.3, null);
        var bgra = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // The swatch lies on the x = 0 plane, as in Bake's fallback position. y is flipped
                // so up is positive, and halved in extent.
                float z = (float)((x + 0.5) / size - 0.5), ny = (float)(0.5 - (y + 0.5) / size);
                var (r, g, b) = p.EffectColor(0, ny * 0.5f, z);
                int o = (y * size + x) * 4;
                bgra[o] = Clamp(b); bgra[o + 1] = Clamp(g); bgra[o + 2] = Clamp(r); bgra[o + 3] = 255;
            }
        return new DecodedImage(size, size, bgra);
    }

    /// <summary>Deterministic hash to 0..1 (no System.Random: stable across runs).</summary>
    private static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >>> 13)) * 1274126177;
            return (float)(((uint)(h ^ (h >>> 16))) & 0xFFFFFF) / 0x1000000;
        }
    }

    private static float Noise(float x, float y, int px, int py, int seed)
    {
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float fx = x - xi, fy = y - yi;
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        // Lattice indices wrap at px and py, so Fbm over u, v in [0, 1) with integer periods tiles
        // seamlessly.
        int x0 = Wrap(xi, px), x1 = Wrap(xi + 1, px);
        int y0 = Wrap(yi, py), y1 = Wrap(yi + 1, py);
        float a = Hash(x0, y0, seed), b = Hash(x1, y0, seed);
        float c = Hash(x0, y1, seed), d = Hash(x1, y1, seed);
        return (a + (b - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
    }

    private static float Fbm(float u, float v, int px, int py, int seed, int octaves = 4)
    {
        float sum = 0, amp = 0.5f, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            sum += amp * Noise(u * px, v * py, px, py, seed + o * 17);
            norm += amp;
            amp *= 0.5f;
            // Periods double with each octave and stay integers, which keeps every octave tiling.
            px *= 2;
            py *= 2;
        }
        return sum / norm;
    }

    /// <summary>A pattern's tile of palette indices, generated once and cached
    /// across items; it wraps seamlessly over the model's UV cell.</summary>
    public static float[] PatternTile(string id) => Tiles.GetOrAdd("p:" + id, _ =>
    {
        int s = PatternSize;
        var t = new float[s * s];
        Parallel.For(0, s, y =>
        {
            for (int x = 0; x < s; x++)
            {
                float u = (float)x / s, v = (float)y / s;
                t[y * s + x] = id switch
                {
                    // Each texel holds an index into the pattern's four-colour palette.
                    "spruce" => Fbm(u, v, 3, 10, 11) is var n1 && n1 > 0.58f ? 1
                              : Fbm(u, v, 4, 12, 23) is var n2 && n2 > 0.60f ? 2
                              : Fbm(u, v, 6, 3, 37) > 0.64f ? 3 : 0,
                    "marsh" => Fbm(u, v, 9, 2, 67) > 0.63f ? 3
                             : Fbm(u, v, 14, 2, 41) > 0.57f ? 1 : Fbm(u, v, 18, 3, 53) > 0.60f ? 2 : 0,
                    "snowfield" => Fbm(u, v, 7, 7, 97) > 0.70f ? 3
                                 : Fbm(u, v, 5, 5, 83) > 0.64f ? 2 : Fbm(u, v, 4, 4, 71) > 0.62f ? 1 : 0,
                    // Large chunky blocks, each one flat colour.
                    "pixel" => PixelBlock(x, y, s),
                    "ember" => Fbm(u, v, 4, 3, 131) is var e1 && e1 > 0.56f ? 1
                             : Fbm(u, v, 5, 4, 149) is var e2 && e2 > 0.60f ? 2
                             : Fbm(u, v, 6, 6, 163) > 0.67f ? 3 : 0,
                    _ => Fbm(u, v, 4, 4, 7) is var k1 && k1 > 0.56f ? 1
                       : Fbm(u, v, 4, 4, 19) > 0.60f ? 2 : Fbm(u, v, 6, 6, 29) > 0.66f ? 3 : 0,
                };
            }
        });
        return t;
    });

    /// <summary>The pixel pattern's index: the noise is sampled once per block,
    /// with blocks 16 or 8 texels across by row band.</summary>
    private static int PixelBlock(int x, int y, int size)
    {
        int block = (x / 8 / 2 * 2 + (y / 8 % 2 != 0 ? 1 : 0)) % 2 == 0 ? 16 : 8;
        // Coordinates snap to the block's origin, so a whole block reads one noise value.
        float bu = (float)(x / block * block) / size, bv = (float)(y / block * block) / size;
        return Fbm(bu, bv, 4, 4, 101) > 0.57f ? 1
             : Fbm(bu, bv, 5, 5, 113) > 0.60f ? 2
             : Fbm(bu, bv, 6, 6, 127) > 0.66f ? 3 : 0;
    }

    /// <summary>
    /// Finish multipliers stay near 1: roughly 0.78..1.14 for Carbon, 0.93..1.07 for Brushed,
    /// 0.95..1.05 for Metallic, and 1 for other finishes.
    /// </summary>
    private static float[] FinishTile(SkinFinish f) => Tiles.GetOrAdd("f:" + f, _ =>
    {
        int s = PatternSize;
        var t = new float[s * s];
        Parallel.For(0, s, y =>
        {
            for (int x = 0; x < s; x++)
            {
                float u = (float)x / s, v = (float)y / s;
                // The tile is a signed modulation around 1 applied over the
                // item's own shading, so the finish overlays the texture
                // instead of erasing it.
                float k = f switch
                {
                    // Walnut: flowing grain (noise-warped sinusoids) plus growth rings.
                    SkinFinish.Walnut =>
                        MathF.Sin((v * 26 + Fbm(u, v, 2, 6, 211) * 9) * MathF.PI) is var g
                        ? 0.90f + 0.17f * g * g
                              - 0.13f * MathF.Max(0, Fbm(u, v, 24, 96, 223, 2) - 0.55f) * 4
                              - 0.08f * Fbm(u, v, 3, 12, 227)
                        : 0f,
                    // Carbon: woven strands that alternate direction cell by cell.
                    SkinFinish.Carbon => 0.78f + 0.36f * MathF.Sin((((x * 16 / s + y * 16 / s) & 1) == 0
                        ? y * 16f / s - y * 16 / s : x * 16f / s - x * 16 / s) * MathF.PI)
                        is var cw ? cw : 0f,
                    // Brushed: fine directional streaking (the scratch-metal look).
                    SkinFinish.Brushed => 0.93f + 0.14f * Fbm(u, v, 2, 128, 241, 3),
                    // Leather: soft creased/marbled hide.
                    SkinFinish.Leather => Fbm(u, v, 40, 40, 251, 2) is var ln
                        ? 0.90f + 0.16f * ln - 0.08f * MathF.Max(0, 0.42f - ln) * 5
                        : 0f,
                    // Metallic: no colour cast, with a fine grain.
                    SkinFinish.Metallic => 0.95f + 0.10f * Hash(x, y, 263),
                    _ => 1f,
                };
                t[y * s + x] = k;
            }
        });
        return t;
    });

    public static DecodedImage Scale(DecodedImage img, int w, int h)
    {
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            // Nearest-neighbour sampling. long arithmetic avoids overflow, and Min keeps indices
            // in range.
            int sy = Math.Min(img.Height - 1, (int)((long)y * img.Height / h));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(img.Width - 1, (int)((long)x * img.Width / w));
                Buffer.BlockCopy(img.Bgra, (sy * img.Width + sx) * 4, bgra, (y * w + x) * 4, 4);
            }
        }
        return new DecodedImage(w, h, bgra);
    }

    /// <summary>Built-in patterns. Each tiles (wrap-free) over the model's UV
    /// cell, then the model's own surface shading is kept over it.</summary>
    public static IReadOnlyList<SkinPattern> Patterns { get; } =
    [
        new("timber", "Timber", ["#5B5A3C", "#3E4A2C", "#6E5236", "#1F1F1A"]),
        new("spruce", "Spruce", ["#2F3A2A", "#1E261C", "#4B5B3A", "#6A5A3E"]),
        new("marsh", "Marsh", ["#9C8A62", "#6B6A45", "#5A4632", "#2E2A22"]),
        new("snowfield", "Snowfield", ["#E8EBEE", "#B9C0C7", "#8C96A0", "#5E6872"]),
        new("pixel", "Pixel", ["#56603F", "#2F3A27", "#7A6A48", "#1E211B"]),
        new("ember", "Ember", ["#7A4A2A", "#B0652E", "#4A3A24", "#2A2620"]),
    ];

    /// <summary>Effects are sampled at the item's surface positions; rotation
    /// turns them and scale changes how many repeat along the length.</summary>
    public static IReadOnlyList<SkinEffect> Effects { get; } =
    [
        new("spectrum", "Spectrum", "A glossy rainbow that runs the length of the item; rotation turns its direction, scale repeats it", 0.10, 0.35, 0.45),
        new("void", "Void", "Liquid black with a faint violet sheen drifting through it (your colour tints the sheen)", 0.03, 0.25, 0.35),
        new("nebula", "Nebula", "Deep space: purple, pink and blue clouds with pinpoint stars", 0.12, 0.15, 0.30),
        new("oilslick", "Oil slick", "Anodised metal that runs through every colour, like oil on water", 0.10, 1.00, 0.40),
        new("damascus", "Damascus", "Folded steel: wavy light and dark layers (your colour tints it)", 0.24, 1.00, 0.50),
        new("neon", "Neon", "Black gloss with cyan and magenta lines wrapping round it (your colour replaces the cyan)", 0.18, 0.00, 0.40),
        new("synthwave", "Synthwave", "A neon sunset from purple through pink to orange down the item, with cyan grid lines", 0.14, 0.20, 0.35),
        new("splatter", "Neon splatter", "Black gloss splashed with neon green, pink and cyan paint (your colour replaces the green)", 0.20, 0.00, 0.35),
        new("tiger", "Neon tiger", "Black with bright tiger stripes (your colour sets the stripes; neon green by default)", 0.20, 0.00, 0.35),
    ];

    /// <summary>
    /// Shared across items and threads for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, float[]> Tiles = new();
}
