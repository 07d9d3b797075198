using System.Text.Json;

namespace Deadeye.Core;

/// <summary>A value read by <see cref="JsonFile.Load{T}"/>, with why the fallback was used for a file that is there.</summary>
public sealed record JsonLoad<T>(T Value, string? Warning);

/// <summary>Reads and writes the app's small JSON files.</summary>
public static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>Reads <paramref name="path"/>; a missing file gives the fallback, an empty or broken one the fallback and a warning, never an exception.</summary>
    public static JsonLoad<T> Load<T>(string path, Func<T> fallback)
    {
        try
        {
            if (!File.Exists(path)) return new(fallback(), null);
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            return value is null ? new(fallback(), $"{Path.GetFileName(path)} is empty; starting empty") : new(value, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Log.Warn($"{path} not read ({e.Message})");
            return new(fallback(), $"{Path.GetFileName(path)} couldn't be read ({e.Message}); starting empty");
        }
    }

    /// <summary>Writes <paramref name="value"/>, creating the folder. Throws IOException or UnauthorizedAccessException.</summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}
