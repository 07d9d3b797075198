using System.IO;
using System.Windows.Media.Imaging;

namespace Deadeye.GameData;

/// <summary>Mask pictures on disk, kept in a library where each is named by its content.</summary>
public static class SkinImages
{
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp"];
    public const long MaxBytes = 32L * 1024 * 1024;
    public const int MaxSide = 8192;

    /// <summary>Whether a file can be used as a mask: decodable and within reason.</summary>
    public static (int Width, int Height)? Check(string path, out string? problem)
    {
        problem = null;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) { problem = "The file doesn't exist."; return null; }
            if (!Extensions.Contains(fi.Extension.ToLowerInvariant())) { problem = "Use a PNG, JPEG or BMP picture."; return null; }
            if (fi.Length > MaxBytes) { problem = "The picture is over 32 MB."; return null; }
            using var s = File.OpenRead(path);
            // DelayCreation reads enough to learn the first frame's size without decoding its
            // pixels, so oversized pictures are rejected cheaply.
            var frame = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            if (frame.PixelWidth < 16 || frame.PixelHeight < 16) { problem = "The picture is smaller than 16×16."; return null; }
            if (frame.PixelWidth > MaxSide || frame.PixelHeight > MaxSide) { problem = $"The picture is bigger than {MaxSide}×{MaxSide}."; return null; }
            return (frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException or UnauthorizedAccessException or ArgumentException)
        { problem = "The file isn't a picture Deadeye can read."; return null; }
    }

    /// <summary>Copies a picture into the library and names it by content, so the same file picked twice
    /// is stored once and a recipe says which picture to use rather than where it happened to live.</summary>
    public static string Import(string path, string folder)
    {
        var bytes = File.ReadAllBytes(path);
        // The first 16 hex characters of the hash, lower-cased, plus the lower-cased extension,
        // e.g. "3f9a0c1b7d2e4a65.png". The same bytes under .jpg and .jpeg get two names.
        string name = SkinInstaller.Sha256(bytes)[..16].ToLowerInvariant() + Path.GetExtension(path).ToLowerInvariant();
        Directory.CreateDirectory(folder);
        string dst = Path.Combine(folder, name);
        // A name that already exists is taken to hold the same content and isn't rewritten.
        if (!File.Exists(dst)) File.WriteAllBytes(dst, bytes);
        return name;
    }

    /// <summary>A library picture by name, or null if it's gone or can't be read.</summary>
    public static DecodedImage? Load(string folder, string name)
    {
        // GetFileName drops any directory part of name, so only files directly in folder are read.
        string p = Path.Combine(folder, Path.GetFileName(name));
        if (!File.Exists(p)) return null;
        try
        {
            using var s = File.OpenRead(p);
            // OnLoad decodes everything before the stream is closed. The conversion yields Bgra32
            // with a stride of width × 4.
            var frame = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var bgra = new FormatConvertedBitmap(frame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var px = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(px, bgra.PixelWidth * 4, 0);
            return new DecodedImage(bgra.PixelWidth, bgra.PixelHeight, px);
        }
        catch (Exception e) when (e is IOException or NotSupportedException or FileFormatException) { return null; }
    }

    public static void SavePng(DecodedImage img, string path)
    {
        // Expects Bgra to hold Width × Height × 4 bytes, rows packed with no padding.
        var src = BitmapSource.Create(img.Width, img.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, img.Bgra, img.Width * 4);
        var e = new PngBitmapEncoder();
        e.Frames.Add(BitmapFrame.Create(src));
        using var f = File.Create(path);
        e.Save(f);
    }
}
