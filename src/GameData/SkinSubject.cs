/*
 * Decodes one skin item into pieces, texture sets, a list of recolourable parts and per-texel part
 * maps. Load reads the models from the item's bundle, building each piece and, through AddSet, a
 * list of texture sets deduplicated by diffuse path; each section stores an index into that list.
 * An ATV or weapon analysis then turns the sets and pieces into an ordered part list and a map
 * function from (set, size) to one part byte per texel. Load keeps that function as PartMapper,
 * and PartMap reuses a set's preview map when the size matches. PositionMap rasterises
 * object-space positions into UV space and caches the last result under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace Deadeye.GameData;

/// <summary>A skin item decoded for workshop use: every mesh with its transform, every texture set with a CPU-decodable preview.</summary>
public sealed class SkinSubject
{
    /// <summary>Per-texel mesh part: <c>255</c> = nothing covers this texel.</summary>
    public const byte None = 255;

    /// <summary>The item this subject was decoded from.</summary>
    public required SkinItem Item { get; init; }

    /// <summary>Every mesh piece with its transform and per-section set assignment.</summary>
    public required IReadOnlyList<SkinPiece> Pieces { get; init; }

    /// <summary>Every distinct texture set, deduplicated by <c>_dif</c> path.</summary>
    public required IReadOnlyList<SkinTextureSet> Sets { get; init; }

    /// <summary>The parts the workshop lets the user recolour, in fixed order.</summary>
    public required IReadOnlyList<SkinPartInfo> Parts { get; init; }

    /// <summary>Part of each texel of <paramref name="set"/> at <paramref name="size"/>²: the preview's parts when the size
    /// matches, otherwise recomputed.</summary>
    public byte[] PartMap(SkinTextureSet set, int size) =>
        size == set.PreviewSize && set.PreviewParts.Length > 0 ? set.PreviewParts : PartMapper?.Invoke(set, size) ?? new byte[size * size];
    /// <summary>
    /// The analysis map function that Load stores. Without it, PartMap falls back to an array of
    /// zeros, which puts every texel in part 0 rather than in None.
    /// </summary>
    internal Func<SkinTextureSet, int, byte[]>? PartMapper { get; init; }

    /// <summary>
    /// Guards _positions so callers on different threads neither read a half-written cache nor
    /// build the same map twice at once.
    /// </summary>
    private readonly object _positionsGate = new();
    /// <summary>
    /// Only the most recent map is kept. A hit needs the very same set instance (reference
    /// equality) and the same size, so any request that differs replaces the cache.
    /// </summary>
    private (SkinTextureSet Set, int Size, float[] Map)? _positions;
    /// <summary>Object-space position of the surface behind each texel (NaN where nothing covers it, dilated outward).
    /// Normalised: bounds centre at origin, longest extent 1. The last map is cached.</summary>
    public float[] PositionMap(SkinTextureSet set, int size)
    {
        lock (_positionsGate)
        {
            // Cache hit. The caller gets the shared array, not a copy, so writing to it changes
            // what later callers receive.
            if (_positions is { Set: var s, Size: var z } && ReferenceEquals(s, set) && z == size)
                return _positions.Value.Map;
            // SectionSets values are positions in Sets, the list Load built in order, so this
            // index picks the sections drawn with this set.
            var setNo = Sets.ToList().IndexOf(set);
            var b     = Bounds;
            var cx    = (b[0] + b[3]) / 2;
            var cy    = (b[1] + b[4]) / 2;
            var cz    = (b[2] + b[5]) / 2;
            // The scale is 1 over the longest bounds extent, with a floor of 1e-3 so flat or empty
            // bounds can't divide by zero. For extents 2, 0.5 and 1 the scale is 0.5, and
            // positions then fall within -0.5..0.5 on the longest axis.
            var scale = 1f / Math.Max(1e-3f, Math.Max(b[3] - b[0], Math.Max(b[4] - b[1], b[5] - b[2])));
            // Three floats (x, y, z) per texel. NaN marks a texel that no triangle reached.
            var map   = new float[size * size * 3];
            Array.Fill(map, float.NaN);
            foreach (var piece in Pieces)
            {
                for (var s2 = 0; s2 < piece.Mesh.Sections.Count; s2++)
                {
                    // Sections drawn with another set are skipped, and so are sections with no
                    // material (-1) when setNo is a real index.
                    if (piece.SectionSets[s2] != setNo) continue;
                    var section = piece.Mesh.Sections[s2];
                    // Index offsets step by three. The t + 2 bound stops a trailing partial
                    // triangle from being read past the end of the section.
                    for (var t = section.FirstIndex; t + 2 < section.FirstIndex + section.IndexCount; t += 3)
                        RasterPositions(piece, t, size, map, cx, cy, cz, scale);
                }
            }
            // Grows covered positions outward by up to eight texels, so sampling near UV seams
            // still finds a nearby surface position.
            DilatePositions(map, size, 8);
            // Stored only after the map is fully built, so a cache hit never returns a partly
            // filled map.
            _positions = (set, size, map);
            return map;
        }
    }

    /// <summary>Object-space bounds of all pieces.</summary>
    public required float[] Bounds { get; init; }

    /// <summary>
    /// Name prefixes of ATV pieces that AtvParts counts as frame. Matching is by StartsWith, so
    /// numbered or suffixed variants of these pieces also match.
    /// </summary>
    private static readonly string[] FrameParts = ["atv_undercarriage", "atv_rack", "atv_back_bumper", "atv_bumper_r",
                                                   "atv_suspension_base", "atv_undercarriage_supports", "atv_axle_arm", "atv_y_bar"];

    /// <summary>Reads the item's models and texture sets, analyses its parts and decodes previews at <paramref name="previewSize"/>.</summary>
    public static SkinSubject Load(SkinCatalog catalog, SkinItem item, int previewSize = 1024)
    {
        // The bundle's own files keyed by package path. Paths are resolved against this first,
        // then against the catalog.
        var files  = catalog.Open(item.Bundle);
        var byHash = new Dictionary<uint, string>();
        // Models and materials refer to files by hash. When two paths hash alike, TryAdd keeps the
        // first one seen.
        foreach (var path in files.Keys) byHash.TryAdd(GameArchives.PathHash(path), path);
        var pieces   = new List<SkinPiece>();
        var sets     = new List<SkinTextureSet>();
        var setIndex = new Dictionary<string, int>(StringComparer.Ordinal);

        // Resolves a hash in the bundle first and only then asks the catalog. It fails only when
        // neither knows the hash.
        bool Resolve(uint hash, [NotNullWhen(true)] out string? name)
        {
            if (byHash.TryGetValue(hash, out name)) return true;
            name = catalog.PathOf(hash);   // not in the bundle: ask the catalog
            return name != null;
        }

        // Texture slot 0 is the diffuse, slot 2 the MPM, and for weapons slot 4 is the mask, but
        // only when it ends in "_rgb.ddsc". Returns -1 when no diffuse resolves. Because sets are
        // keyed by diffuse path, the first material to use a diffuse decides that set's MPM and
        // mask.
        int AddSet(GameMaterial m)
        {
            if (m.Textures.Count == 0 || !Resolve(m.Textures[0], out var dif)) return -1;
            if (setIndex.TryGetValue(dif, out var i)) return i;
            var mpm  = m.Textures.Count > 2 && Resolve(m.Textures[2], out var pm) ? pm : null;
            var mask = item.Kind == SkinKind.Weapon && m.Textures.Count > 4
                       && Resolve(m.Textures[4], out var mk) && mk.EndsWith("_rgb.ddsc", StringComparison.Ordinal) ? mk : null;
            sets.Add(OpenSet(catalog, item.Bundle, dif, mpm, mask));
            setIndex[dif] = sets.Count - 1;
            return sets.Count - 1;
        }

        // A piece whose model, mesh or mesh data can't be read is silently skipped. Load throws
        // only when every piece fails.
        void AddPiece(string name, string modelPath, float[] world)
        {
            if (catalog.ReadFile(modelPath, item.Bundle) is not { } modelBytes) return;
            var model = GameModels.ReadModel(modelBytes);
            if (!Resolve(model.Mesh, out var meshPath) || catalog.ReadFile(meshPath, item.Bundle) is not { } meshBytes) return;
            GameMesh mesh;
            try { mesh = GameModels.ReadMesh(meshBytes); } catch (InvalidDataException) { return; }
            var sections = mesh.Sections.Select(s =>
            {
                // A section takes the material with its name. If none matches and the model has
                // exactly one material, that one is used; otherwise the section gets -1 and no
                // set.
                var m = model.Materials.FirstOrDefault(mm => mm.Name == s.Material) ?? (model.Materials.Count == 1 ? model.Materials[0] : null);
                return m == null ? -1 : AddSet(m);
            }).ToArray();
            pieces.Add(new SkinPiece { Name = name, Mesh = mesh, World = world, SectionSets = sections });
        }

        // Row-major identity, with translation in 12..14 as TransformPoint expects, for models
        // drawn without a placement.
        float[] identity = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        // ATVs with a parts file are assembled from vehicle parts, each with its own world
        // transform. Everything else lists its models, each named by file name and placed at the
        // identity.
        if (item.Kind == SkinKind.Atv && item.PartsFile is { } partsFile && catalog.ReadFile(partsFile, item.Bundle) is { } partsBytes)
        {
            foreach (var part in GameModels.ReadVehicleParts(partsBytes)) AddPiece(part.Name, part.Model, part.World);
        }
        else
        {
            foreach (var modelPath in item.Models) AddPiece(Path.GetFileNameWithoutExtension(modelPath), modelPath, identity);
        }
        // Throwing here stops ComputeBounds and the analyses from running on an empty subject.
        if (pieces.Count == 0) throw new InvalidDataException(item.Name + ": no model could be read.");

        var bounds   = ComputeBounds(pieces);
        // Runs only after every piece has been added, because AddPiece keeps growing the sets list
        // and both analyses capture it along with the pieces.
        var analysis = item.Kind == SkinKind.Atv ? AtvParts(catalog, item, pieces, sets) : WeaponParts(item, pieces, sets, bounds);
        foreach (var set in sets)
        {
            if (set.Dif == null) continue;
            // The preview diffuse is decoded first. Its width then drives the MPM decode, and the
            // MPM preview is kept only when its width matches, so both previews line up texel for
            // texel.
            set.PreviewDif = set.Dif.Decode(previewSize);
            var mpm = set.Mpm?.Decode(set.PreviewDif.Width);
            set.PreviewMpm = mpm != null && mpm.Width == set.PreviewDif.Width ? mpm : null;
            // Non-editable sets get an empty preview map, so PartMap always goes to the mapper for
            // them.
            set.PreviewParts = set.Editable ? analysis.Map(set, set.PreviewDif.Width) : [];
        }
        return new SkinSubject
        {
            Item = item, Pieces = pieces, Sets = sets, Parts = analysis.Parts, Bounds = bounds, PartMapper = analysis.Map,
        };
    }

    /// <summary>
    /// Returns null when there is no path or the bundle and catalog can't supply the file. The
    /// .hmddsc chunk beside it is read from the archives and passed to the parser together with the
    /// texture.
    /// </summary>
    private static GameTexture? TexAt(SkinCatalog catalog, uint bundle, string? path)
    {
        if (path == null) return null;
        var dds = catalog.ReadFile(path, bundle);
        if (dds == null) return null;
        var sidecar = catalog.Archives.Read(Path.ChangeExtension(path, ".hmddsc"));
        return GameTexture.Parse(dds, sidecar, out _);
    }

    /// <summary>Opens the <c>_dif</c>; an editable set (a BC1 weapon or vehicle diffuse, no alpha or decal) also gets its BC3
    /// <c>_mpm</c> and its mask.</summary>
    private static SkinTextureSet OpenSet(SkinCatalog catalog, uint bundle, string dif, string? mpm, string? mask)
    {
        // Editable means a BC1 diffuse under the weapon or vehicle model folders, with neither
        // "_alpha" nor "decal" in its path.
        var tex      = TexAt(catalog, bundle, dif);
        var editable = tex is { IsBc1: true } && !dif.Contains("_alpha", StringComparison.Ordinal)
                       && !dif.Contains("decal", StringComparison.Ordinal)
                       && (dif.StartsWith("models/hp_weapons/", StringComparison.Ordinal)
                           || dif.StartsWith("models/vehicles/", StringComparison.Ordinal));
        // The MPM is opened only for editable sets and then kept only if it is BC3. Otherwise both
        // MpmPath and Mpm are null, so callers never see a path without a texture.
        var listed   = editable ? TexAt(catalog, bundle, mpm) : null;
        return new SkinTextureSet
        {
            DifPath = dif,
            MpmPath = listed is { IsBc3: true } ? mpm : null,
            MaskPath = mask,
            Dif = tex, Mpm = listed is { IsBc3: true } ? listed : null,
            Mask = editable ? TexAt(catalog, bundle, mask) : null,
            Editable = editable,
        };
    }

    /// <summary>Object-space bounds of all pieces: min x, y, z, then max x, y, z.</summary>
    private static float[] ComputeBounds(IEnumerable<SkinPiece> pieces)
    {
        // Minimums start at MaxValue and maximums at MinValue, so the first vertex sets both.
        // Layout: min x, y, z, then max x, y, z.
        float[] bounds = [float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue];
        foreach (var piece in pieces)
            for (var v = 0; v < piece.Mesh.VertexCount; v++)
            {
                var p = Transform(piece.World, piece.Mesh.Positions, v);
                for (var k = 0; k < 3; k++)
                {
                    bounds[k]     = Math.Min(bounds[k], p[k]);
                    bounds[k + 3] = Math.Max(bounds[k + 3], p[k]);
                }
            }
        return bounds;
    }

    /// <summary>Applies a row-major 4×4 transform (translation in 12..14) to a point.</summary>
    public static (float X, float Y, float Z) TransformPoint(float[] m, float x, float y, float z) =>
        (x * m[0] + y * m[4] + z * m[8] + m[12], x * m[1] + y * m[5] + z * m[9] + m[13], x * m[2] + y * m[6] + z * m[10] + m[14]);

    /// <summary>
    /// Reads vertex i from a packed xyz array and returns its transformed position as a new
    /// three-element array.
    /// </summary>
    private static float[] Transform(float[] m, float[] p, int i)
    {
        var (x, y, z) = TransformPoint(m, p[i * 3], p[i * 3 + 1], p[i * 3 + 2]);
        return [x, y, z];
    }

    /// <summary>Position of the part with <paramref name="key"/> (255 when absent).</summary>
    private static byte Index(List<SkinPartInfo> parts, string key) => (byte)parts.FindIndex(p => p.Key == key);

    /// <summary>One island: the connected triangles of one mesh that use one texture set.</summary>
    private sealed record Island(int Set, List<int> Tris);

    /// <summary>Groups a piece's triangles by shared vertices and by the set their section uses.</summary>
    private static List<Island> Islands(SkinPiece piece)
    {
        // Union-find over vertices: triangles that share a vertex end up in one group.
        var mesh   = piece.Mesh;
        var parent = Enumerable.Range(0, mesh.VertexCount).ToArray();
        // Find halves the path as it climbs (each visited node jumps to its grandparent), which
        // keeps later lookups short.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (var t = 0; t + 2 < mesh.Indices.Length; t += 3)
        {
            var a = Find(mesh.Indices[t]);
            // Joins the roots of the second and third corners under the root of the first, which
            // connects the whole triangle.
            parent[Find(mesh.Indices[t + 1])] = a;
            parent[Find(mesh.Indices[t + 2])] = a;
        }
        var groups = new Dictionary<(int Root, int Set), List<int>>();
        for (var s = 0; s < mesh.Sections.Count; s++)
        {
            var section = mesh.Sections[s];
            // Grouping happens after every union is done, so each triangle's root is final.
            // Triangles are stored by their first index offset, not by triangle number.
            for (var t = section.FirstIndex; t + 2 < section.FirstIndex + section.IndexCount; t += 3)
            {
                // Keying by (root, set) splits a connected mesh into separate islands wherever its
                // sections use different sets.
                var key = (Find(mesh.Indices[t]), piece.SectionSets[s]);
                if (!groups.TryGetValue(key, out var list)) groups[key] = list = [];
                list.Add(t);
            }
        }
        return [.. groups.Select(kv => new Island(kv.Key.Set, kv.Value))];
    }

    /// <summary>The set's UV coverage: every texel a triangle drawn with set <paramref name="setNo"/> touches.</summary>
    private static bool[] Coverage(List<SkinPiece> which, int setNo, int size)
    {
        // Gathers (piece, index offset) for every triangle of every section drawn with setNo;
        // Raster then does the actual marking.
        var tris = new List<(SkinPiece, int)>();
        foreach (var piece in which)
            for (var s = 0; s < piece.Mesh.Sections.Count; s++)
            {
                if (piece.SectionSets[s] != setNo) continue;
                var section = piece.Mesh.Sections[s];
                for (var t = section.FirstIndex; t + 2 < section.FirstIndex + section.IndexCount; t += 3) tris.Add((piece, t));
            }
        return Raster(tris, size);
    }

    /// <summary>Every texel any of <paramref name="tris"/> touches, tiling included.</summary>
    private static bool[] Raster(List<(SkinPiece Piece, int T)> tris, int size)
    {
        // One flag per texel in a size×size grid. UVs are scaled so that 0..1 spans the whole
        // texture.
        var map = new bool[size * size];
        foreach (var (piece, t) in tris)
        {
            // Work in UV*size space and mark each covered cell.
            var uvs = piece.Mesh.Uvs;
            var ia  = piece.Mesh.Indices[t];
            var ib  = piece.Mesh.Indices[t + 1];
            var ic  = piece.Mesh.Indices[t + 2];
            double ax = uvs[ia * 2], ay = uvs[ia * 2 + 1], bx = uvs[ib * 2], by = uvs[ib * 2 + 1], cx = uvs[ic * 2], cy = uvs[ic * 2 + 1];
            // Shift into the [0,1] tile the triangle belongs to.
            var ox = Math.Floor(Math.Min(ax, Math.Min(bx, cx)));
            // Floors of the smallest u and v move the triangle into the tile it starts in. For u
            // values 1.2, 1.4 and 1.3 the offset is 1, giving 0.2, 0.4 and 0.3.
            var oy = Math.Floor(Math.Min(ay, Math.Min(by, cy)));
            ax -= ox; bx -= ox; cx -= ox; ay -= oy; by -= oy; cy -= oy;
            ax *= size; bx *= size; cx *= size; ay *= size; by *= size; cy *= size;
            // Twice the signed UV area. Its sign gives the winding, and a value near zero means a
            // degenerate triangle.
            var area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            // A zero-area triangle has no inside to test, so only its three corners are marked.
            if (Math.Abs(area) < 1e-9)
            {
                // degenerate UV triangle: cover its corners
                foreach (var (ux, uy) in new[] { (ax, ay), (bx, by), (cx, cy) }) Set(map, size, (int)ux, (int)uy);
                continue;
            }
            var minX = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))); var maxX = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx)));
            var minY = (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))); var maxY = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy)));
            // A triangle whose texel box spans more than twice the texture size is dropped instead
            // of being painted across the whole map.
            if (maxX - minX > 2 * size || maxY - minY > 2 * size) continue;   // a UV loop around the atlas: ignore
            var any = false;
            for (var y = minY; y <= maxY; y++)
                for (var x = minX; x <= maxX; x++)
                {
                    // Each texel is tested at its centre against the three edge functions.
                    double px = x + .5, py = y + .5;
                    var e1 = (bx - px) * (cy - py) - (cx - px) * (by - py);
                    var e2 = (cx - px) * (ay - py) - (ax - px) * (cy - py);
                    var e3 = (ax - px) * (by - py) - (bx - px) * (ay - py);
                    // A texel is inside when all three edge values share a sign, counting zero as
                    // either sign. This accepts both windings and includes points on the edges.
                    if (!(e1 >= 0 && e2 >= 0 && e3 >= 0 || e1 <= 0 && e2 <= 0 && e3 <= 0)) continue;
                    Set(map, size, x, y);
                    any = true;
                }
            // A triangle that covers no texel centre still marks the texel under its centroid.
            if (!any) Set(map, size, (int)((ax + bx + cx) / 3), (int)((ay + by + cy) / 3));
        }
        return map;
    }

    private static void Set(bool[] map, int size, int x, int y)
    {
        // Wraps coordinates into the texture so tiled UVs land on the right texel. With size 64, x
        // = -1 becomes 63 and x = 130 becomes 2.
        x %= size; y %= size; if (x < 0) x += size; if (y < 0) y += size;
        map[y * size + x] = true;
    }

    /// <summary>Sets each triangle's texels to their object-space position (normalised space, see <see cref="PositionMap"/>).</summary>
    private static void RasterPositions(SkinPiece piece, int t, int size, float[] map, float cx, float cy, float cz, float scale)
    {
        // Uses the same tiling and bounding box as Raster, but degenerate triangles are skipped
        // outright because they have no barycentric weights. Where triangles overlap, the later
        // one writes last.
        var mesh = piece.Mesh;
        var a = mesh.Indices[t]; var b = mesh.Indices[t + 1]; var c = mesh.Indices[t + 2];
        double ax = mesh.Uvs[a * 2], ay = mesh.Uvs[a * 2 + 1];
        double bx = mesh.Uvs[b * 2], by = mesh.Uvs[b * 2 + 1];
        double cxx = mesh.Uvs[c * 2], cyy = mesh.Uvs[c * 2 + 1];
        var ox = Math.Floor(Math.Min(ax, Math.Min(bx, cxx)));
        var oy = Math.Floor(Math.Min(ay, Math.Min(by, cyy)));
        ax -= ox; bx -= ox; cxx -= ox; ay -= oy; by -= oy; cyy -= oy;
        ax *= size; bx *= size; cxx *= size; ay *= size; by *= size; cyy *= size;
        var area = (bx - ax) * (cyy - ay) - (cxx - ax) * (by - ay);
        if (Math.Abs(area) < 1e-9) return;
        // Corner positions are in object space, after the piece's world transform.
        var pa = Point(piece, t); var pb = Point(piece, t + 1); var pc = Point(piece, t + 2);
        var minX = (int)Math.Floor(Math.Min(ax, Math.Min(bx, cxx))); var maxX = (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cxx)));
        var minY = (int)Math.Floor(Math.Min(ay, Math.Min(by, cyy))); var maxY = (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cyy)));
        if (maxX - minX > 2 * size || maxY - minY > 2 * size) return;   // a UV loop around the atlas: ignore
        for (var y = minY; y <= maxY; y++)
            for (var x = minX; x <= maxX; x++)
            {
                double px = x + .5, py = y + .5;
                // Barycentric weights are edge values divided by the signed area, so they come out
                // positive inside the triangle whatever its winding. The third weight follows
                // because all three sum to 1.
                var w1 = ((bx - px) * (cyy - py) - (cxx - px) * (by - py)) / area;
                var w2 = ((cxx - px) * (ay - py) - (ax - px) * (cyy - py)) / area;
                var w3 = 1 - w1 - w2;
                // The small negative tolerance keeps texels that sit exactly on a shared edge from
                // being missed by rounding.
                if (w1 < -1e-6 || w2 < -1e-6 || w3 < -1e-6) continue;
                // Same wrap as Set, but applied in one expression and multiplied by three for the
                // xyz layout.
                var i = (((y % size) + size) % size * size + ((x % size) + size) % size) * 3;
                // The interpolated position is moved so the bounds centre is the origin, then
                // scaled so the longest extent is 1, as PositionMap describes.
                map[i]     = (float)((w1 * pa.X + w2 * pb.X + w3 * pc.X - cx) * scale);
                map[i + 1] = (float)((w1 * pa.Y + w2 * pb.Y + w3 * pc.Y - cy) * scale);
                map[i + 2] = (float)((w1 * pa.Z + w2 * pb.Z + w3 * pc.Z - cz) * scale);
            }
    }

    /// <summary>Gives uncovered texels the position of a covered neighbour, growing the covered area one texel per step.</summary>
    private static void DilatePositions(float[] map, int size, int steps)
    {
        // Each pass reads from map and writes to a copy, so a texel filled in this pass can't feed
        // a neighbour in the same pass. Growth is therefore one texel per pass. There is no wrap
        // at the texture edges.
        for (var s = 0; s < steps; s++)
        {
            var next = (float[])map.Clone();
            var any = false;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var i = (y * size + x) * 3;
                    if (!float.IsNaN(map[i])) continue;
                    // Neighbours are tried in order left, right, above, below. The first covered
                    // one supplies all three coordinates.
                    var src = x > 0 && !float.IsNaN(map[i - 3]) ? i - 3 :
                              x < size - 1 && !float.IsNaN(map[i + 3]) ? i + 3 :
                              y > 0 && !float.IsNaN(map[i - size * 3]) ? i - size * 3 :
                              y < size - 1 && !float.IsNaN(map[i + size * 3]) ? i + size * 3 : -1;
                    if (src < 0) continue;
                    next[i] = map[src]; next[i + 1] = map[src + 1]; next[i + 2] = map[src + 2]; any = true;
                }
            Array.Copy(next, map, map.Length);
            // Stops early once a pass fills nothing, for example when the map has no covered texel
            // at all.
            if (!any) break;
        }
    }

    /// <summary>Fills uncovered texels from a covered neighbour so sampling across a seam never bleeds white.</summary>
    private static void Dilate(byte[] map, int size, int steps)
    {
        // next is cloned once and carries each pass's fills. It is copied back into map only when
        // a pass changed something, so on the last pass map and next already agree.
        var next = (byte[])map.Clone();
        for (var pass = 0; pass < steps; pass++)
        {
            var changed = false;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var i = y * size + x;
                    // Texels that already have a part keep it. Only None texels are filled.
                    if (map[i] != None) continue;
                    // Take the first covered neighbour: left, right, above, below.
                    byte pick = None;
                    if (x > 0 && map[i - 1] != None) pick = map[i - 1];
                    else if (x < size - 1 && map[i + 1] != None) pick = map[i + 1];
                    else if (y > 0 && map[i - size] != None) pick = map[i - size];
                    else if (y < size - 1 && map[i + size] != None) pick = map[i + size];
                    if (pick == None) continue;
                    next[i] = pick;
                    changed = true;
                }
            if (!changed) break;
            Array.Copy(next, map, map.Length);
        }
    }

    /// <summary>Removes single-texel speckle: a painted texel with at most one painted cross neighbour is surface, and an
    /// unpainted one with three or more is paint.</summary>
    private static void Clean(bool[] m, int size)
    {
        // Neighbours are counted on a snapshot, so each result depends only on the input. Edge
        // rows and columns are never changed. An isolated painted texel (0 neighbours) is cleared,
        // and a gap with 3 painted neighbours is filled.
        var src = (bool[])m.Clone();
        for (var y = 1; y < size - 1; y++)
            for (var x = 1; x < size - 1; x++)
            {
                var i = y * size + x;
                var n = (src[i - 1] ? 1 : 0) + (src[i + 1] ? 1 : 0) + (src[i - size] ? 1 : 0) + (src[i + size] ? 1 : 0);
                if (src[i] && n <= 1) m[i] = false;
                else if (!src[i]) { if (n >= 3) m[i] = true; }
            }
    }

    /// <summary>
    /// Nearest-neighbour resampling to a square. An image that is already size×size comes back as
    /// the same instance, not a copy.
    /// </summary>
    internal static DecodedImage Resize(DecodedImage img, int size)
    {
        if (img.Width == size && img.Height == size) return img;
        var bgra = new byte[size * size * 4];
        for (var y = 0; y < size; y++)
        {
            // Samples at the source texel under the target's centre. Going from 128 to 64, y = 0
            // reads source row 1 and y = 63 reads row 127; the Min clamp keeps rounding inside the
            // image.
            var sy = Math.Min(img.Height - 1, (int)((y + 0.5) * img.Height / size));
            for (var x = 0; x < size; x++)
            {
                var sx = Math.Min(img.Width - 1, (int)((x + 0.5) * img.Width / size));
                // Copies one whole 4-byte BGRA texel per target texel. A non-square source is
                // stretched to the square.
                Buffer.BlockCopy(img.Bgra, (sy * img.Width + sx) * 4, bgra, (y * size + x) * 4, 4);
            }
        }
        return new DecodedImage(size, size, bgra);
    }

    /// <summary>
    /// An analysis result: the ordered part list, and the function that maps a set at a size to a
    /// part index per texel.
    /// </summary>
    private sealed class Analysis
    {
        public required List<SkinPartInfo> Parts { get; init; }
        public required Func<SkinTextureSet, int, byte[]> Map { get; init; }
    }

    /// <summary>A set's base name with its paint marker stripped, so a sibling can be recognised.</summary>
    internal static string Base(string path)
    {
        // Example: "x_black_red_dif.ddsc" and "x_black_silver_dif.ddsc" both reduce to "x", so
        // they count as siblings. The directory is dropped first.
        var b = Path.GetFileName(path).Replace("_dif.ddsc", "");
        foreach (var m in new[] { "_black_red", "_black_silver" }) b = b.Replace(m, "");
        return b;
    }

    /// <summary>An ATV's parts: paint found by comparing with the other colour variants on disk, the rest by mesh piece.</summary>
    private static Analysis AtvParts(SkinCatalog catalog, SkinItem item, List<SkinPiece> pieces, List<SkinTextureSet> sets)
    {
        // The list positions must stay in step with the byte constants below: panels 0, frame 1,
        // rims 2, seat 3, details 4.
        var parts = new List<SkinPartInfo>
        {
            new("panels", "Body panels", "panels", false, "Fenders, hood and side panels: the areas the factory colours paint"),
            new("frame", "Frame", "frame", true, "Frame, racks, bumpers and suspension arms"),
            new("rims", "Rims", "rims", true, "Wheel rims (tyres stay rubber)"),
            new("seat", "Seat", "seat", false, "The seat cover"),
            new("details", "Details", "details", true, "Engine, lights, brakes and fittings"),
        };
        // Every ATV diffuse texture in any ATV bundle: the paint variants to compare against.
        var variants = catalog.Items.Where(i => i.Kind == SkinKind.Atv).SelectMany(i => catalog.BundleInfo(i.Bundle)?.Entries ?? []).Where(e => e.EndsWith("_dif.ddsc", StringComparison.Ordinal) && e.Contains("/v001_car_atv/textures/", StringComparison.Ordinal)).Distinct().ToList();
        // Neutral is index 4, the "details" part, for covered texels that match no other rule.
        const byte Panels = 0, Frame = 1, Rims = 2, Seat = 3, Neutral = 4;
        // Seat triangles depend only on the geometry, so they are found once and filtered by set
        // in each map call.
        var seatTris = SeatTriangles(pieces);
        // Built anew for each requested set and size. Coverage, seat and wheel rasters and the
        // variant comparison all run at that size.
        Func<SkinTextureSet, int, byte[]> map = (set, size) =>
        {
            var result = new byte[size * size];
            Array.Fill(result, SkinSubject.None);
            var setNo  = sets.IndexOf(set);
            bool[] Region(Func<SkinPiece, bool> which) => SkinSubject.Coverage(pieces.Where(which).ToList(), setNo, size);
            var cover  = SkinSubject.Coverage(pieces, setNo, size);
            var frame  = Region(p => FrameParts.Any(f => p.Name.StartsWith(f, StringComparison.Ordinal)));
            var wheels = Region(p => p.Name.StartsWith("atv_wheel", StringComparison.Ordinal));
            // Keeps only seat triangles whose section uses this set. The length check skips pieces
            // that have no section sets.
            var seat   = SkinSubject.Raster(seatTris.Where(t => t.Piece.SectionSets.Length > 0 && SkinSubject.SetOfTriangle(t.Piece, t.T) == setNo).ToList(), size);
            // The MPM's first byte (blue in BGRA) tells rims from tyres further down.
            var mask   = set.Mpm == null ? null : SkinSubject.Resize(set.Mpm.Decode(size), size);
            var dif    = set.Dif == null ? null : SkinSubject.Resize(set.Dif.Decode(size), size);
            // Texels whose colour another set on disk paints differently are paint: the factory variants tell us where it is.
            var paint = new bool[size * size];
            // Siblings are other diffuses with the same base name; the set's own path is excluded.
            // A set whose diffuse couldn't be read has nothing to compare, so no texel is paint.
            foreach (var v in variants.Where(v => dif != null && v != set.DifPath && Base(v) == Base(set.DifPath)))
            {
                // A variant is read from the first bundle that holds it. A variant that can't be
                // found or read is skipped.
                if (catalog.Holders(v).FirstOrDefault() is not { } holder || catalog.ReadFile(v, holder.Hash) is not { } dds) continue;
                var tex = GameTexture.Parse(dds, catalog.Archives.Read(Path.ChangeExtension(v, ".hmddsc")), out _);
                // Only variants whose full width equals this set's diffuse are compared, so the
                // resized images line up texel for texel.
                if (tex == null || tex.Width != set.Dif.Width) continue;
                var other = SkinSubject.Resize(tex.Decode(size), size);
                // A texel is paint when any colour channel differs by more than 28 from any
                // sibling. For example, 50 against 90 in green is 40, which counts as paint.
                for (var i = 0; i < paint.Length; i++)
                    if (Math.Max(Math.Abs(dif.Bgra[i * 4] - other.Bgra[i * 4]), Math.Max(Math.Abs(dif.Bgra[i * 4 + 1] - other.Bgra[i * 4 + 1]),
                                                                                         Math.Abs(dif.Bgra[i * 4 + 2] - other.Bgra[i * 4 + 2]))) > 28) paint[i] = true;
            }
            // Cleaning runs once, after all siblings are merged, so speckle from any single
            // comparison is removed.
            Clean(paint, size);
            // Order of precedence: paint, then seat, then wheel texels with an MPM byte over 200
            // (rims), then frame. Wheel texels that fail the rim test, and texels no triangle
            // covers, stay None until Dilate fills them from a neighbour.
            for (var i = 0; i < result.Length; i++)
            {
                if (paint[i]) result[i] = Panels;
                else if (seat[i]) result[i] = Seat;
                else if (wheels[i] && mask != null && mask.Bgra[i * 4] > 200) result[i] = Rims;   // metal parts of the wheels
                else if (frame[i]) result[i] = Frame;
                else if (cover[i] && !wheels[i]) result[i] = Neutral;
            }
            // Six passes spread parts into None texels next to them so sampling near seams picks
            // up a real part.
            SkinSubject.Dilate(result, size, 6);
            return result;
        };
        return new Analysis { Parts = parts, Map = map };
    }

    /// <summary>Texture set of the section a triangle belongs to (-1 outside every section).</summary>
    private static int SetOfTriangle(SkinPiece piece, int tri) { var s = piece.Mesh.Sections; for (var i = 0; i < s.Count; i++) if (tri >= s[i].FirstIndex && tri < s[i].FirstIndex + s[i].IndexCount) return piece.SectionSets[i]; return -1; }

    /// <summary>Triangles of the body that lie where a seat sits: islands centred across, high up, mostly facing up and large enough.</summary>
    private static List<(SkinPiece Piece, int T)> SeatTriangles(List<SkinPiece> pieces)
    {
        // Only the piece named "atv_body" is searched. Its islands are judged by their
        // area-weighted centroid and by how much of their area faces along y.
        var result = new List<(SkinPiece Piece, int T)>();
        foreach (var piece in pieces.Where(p => p.Name == "atv_body"))
            foreach (var island in Islands(piece))
            {
                double area = 0, ax = 0, ay = 0, az = 0, flat = 0;
                foreach (var t in island.Tris)
                {
                    var p0 = Point(piece, t); var p1 = Point(piece, t + 1); var p2 = Point(piece, t + 2);
                    var ux = p1.X - p0.X; var uy = p1.Y - p0.Y; var uz = p1.Z - p0.Z;
                    var vx = p2.X - p0.X; var vy = p2.Y - p0.Y; var vz = p2.Z - p0.Z;
                    var nx = uy * vz - uz * vy; var ny = uz * vx - ux * vz; var nz = ux * vy - uy * vx;
                    // Half the length of the edge cross product is the triangle's area.
                    var a = Math.Sqrt((double)(nx * nx + ny * ny + nz * nz)) / 2;
                    area += a; ax += a * (p0.X + p1.X + p2.X) / 3; ay += a * (p0.Y + p1.Y + p2.Y) / 3; az += a * (p0.Z + p1.Z + p2.Z) / 3;
                    // The y part of the cross product is twice the area projected onto the
                    // horizontal plane, so flat/area is the fraction of the island facing up or
                    // down.
                    flat += Math.Abs(ny) / 2;
                }
                // Tiny islands are skipped before the centroid is divided by their area.
                if (area < 1.0 / 10000) continue;
                ax /= area; ay /= area; az /= area;
                // The centroid must be near x = 0, higher than 0.78, and have z between -0.30 and
                // 0.55. The island must also be more than 45% horizontal and larger than 0.02 in
                // area, both in the body's object-space units.
                if (Math.Abs(ax) < 0.22 && ay > 0.78 && az > -0.30 && az < 0.55 && flat / area > 0.45 && area > 0.02)
                    result.AddRange(island.Tris.Select(t => (piece, t)));
            }
        return result;
    }

    /// <summary>Object-space point of one mesh triangle corner.</summary>
    private static (float X, float Y, float Z) Point(SkinPiece p, int indexAt)
    {
        // The index buffer entry at indexAt gives the vertex. Its packed xyz is then moved by the
        // piece's world transform.
        var i = p.Mesh.Indices[indexAt];
        return TransformPoint(p.World, p.Mesh.Positions[i * 3], p.Mesh.Positions[i * 3 + 1], p.Mesh.Positions[i * 3 + 2]);
    }

    /// <summary>A weapon's parts: the mask channels ranked by area and metalness, plus a detached barrel where the model has one.</summary>
    private static Analysis WeaponParts(SkinItem item, List<SkinPiece> pieces, List<SkinTextureSet> sets, float[] bounds)
    {
        // Splits mask channels into parts by how much surface area each paints and how metallic
        // that area is. It may then split a long front island off the receiver as a barrel.
        var categoryName = item.Category;
        var parts = new List<SkinPartInfo>();
        var bow = categoryName is "Bows";
        var handgun = categoryName is "Handguns";
        // Extent along z. The barrel thresholds below are fractions of it, and the floor avoids a
        // zero length.
        var length = Math.Max(1e-3f, bounds[5] - bounds[2]);
        // Which editable texel belongs to which metal, accumulated over every painted set of the weapon.
        var area = new double[3];     // surface area per mask channel
        var metal = new double[3];    // how much of it is metal rather than polymer
        // Counts editable sets that have a mask; if there is at least one, the "details" part is
        // added.
        var sized = 0;
        for (var i = 0; i < sets.Count; i++)
        {
            var set = sets[i];
            if (!set.Editable || set.Mask == null) continue;
            sized++;
            // Classification runs at a fixed 256 regardless of texture size, which keeps it cheap.
            var mask = SkinSubject.Resize(set.Mask.Decode(256), 256);
            var mpm  = set.Mpm == null ? null : SkinSubject.Resize(set.Mpm.Decode(256), 256);
            foreach (var piece in pieces)
                for (var s = 0; s < piece.Mesh.Sections.Count; s++)
                {
                    if (piece.SectionSets[s] != i) continue;
                    var section = piece.Mesh.Sections[s];
                    for (var t = section.FirstIndex; t + 2 < section.FirstIndex + section.IndexCount; t += 3)
                    {
                        // Each triangle is classified by the single mask texel under its UV
                        // centroid and weighted by its object-space area.
                        var (a, uvX, uvY) = TriangleAreaAndUv(piece, t);
                        // Keeps only the fractional part of the UV, so tiled UVs fall in the first
                        // tile. A u of 1.25 lands on texel 64.
                        var px = (int)((uvX - Math.Floor(uvX)) * 256); var py = (int)((uvY - Math.Floor(uvY)) * 256);
                        var at = (Math.Clamp(py, 0, 255) * 256 + Math.Clamp(px, 0, 255)) * 4;
                        var ch = Channel(mask.Bgra[at + 2], mask.Bgra[at + 1], mask.Bgra[at]);
                        if (ch < 0) continue;
                        area[ch]  += a;
                        // Metal weight is the MPM's first byte over 255. Without an MPM each
                        // triangle counts as half metal.
                        metal[ch] += a * (mpm == null ? .5 : mpm.Bgra[at] / 255.0);
                    }
                }
        }
        var total = area.Sum();
        // Stores part keys rather than indices, because the parts are reordered later and indices
        // would go stale.
        string[] channelPart = ["", "", ""];    // the part key each mask channel paints
        // Adds a part only the first time its key is seen and returns the key either way, so
        // several channels can share a part.
        string AddPart(string key, string name, string role, bool isMetal, string hint)
        {
            if (!parts.Any(p => p.Key == key)) parts.Add(new(key, name, role, isMetal, hint));
            return key;
        }
        string FurniturePart() => bow ? AddPart("main", "Main finish", "furniture", false, "The bow's largest painted surfaces")
                                      : AddPart(handgun ? "grip" : "stock", handgun ? "Grip" : "Stock", "furniture", false,
                                                handgun ? "Grip panels" : "Stock, grip and fore-end");
        string ReceiverPart() => bow ? AddPart("second", "Second finish", "receiver", true, "The bow's second painted area")
                                     : AddPart("receiver", handgun ? "Frame" : "Receiver", "receiver", true,
                                               handgun ? "Frame, slide or cylinder" : "Action and receiver");
        // A channel is metal when at least three quarters of its area-weighted MPM value is metal.
        // It is only called for channels with area, so it never divides by zero.
        bool IsMetal(int c) => metal[c] / area[c] >= .75;
        if (total > 0)
        {
            // Channels that paint any area, largest first.
            var used  = Enumerable.Range(0, 3).Where(c => area[c] > 0).OrderByDescending(c => area[c]).ToList();
            // The largest metal channel is the receiver, the largest non-metal one the furniture; with no metal channel,
            // a second channel over 15% of the area stands in for the receiver.
            var receiver = used.FirstOrDefault(IsMetal, -1);
            // Like receiver above, -1 when no channel qualifies.
            var main     = used.FirstOrDefault(c => !IsMetal(c), -1);
            // Example: all-polymer areas R 0.6, G 0.3, B 0.1 give main = R, and G becomes the
            // receiver because 0.3 is more than 15% of 1.0.
            if (receiver < 0 && used.Count >= 2 && area[used[1]] > .15 * total) receiver = used[1];
            foreach (var c in used)
            {
                // Bows ignore metalness and rank by area: largest is main, second is the second
                // finish, and any others are accents.
                if (bow) channelPart[c] = c == used[0] ? FurniturePart() : c == used.ElementAtOrDefault(1) ? ReceiverPart() : AddPart("accents", "Accents", "accents", true, "Trim and fittings");
                else if (c == main) channelPart[c] = FurniturePart();
                else if (c == receiver) channelPart[c] = ReceiverPart();
                else if (IsMetal(c)) channelPart[c] = AddPart("accents", "Accents", "accents", true, "Sights, studs and smaller metal parts");
                else channelPart[c] = AddPart("trim", "Trim", "furniture", false, "A second non-metal area: pads, caps or inlays");
            }
        }
        // Sets with no mask are later split by their MPM into furniture and receiver, so both
        // parts must exist.
        if (sets.Any(s => s.Editable && s.Mask == null)) { FurniturePart(); ReceiverPart(); }
        if (sized > 0) AddPart("details", "Small parts", "details", true, "Bolt, trigger, screws and pads");

        // Barrel: an editable island long along z, slim across it and starting at the front of the bounds.
        var barrelTris = new Dictionary<int, List<(SkinPiece, int)>>();   // editable set -> triangles detached for it
        // A barrel is looked for only on non-bows that have a receiver part, because barrel texels
        // are taken from the receiver.
        if (!bow && parts.Any(p => p.Key == "receiver"))
        {
            foreach (var piece in pieces)
                foreach (var isl in Islands(piece))
                {
                    var set = isl.Set;
                    // Islands with no set (-1) or a non-editable set are never barrels.
                    if (set < 0 || !sets[set].Editable) continue;
                    var minAlong = float.MaxValue;
                    var maxAlong = float.MinValue;     // extent along the bore (z)
                    var minX = float.MaxValue;
                    var maxX = float.MinValue;
                    var minY = float.MaxValue;
                    var maxY = float.MinValue;
                    foreach (var t in isl.Tris)
                        for (var corner = 0; corner < 3; corner++)
                        {
                            var vi = piece.Mesh.Indices[t + corner];
                            var (wx, wy, wz) = TransformPoint(piece.World, piece.Mesh.Positions[vi * 3], piece.Mesh.Positions[vi * 3 + 1], piece.Mesh.Positions[vi * 3 + 2]);
                            minAlong = Math.Min(minAlong, wz); maxAlong = Math.Max(maxAlong, wz);
                            minX = Math.Min(minX, wx); maxX = Math.Max(maxX, wx);
                            minY = Math.Min(minY, wy); maxY = Math.Max(maxY, wy);
                        }
                    var lateral = Math.Max(maxX - minX, maxY - minY);
                    // Example with length 1: an island running from 0.02 past the front to 0.40,
                    // and 0.05 across, is a barrel for a long gun. Its z extent of 0.38 beats
                    // 0.22, its width 0.05 is under 0.09, and its start 0.02 is under 0.06.
                    var elongated = maxAlong - minAlong > (handgun ? .30f : .22f) * length && lateral < .09f * length && minAlong - bounds[2] < .06f * length;
                    if (!elongated) continue;
                    if (!barrelTris.TryGetValue(set, out var list)) barrelTris[set] = list = [];
                    list.AddRange(isl.Tris.Select(t => (piece, t)));
                }
            // With no barrel island, the receiver's name and hint say it also covers the barrel.
            // The index is always found because of the condition above.
            if (barrelTris.Count > 0) parts.Add(new("barrel", "Barrel", "barrel", true, "The barrel"));
            else { var j = parts.FindIndex(p => p.Key == "receiver"); parts[j] = parts[j] with { Name = handgun ? "Frame and barrel" : "Metalwork", Hint = "Receiver and barrel: one painted area on this model" }; }
        }
        string[] orderKeys = ["stock", "grip", "main", "trim", "receiver", "barrel", "second", "accents", "details"];
        // Every key the analysis adds is in orderKeys, so the parts come out in this fixed order.
        // Map calls look up part positions afterwards, by key.
        parts = [.. parts.OrderBy(p => Array.IndexOf(orderKeys, p.Key))];
        // Worked out once, so each map call doesn't search the part list again.
        var hasBarrel = parts.Any(p => p.Key == "barrel");

        Func<SkinTextureSet, int, byte[]> map = (set, size) =>
        {
            var result = new byte[size * size];
            Array.Fill(result, SkinSubject.None);
            // A set that isn't in the list gives -1 and then matches only sections with no set.
            var setNo = sets.IndexOf(set);
            var cover = SkinSubject.Coverage(pieces, setNo, size);
            // Receiver texels on a barrel island become the barrel.
            var barrel = hasBarrel && barrelTris.TryGetValue(setNo, out var bt) ? SkinSubject.Raster(bt, size) : null;
            // A key that isn't present casts to 255, which is None, so a missing barrel or
            // receiver never matches a real part.
            var receiverPart = SkinSubject.Index(parts, "receiver"); var barrelPart = SkinSubject.Index(parts, "barrel");
            if (set.Mask != null)
            {
                var m = SkinSubject.Resize(set.Mask.Decode(size), size);
                // Mask channel to part index for this ordering. Channels no part claimed map to
                // None.
                var byChannel = channelPart.Select(key => key.Length > 0 ? SkinSubject.Index(parts, key) : SkinSubject.None).ToArray();
                // Covered texels that no mask channel claims become the "details" part.
                var accent = SkinSubject.Index(parts, "details");
                for (var i = 0; i < result.Length; i++)
                {
                    var ch = Channel(m.Bgra[i * 4 + 2], m.Bgra[i * 4 + 1], m.Bgra[i * 4]);
                    // Masked sets classify every texel, covered or not, by its mask colour. Texels
                    // neither claimed nor covered stay None.
                    var part = ch >= 0 ? byChannel[ch] : cover[i] ? accent : SkinSubject.None;
                    // Receiver texels that a barrel island covers become the barrel part.
                    if (part == receiverPart && barrel != null && barrel[i]) part = barrelPart;
                    result[i] = part;
                }
            }
            else
            {
                // Without a mask the MPM decides: bright metalness is the receiver, the rest furniture.
                var mpm    = set.Mpm == null ? null : SkinSubject.Resize(set.Mpm.Decode(size), size);
                // For a set with no mask, the upper part is the main/grip/stock furniture and the
                // lower part is the second finish or receiver.
                var upper  = SkinSubject.Index(parts, bow ? "main" : handgun ? "grip" : "stock");
                // Texels whose MPM first byte is at least 192 go to the lower part. Without an MPM
                // every covered texel goes to the upper part.
                var lower  = SkinSubject.Index(parts, bow ? "second" : "receiver");
                for (var i = 0; i < result.Length; i++)
                {
                    if (!cover[i]) continue;
                    var part = mpm != null && mpm.Bgra[i * 4] >= 192 ? lower : upper;
                    if (part == receiverPart && barrel != null && barrel[i]) part = barrelPart;
                    result[i] = part;
                }
            }
            // Fills None texels from their neighbours, as on the ATV path.
            SkinSubject.Dilate(result, size, 6);
            return result;
        };
        return new Analysis { Parts = parts, Map = map };
    }

    /// <summary>Which mask channel paints this texel (0=R,1=G,2=B); -1 if none clearly does.</summary>
    private static int Channel(byte r, byte g, byte b)
    {
        // Red wins when it is over 127 and no smaller than the others; then green over 127 and at
        // least blue; then blue over 127. So (200, 180, 50) gives 0, (100, 200, 200) gives 1, and
        // (50, 50, 100) gives -1.
        if (r > 127 && r >= g && r >= b) return 0;
        if (g > 127 && g >= b) return 1;
        return b > 127 ? 2 : -1;
    }

    /// <summary>Surface area and the UV of a triangle's centroid.</summary>
    private static (double Area, double U, double V) TriangleAreaAndUv(SkinPiece piece, int t)
    {
        // The UV is the plain average of the corners, with no tiling. The caller wraps it into one
        // tile.
        var mesh = piece.Mesh;
        double u = 0, v = 0;
        for (var corner = 0; corner < 3; corner++)
        {
            var vi = mesh.Indices[t + corner];
            u += mesh.Uvs[vi * 2] / 3; v += mesh.Uvs[vi * 2 + 1] / 3;
        }
        // Area in object space.
        var p0 = Point(piece, t); var p1 = Point(piece, t + 1); var p2 = Point(piece, t + 2);
        double ux = p1.X - p0.X, uy = p1.Y - p0.Y, uz = p1.Z - p0.Z;
        double vx = p2.X - p0.X, vy = p2.Y - p0.Y, vz = p2.Z - p0.Z;
        // Cross product of two edges in object space. Half its length is the triangle's area.
        var cx = uy * vz - uz * vy; var cy = uz * vx - ux * vz; var cz = ux * vy - uy * vx;
        return (Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2, u, v);
    }
}
