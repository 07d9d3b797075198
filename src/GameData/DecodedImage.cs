namespace Deadeye.GameData;

/// <summary>Decoded image: width, height and B8G8R8A8 pixels.</summary>
public sealed record DecodedImage(int Width, int Height, byte[] Bgra);
