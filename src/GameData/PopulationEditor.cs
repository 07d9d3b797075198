using System.IO;

namespace Deadeye.GameData;

/// <summary>
/// Writes flat animal edits into a population file. Every write is verified — the record id and the
/// animal's own seed must still be there — and the file's size never changes.
/// </summary>
public static class PopulationEditor
{
    public static string FileFor(string saveFolder, int reserve) =>
        Path.Combine(saveFolder, $"animal_population_{reserve}");

    /// <param name="wipes">
    /// Hunting-pressure cells to zero; a wipe without cells clears the whole map.
    /// </param>
    public static EditResult Apply(string path, IReadOnlyCollection<AnimalEdit> edits,
        IReadOnlyCollection<PressureWipe>? wipes = null, IReadOnlyCollection<SpawnEdit>? spawns = null)
    {
        // The original bytes are kept because Pack repacks the edited buffer against them.
        byte[] raw = File.ReadAllBytes(path);
        AdfDocument doc = AdfDocument.Parse(SaveContainer.Unpack(raw));
        byte[] buf = doc.Buffer;

        var notes = new List<string>();
        var done = new List<AnimalEdit>();
        int applied = 0, skipped = 0;

        foreach (AnimalEdit e in edits)
        {
            object[] Field(string name) => ["Populations", e.Population, "Groups", e.Group, "Animals", e.Animal, name];

            int idAt;
            // A missing path throws InvalidDataException. That means the animal no longer exists,
            // so it is skipped rather than failing the whole batch.
            try { idAt = doc.Locate(0, Field("Id")); }
            catch (InvalidDataException) { skipped++; notes.Add($"{e.Label}: no longer in the population"); continue; }

            int seedAt = doc.Locate(0, Field("VisualVariationSeed"));
            // When ExpectedSeed is 0, only the record id is checked.
            if (BitConverter.ToUInt32(buf, idAt) != e.RecordId
                || (e.ExpectedSeed != 0 && BitConverter.ToUInt32(buf, seedAt) != e.ExpectedSeed))
            {
                skipped++; notes.Add($"{e.Label}: replaced by another animal since");
                continue;
            }

            // Every write overwrites bytes in place at located offsets, which is why the file size
            // never changes. Gender and Flags are one byte each.
            if (e.Gender is { } gender)
                buf[doc.Locate(0, Field("Gender"))] = gender;
            if (e.Weight is { } weight)
                BitConverter.TryWriteBytes(buf.AsSpan(doc.Locate(0, Field("Weight"))), weight);
            if (e.Score is { } score)
                BitConverter.TryWriteBytes(buf.AsSpan(doc.Locate(0, Field("Score"))), score);
            if (e.Seed is { } seed)
                BitConverter.TryWriteBytes(buf.AsSpan(doc.Locate(0, Field("VisualVariationSeed"))), seed);

            if (e.Flags is { } flags)
                buf[doc.Locate(0, [.. Field("FeatureModifiers"), "Flags"])] = flags;

            applied++;
            done.Add(e);   // hand back exactly what landed, so the ledger never logs a skipped write
        }

        int wiped = 0;
        if (wipes is { Count: > 0 })
        {
            var map = (List<object>)((Dictionary<string, object>)doc.Read(0))["HuntingPressureMap"]!;
            // Offset of the first cell, with one byte per cell. It is -1 for an empty map, which
            // makes every wipe a no-op.
            int block = map.Count == 0 ? -1 : doc.Locate(0, ["HuntingPressureMap", 0]);
            foreach (PressureWipe w in wipes)
                foreach (int cell in w.Cells ?? Enumerable.Range(0, map.Count))
                    if (block >= 0 && cell >= 0 && cell < map.Count && buf[block + cell] != 0)
                    {
                        buf[block + cell] = 0;
                        wiped++;
                    }
        }

        // Queued spawns: each is checked against the gender and weight it was staged from, so a spawn the
        // game has used since is left alone.
        var appliedSpawns = new List<SpawnEdit>();
        foreach (SpawnEdit s in spawns ?? [])
        {
            object[] F(string field) => ["Populations", s.Population, "RepopulateData", s.Index, field];
            int genderAt;
            try { genderAt = doc.Locate(0, F("Gender")); }
            catch (InvalidDataException)
            {
                skipped++; notes.Add($"{s.Label}: the game has used that spawn since"); continue;
            }
            int weightAt = doc.Locate(0, F("Weight"));

            // Weight is compared with a 0.01 tolerance. For example, a staged 84.50 still matches
            // 84.505 but not 84.52.
            if (buf[genderAt] != s.ExpectedGender
                || Math.Abs(BitConverter.ToSingle(buf, weightAt) - s.ExpectedWeight) > 0.01f)
            {
                skipped++; notes.Add($"{s.Label}: the game has used that spawn since");
                continue;
            }

            if (s.Gender is { } newGender)
                buf[genderAt] = newGender;
            if (s.Weight is { } newWeight)
                BitConverter.TryWriteBytes(buf.AsSpan(weightAt), newWeight);
            if (s.Score is { } newScore)
                BitConverter.TryWriteBytes(buf.AsSpan(doc.Locate(0, F("Score"))), newScore);

            appliedSpawns.Add(s);
        }

        // With nothing changed, the file is never touched, though skip notes are still returned.
        if (applied == 0 && wiped == 0 && appliedSpawns.Count == 0)
            return new EditResult(0, skipped, notes);

        byte[] packed = SaveContainer.Pack(raw, buf);

        // Prove the repack before it can ever replace the game's file.
        byte[] verify = SaveContainer.Unpack(packed);
        if (!verify.AsSpan().SequenceEqual(buf))
            throw new InvalidDataException("The repacked population didn't read back identically; nothing was written.");

        // Written to a temporary file first and then moved over the original, so a failed write
        // leaves the game's file as it was.
        string temp = path + ".deadeye-tmp";
        File.WriteAllBytes(temp, packed);
        File.Move(temp, path, overwrite: true);

        // The applied count covers animal edits and spawns. Cleared pressure cells are reported
        // separately.
        return new EditResult(applied + appliedSpawns.Count, skipped, notes)
            { AppliedEdits = done, PressureCellsCleared = wiped, AppliedSpawns = appliedSpawns };
    }
}
