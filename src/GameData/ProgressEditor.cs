using System.IO;

namespace Deadeye.GameData;

// Rewrites thp_player_profile_adf's Cash/SkillPoints/PerkPoints in place. Only existing 32-bit fields are
// overwritten; the repacked file is read back and checked before it replaces the original.
public static class ProgressEditor
{
    public const string FileName = "thp_player_profile_adf";

    public static string FileFor(string saveFolder) => Path.Combine(saveFolder, FileName);

    public static void Apply(string path, PendingProgress edit)
    {
        var bytes = File.ReadAllBytes(path);
        var doc = AdfDocument.Parse(SaveContainer.Unpack(bytes));
        // Record 0 is the profile root, and it must read as a field map.
        if (doc.Read(0) is not Dictionary<string, object?> root)
        {
            throw new InvalidDataException("The hunter profile didn't read as expected; nothing was written.");
        }

        var buf = doc.Buffer;

        // A throw here leaves the file untouched. Edits go only to the in-memory buffer until the
        // final move.
        void Put(string field, long value)
        {
            // fields are 32-bit on disk; only ever overwrites one of those, never inserts
            if (!root.TryGetValue(field, out var existing) || existing is not uint)
            {
                throw new InvalidDataException($"The hunter profile's {field} isn't in the expected format; nothing was written.");
            }

            // The value is already clamped to the caps, so the uint cast never wraps.
            BitConverter.TryWriteBytes(buf.AsSpan(doc.Locate(0, field)), (uint)value);
        }

        if (edit.Cash is { } c)
        {
            // For example, -5 becomes 0 and 2,000,000,000 becomes 1,000,000,000.
            Put("Cash", Math.Clamp(c, 0L, PendingProgress.MaxCash));
        }

        if (edit.SkillPoints is { } sp)
        {
            Put("SkillPoints", Math.Clamp(sp, 0, PendingProgress.MaxPoints));
        }

        if (edit.PerkPoints is { } perk)
        {
            Put("PerkPoints", Math.Clamp(perk, 0, PendingProgress.MaxPoints));
        }

        // With nothing pending no Put ran, the buffer is unchanged, and the file is not rewritten.
        if (edit.Count == 0)
        {
            return; // nothing pending; nothing to write
        }

        var written = SaveContainer.Pack(bytes, buf);
        // The packed bytes must unpack to exactly the edited buffer before anything touches disk.
        if (!SaveContainer.Unpack(written).AsSpan().SequenceEqual(buf))
        {
            throw new InvalidDataException("The repacked hunter profile didn't read back identically; nothing was written.");
        }

        var tmp = path + ".deadeye-tmp"; // temp+rename for atomicity
        // The temp file sits beside the original. If the write fails, the profile is never
        // replaced.
        File.WriteAllBytes(tmp, written);
        File.Move(tmp, path, overwrite: true);
    }
}
