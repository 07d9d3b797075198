using Deadeye.Interop;

namespace Deadeye.Views;

/// <summary>
/// Everything the preview needs to draw one shot: the arc, where the target is now, where it
/// is predicted to be, and your own aim point, plus a label.
/// </summary>
public sealed record ShotPreview(
    IReadOnlyList<Vec3> Arc,
    Vec3 Now,
    Vec3 Predicted,
    Vec3 Yours,
    string Label);
