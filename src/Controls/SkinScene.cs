using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Deadeye.GameData;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace Deadeye.Controls;

/// <summary>
/// A skin subject's pieces as frozen WPF meshes, one per (mesh section, skin set, paint part). Within a section the triangles
/// are grouped by the paint part that the set's preview mask puts under them; sets that are not editable or carry no preview
/// mask keep the section in one group.
/// </summary>
public sealed class SkinScene
{
    // A section's triangles per skin set, keyed by the paint part the set's preview mask puts under the triangle's texture
    // centre (-1: the mask has no part there, or there is no mask).
    public static SkinScene Build(SkinSubject subject)
    {
        var groups = new List<Group>();

        foreach (var piece in subject.Pieces)
        {
            var world = piece.World;

            // WPF Matrix3D uses row vectors, so world[12..14] become the translation (OffsetX,
            // OffsetY, OffsetZ).
            var transform = new Matrix3D(
                world[0], world[1], world[2], world[3], world[4], world[5], world[6], world[7],
                world[8], world[9], world[10], world[11], world[12], world[13], world[14], world[15]);

            var mesh = piece.Mesh;

            for (var i = 0; i < mesh.Sections.Count; i++)
            {
                var section = mesh.Sections[i];
                var set = piece.SectionSets[i];
                // A negative set index means the section has no skin set, so all its triangles
                // stay in part -1.
                var skin = set >= 0 ? subject.Sets[set] : null;

                // per section, the triangles grouped by paint part; a triangle stays whole, by the part at its texture centre
                var byPart = new Dictionary<int, List<int>>();

                // The bound skips a trailing one or two indices when IndexCount is not a multiple
                // of 3, so only whole triangles are read.
                for (var triangle = section.FirstIndex; triangle + 2 < section.FirstIndex + section.IndexCount; triangle += 3)
                {
                    var part = -1;

                    if (skin is { Editable: true, PreviewParts: { Length: > 0 } })
                    {
                        double u = 0, v = 0;

                        for (var c = 0; c < 3; c++)
                        {
                            var node = mesh.Indices[triangle + c];

                            u += mesh.Uvs[node * 2] / 3f;
                            v += mesh.Uvs[node * 2 + 1] / 3f;
                        }

                        var size = skin.PreviewSize;
                        // Only the fractional part is used, so tiled or negative UVs wrap into the
                        // mask: at size 256, u = 1.25 gives pixel 64 and u = -0.25 gives pixel
                        // 192. The clamp keeps rounding at the top edge inside the mask.
                        var px = Math.Clamp((int)((u - Math.Floor(u)) * size), 0, size - 1);
                        var py = Math.Clamp((int)((v - Math.Floor(v)) * size), 0, size - 1);
                        var p = skin.PreviewParts[py * size + px];

                        // Mask value 255 means no part, which falls into the same -1 group as
                        // unmasked sections.
                        part = p != 255 ? p : -1;
                    }

                    if (!byPart.TryGetValue(part, out var triangles))
                        byPart[part] = triangles = [];

                    triangles.Add(triangle);
                }

                foreach (var (part, triangles) in byPart)
                {
                    var positions = new Point3DCollection();
                    var normals = new Vector3DCollection();
                    var coords = new PointCollection();
                    var triangleIndices = new Int32Collection(triangles.Count * 3);
                    // Each group gets its own compact vertex list. A vertex used by triangles of
                    // two parts is copied into both groups.
                    var remap = new Dictionary<int, int>();

                    foreach (var triangle in triangles)
                    {
                        for (var corner = 0; corner < 3; corner++)
                        {
                            var node = mesh.Indices[triangle + corner];

                            if (!remap.TryGetValue(node, out var index))
                            {
                                remap[node] = index = remap.Count;
                                positions.Add(new Point3D(mesh.Positions[node * 3], mesh.Positions[node * 3 + 1], mesh.Positions[node * 3 + 2]));
                                normals.Add(new Vector3D(mesh.Normals[node * 3], mesh.Normals[node * 3 + 1], mesh.Normals[node * 3 + 2]));
                                coords.Add(new Point(mesh.Uvs[node * 2], mesh.Uvs[node * 2 + 1]));
                            }

                            triangleIndices.Add(index);
                        }
                    }

                    var geometry = new MeshGeometry3D
                    {
                        Positions = positions,
                        Normals = normals,
                        TextureCoordinates = coords,
                        TriangleIndices = triangleIndices,
                    };

                    // Once frozen, the geometry can no longer change and can be read from threads
                    // other than the one that built it.
                    geometry.Freeze();
                    groups.Add(new Group(geometry, transform, set, part));
                }
            }
        }

        var bounds = subject.Bounds;

        return new SkinScene
        {
            Subject = subject,
            Groups = groups,
            Center = new Point3D((bounds[0] + bounds[3]) / 2, (bounds[1] + bounds[4]) / 2, (bounds[2] + bounds[5]) / 2),
            Size = Math.Max(0.05, Math.Max(bounds[3] - bounds[0], Math.Max(bounds[4] - bounds[1], bounds[5] - bounds[2]))),
        };
    }

    /// <summary>A decoded image as a frozen WPF bitmap, its transparency alpha.</summary>
    public static BitmapSource Bitmap(DecodedImage image)
    {
        // The stride is 4 bytes per Bgra32 pixel, so Bgra must hold at least Width × Height × 4
        // bytes.
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, image.Bgra, image.Width * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>One drawn piece: the triangles of paint part <see cref="Part"/> in a section drawn with skin set <see cref="Set"/>, placed by <see cref="Transform"/>.</summary>
    public sealed record Group(MeshGeometry3D Geometry, Matrix3D Transform, int Set, int Part);

    public required SkinSubject Subject { get; init; }

    /// <summary>What is drawn, in subject-relative coordinates.</summary>
    public required IReadOnlyList<Group> Groups { get; init; }

    /// <summary>The subject's bounding box center.</summary>
    public required Point3D Center { get; init; }

    /// <summary>The bounding box's longest side.</summary>
    public required double Size { get; init; }
}
