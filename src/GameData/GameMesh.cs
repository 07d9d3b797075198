namespace Deadeye.GameData;

/// <summary>
/// A render-ready mesh: positions, normals and uvs, triangle indices and the mesh's
/// submeshes, one per material the mesh uses.
/// </summary>
public sealed class GameMesh
{
    public required float[] Positions { get; init; }
    public required float[] Normals { get; init; }
    public required float[] Uvs { get; init; }
    public required int[] Indices { get; init; }
    /// <summary>
    /// Sections index into Indices, three indices per triangle.
    /// </summary>
    public required IReadOnlyList<MeshSection> Sections { get; init; }
    /// <summary>
    /// Positions hold three floats per vertex.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
}

/// <summary>One of a mesh's submeshes: the material it uses and the triangles (indices, 3 each) it covers.</summary>
public sealed record MeshSection(uint Material, int FirstIndex, int IndexCount);

/// <summary>A model's own build of a mesh: which mesh it draws (the mesh file's hash) and, in
/// submesh order, each one's own material and textures.</summary>
public sealed class GameModel
{
    public required uint Mesh { get; init; }
    /// <summary>
    /// One material per submesh, in the same order as the mesh's sections.
    /// </summary>
    public required IReadOnlyList<GameMaterial> Materials { get; init; }
}

/// <summary>A material and the textures it carries.</summary>
public sealed record GameMaterial(uint Name, IReadOnlyList<uint> Textures);
