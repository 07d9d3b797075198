using Deadeye.Domain;

namespace Deadeye.ViewModels;

/// <summary>A spot from this session to step to.</summary>
public sealed record TeleportTarget(Vec2 Point, double? Ground, string Label, double? AtLeast = null);
