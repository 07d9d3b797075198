namespace Deadeye.GameData;

/// <summary>A profile's save folder and when it was last written.</summary>
public sealed record SaveFolder(string Path, string ProfileId, DateTime LastWriteUtc);
