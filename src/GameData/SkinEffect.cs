/*
 * Immutable record of one skin effect's text labels and three numeric parameters, compared by
 * value.
 */
using System.Text.Json.Serialization;

namespace Deadeye.GameData;

public sealed record SkinEffect(
    string Id, string Name, string Hint,
    double Roughness, double Metal, double Keep);
