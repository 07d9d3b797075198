namespace Deadeye.Controls;

/// <summary>How the skin preview is lit; Studio is the default.</summary>
public enum PreviewLighting { Studio, Daylight, Shade }
