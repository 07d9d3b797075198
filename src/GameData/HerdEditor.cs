using System.Buffers.Binary;
using System.IO;

namespace Deadeye.GameData;

/// <summary>The outcome of applying a manifest's herd changes.</summary>
public sealed record HerdResult(int Added, int Removed, int NewHerds, List<string> Problems);

/// <summary>
/// Adds animals to a population's herds or removes them. The file is only replaced once the
/// result reads back as expected.
/// </summary>
public static class HerdEditor
{
    public const int AnimalSize = 32;
    public const int GroupSize = 48;

    /// <summary>The most animals a herd may contain.</summary>
    public const int MaxHerdSize = 12;

    public static HerdResult Apply(string path, IReadOnlyCollection<HerdChange> changes)
    {
        var raw = File.ReadAllBytes(path);
        var buf = SaveContainer.Unpack(raw);
        var doc = AdfDocument.Parse(buf);
        var problems = new List<string>();
        var added = 0;
        var removed = 0;
        const int newHerds = 0;

        // Adds animals to one herd: the grown array goes to the end of the instance.
        void AddTo(HerdChange c)
        {
            // Parses again for each add, because an earlier Grow replaced buf and moved offsets.
            // The outer doc describes only the original layout.
            var doc = AdfDocument.Parse(buf);
            var (countHeader, targetBase, count) = ArrayAt(
                doc,
                "Populations", c.Population,
                "Groups", c.Group,
                "Animals");
            // The herd must still hold the count the caller saw. Otherwise only this change is
            // skipped and the remaining changes still apply.
            if (count != c.ExpectedCount)
            {
                problems.Add($"{c.Label}: the herd changed in the game since (it has {count} animals now)");
                return;
            }

            // Nobody tells us what the blank bytes in each record mean, but the herd's animals
            // already carry a plausible value in every one of them — copy the whole record
            // and overwrite what we do know.
            if (count == 0)
            {
                // A new animal copies an existing record, and an empty herd has none.
                problems.Add(c.Label + ": an empty herd has no animal to model new ones on");
                return;
            }

            // The herd's first animal is the template for every new one.
            var template = buf.AsSpan(targetBase, AnimalSize).ToArray();
            var block = c.Add.Select(b => Animal(template, b)).ToList();

            // Only as many animals as the herd has room for are added.
            var fit = Math.Min(block.Count, MaxHerdSize - count);
            // fit is zero or below once the herd holds MaxHerdSize animals or more.
            if (fit <= 0)
            {
                problems.Add($"{c.Label}: the herd is already at {MaxHerdSize} animals");
                return;
            }

            // With 3 animals and fit 2, this is 160 bytes. The old animals come first and the new
            // ones start at 96 and 128.
            var bytes = new byte[(count + fit) * AnimalSize];
            buf.AsSpan(targetBase, count * AnimalSize).CopyTo(bytes);
            for (var i = 0; i < fit; i++)
            {
                block[i].CopyTo(bytes, (count + i) * AnimalSize);
            }

            // The old array stays where it was. Only the header is repointed to the copy Grow
            // appended.
            var (grown, blockAt) = Grow(buf, doc, bytes);
            buf = grown;
            // blockAt is the block's offset within the instance. ArrayAt adds the instance's offset
            // back to find it.
            WriteArray(buf, countHeader, blockAt, count + fit);
            added += fit;
        }

        foreach (var c in changes)
        {
            if (c.NewHerd)
            {
                problems.Add(c.Label + ": new herds aren't supported (the game crashes loading them)");
                continue;
            }

            // A change with animals to add only adds, and any RemoveSeeds on it are ignored.
            if (c.Add.Count > 0)
            {
                AddTo(c);
                continue;
            }

            if (c.RemoveSeeds.Count == 0)
            {
                continue;
            }

            var adDoc = AdfDocument.Parse(buf);
            var (countHeader, targetBase, count) = ArrayAt(
                adDoc,
                "Populations", c.Population,
                "Groups", c.Group,
                "Animals");
            if (count != c.ExpectedCount)
            {
                problems.Add($"{c.Label}: the herd changed in the game since (it has {count} animals now)");
                continue;
            }

            var kept = new List<byte[]>();
            for (var j = 0; j < count; j++)
            {
                var a = buf.AsSpan(targetBase + j * AnimalSize, AnimalSize).ToArray();
                // The seed at offset 16 identifies an animal. Every animal with a listed seed is
                // removed, so animals sharing a seed go together.
                if (!c.RemoveSeeds.Contains(BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(16))))
                {
                    kept.Add(a);
                }
            }

            if (kept.Count == count)
            {
                problems.Add(c.Label + ": those animals aren't in the herd any more");
                continue;
            }

            // An emptied herd could not be added to later, since AddTo needs an existing record to
            // copy.
            if (kept.Count == 0)
            {
                problems.Add(c.Label + ": a herd keeps at least one animal");
                continue;
            }

            // Removing keeps the array's size: the survivors are compacted to its front and the
            // tail cleared.
            for (var j = 0; j < count; j++)
            {
                if (j < kept.Count)
                {
                    kept[j].CopyTo(buf, targetBase + j * AnimalSize);
                }
                else
                {
                    buf.AsSpan(targetBase + j * AnimalSize, AnimalSize).Clear();
                }
            }

            // Only the count at header+8 changes. The array pointer stays, and the cleared slots
            // past the count remain in the file.
            BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(countHeader + 8), (ulong)kept.Count);
            removed += count - kept.Count;
        }

        // When nothing was applied, the file is left untouched.
        if (added + removed == 0)
        {
            return new HerdResult(0, 0, 0, problems);
        }

        // Prove every herd that wasn't asked for reads back unchanged before anything on disk
        // changes.
        var reread = AdfDocument.Parse(buf);
        var root1 = (Dictionary<string, object?>)doc.Read(0)!;
        var root2 = (Dictionary<string, object?>)reread.Read(0)!;
        // Rejected changes are in this set too, so their herds are not compared either.
        var touched = changes.Select(c => (c.Population, c.Group)).ToHashSet();
        var pops1 = (List<object?>)root1["Populations"]!;
        var pops2 = (List<object?>)root2["Populations"]!;
        if (pops1.Count != pops2.Count)
        {
            throw new InvalidDataException("The edited population didn't read back as expected; nothing was written.");
        }

        for (var pi = 0; pi < pops1.Count; pi++)
        {
            var g1 = (List<object?>)((Dictionary<string, object?>)pops1[pi]!)["Groups"]!;
            var g2 = (List<object?>)((Dictionary<string, object?>)pops2[pi]!)["Groups"]!;
            for (var gi = 0; gi < g1.Count; gi++)
            {
                if (touched.Contains((pi, gi)))
                {
                    continue;
                }

                if (!SameHerd((Dictionary<string, object?>)g1[gi]!, (Dictionary<string, object?>)g2[gi]!))
                {
                    throw new InvalidDataException("The edited population didn't read back as expected; nothing was written.");
                }
            }
        }

        var repacked = SaveContainer.Pack(raw, buf);
        // The bytes written must unpack to exactly the buffer that was just checked.
        if (!SaveContainer.Unpack(repacked).AsSpan().SequenceEqual(buf))
        {
            throw new InvalidDataException("The repacked population didn't read back identically; nothing was written.");
        }

        // Writing a side file and moving it over means the save is replaced only once the whole
        // file is on disk.
        var tmp = path + ".deadeye-tmp";
        File.WriteAllBytes(tmp, repacked);
        File.Move(tmp, path, overwrite: true);
        return new HerdResult(added, removed, newHerds, problems);
    }

    /// <summary>Compares two herds' spawn area and their animals' seed, weight and gender.</summary>
    private static bool SameHerd(Dictionary<string, object?> a, Dictionary<string, object?> b)
    {
        var aa = (List<object?>)a["Animals"]!;
        var ba = (List<object?>)b["Animals"]!;
        if (aa.Count != ba.Count || !Equals(a["SpawnAreadId"], b["SpawnAreadId"]))
        {
            return false;
        }

        for (var i = 0; i < aa.Count; i++)
        {
            if (!Equals(((Dictionary<string, object?>)aa[i]!)["VisualVariationSeed"], ((Dictionary<string, object?>)ba[i]!)["VisualVariationSeed"])
                || !Equals(((Dictionary<string, object?>)aa[i]!)["Weight"], ((Dictionary<string, object?>)ba[i]!)["Weight"])
                || !Equals(((Dictionary<string, object?>)aa[i]!)["Gender"], ((Dictionary<string, object?>)ba[i]!)["Gender"]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>One new animal, copying every byte this file doesn't tell us about from a template.</summary>
    private static byte[] Animal(byte[] template, NewAnimal a)
    {
        var buf = (byte[])template.Clone();
        // Layout: gender at 0, weight at 4, score at 8, flags at 12, seed at 16. Byte 13 is always
        // zeroed, and every other byte comes from the template.
        buf[0] = a.Gender;
        BinaryPrimitives.WriteSingleLittleEndian(buf.AsSpan(4), a.Weight);
        BinaryPrimitives.WriteSingleLittleEndian(buf.AsSpan(8), a.Score);
        buf[12] = a.Flags;
        buf[13] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(16), a.Seed);
        return buf;
    }

    /// <summary>An array's count header, its absolute file offset, its element count.</summary>
    private static (int Header, int Base, int Count) ArrayAt(AdfDocument doc, params object[] path)
    {
        var p = doc.Locate(0, path);
        var b = doc.Buffer;
        var rel = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p));
        var n = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(p + 8));
        // The cap also keeps the casts to int below from overflowing.
        if (n > 1_000_000)
        {
            throw new InvalidDataException("An array in the population looks wrong; nothing was written.");
        }

        // The element address is the container base, plus the instance offset, plus the header's
        // relative offset.
        return (p, doc.Base + (int)doc.Instances[0].Offset + (int)rel, (int)n);
    }

    private static void WriteArray(byte[] buf, int header, uint rel, int count)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(header), rel);
        BinaryPrimitives.WriteUInt64LittleEndian(buf.AsSpan(header + 8), (ulong)count);
    }

    /// <summary>
    /// Appends a block at the instance's end, then shifts every root pointer that pointed at or
    /// past that end. Returns the grown buffer and the block's offset within the instance.
    /// </summary>
    internal static (byte[], uint) Grow(byte[] buf, AdfDocument doc, byte[] block)
    {
        var containerBase = doc.Base;
        var inst = doc.Instances[0];
        // The pointer shifting below assumes the instance is the only one.
        if (doc.Instances.Count != 1)
        {
            throw new InvalidDataException("This population has more than one instance; nothing was written.");
        }

        var end = inst.Offset + inst.Size;
        // Pads end up to the next multiple of 16. For example, end 4660 gives gap 12.
        var gap = (0u - end) & 15;
        // & binds looser than +, so this is gap plus block rounded up to 16. Gap 12 with a
        // 128-byte block gives 144. Data after the insert therefore stays 16-aligned.
        var delta = (int)gap + block.Length + 15 & ~15;
        var grown = new byte[buf.Length + delta];

        uint U(int at) => BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(containerBase + at));
        void Shift(int at)
        {
            var v = U(at);
            // Zero is treated as no pointer and left alone.
            if (v != 0 && v >= end)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(grown.AsSpan(containerBase + at), v + (uint)delta);
            }
        }

        // The gap and the trailing padding stay zero because a new array starts zeroed.
        Array.Copy(buf, 0, grown, 0, containerBase + (int)end);
        block.CopyTo(grown, containerBase + (int)end + (int)gap);
        Array.Copy(buf, containerBase + (int)end, grown, containerBase + (int)end + delta, buf.Length - containerBase - (int)end);

        // The header's offsets past the instance's end move with the block, as do the size at
        // offset 40 and the instance's recorded size.
        Shift(12);
        Shift(20);
        Shift(28);
        Shift(36);
        BinaryPrimitives.WriteUInt32LittleEndian(grown.AsSpan(containerBase + 40), U(40) + (uint)delta);
        // Reads offset 12's pointer moved by delta, so the table it points at must lie past the
        // instance's end.
        var rootPointer = (int)U(12) + delta;
        BinaryPrimitives.WriteUInt32LittleEndian(grown.AsSpan(containerBase + rootPointer + 12), inst.Size + (uint)delta);
        // With end 4660, gap 12 and instance offset 4096, the block sits at 576 within the
        // instance.
        return (grown, end + gap - inst.Offset);
    }
}
