using SkiaSharp;

namespace Codon.Worker;

/// <summary>
/// Fits an image under a size limit by scaling it down, for the screenshot gallery and for what a
/// model accepts. An image already under the limit, or one that cannot be decoded, is returned as
/// the very same array.
/// </summary>
public static class ImageFit
{
    /// <summary>2 MiB, well below the gateway stream's default 4 MiB message limit.</summary>
    private const int GalleryMaxBytes = 2 * 1024 * 1024;

    /// <summary>Each further attempt scales the previous size by this factor.</summary>
    private const double Step = 0.75;

    private const int MaxAttempts = 8;

    public static (byte[] Bytes, string Mime) ToGalleryLimit(byte[] image, string mime) => Fit(image, mime, GalleryMaxBytes);

    /// <summary>Fits the image so its base64 form takes at most <paramref name="maxBase64Length"/> characters.</summary>
    public static (byte[] Bytes, string Mime) ToModelLimit(byte[] image, string mime, int maxBase64Length) =>
        Fit(image, mime, maxBase64Length / 4 * 3);

    /// <summary>Width and height read from the image header; (0, 0) when the format is not recognised.</summary>
    public static (int Width, int Height) Size(byte[] image)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(image));
        return codec is null ? (0, 0) : (codec.Info.Width, codec.Info.Height);
    }

    /// <summary>
    /// The first size, starting from the square root of the byte ratio, whose PNG fits; PNG keeps a
    /// screenshot's text sharp. After the last attempt the smallest encoding is returned even when it
    /// is still too large, so a caller checks the result again.
    /// </summary>
    private static (byte[] Bytes, string Mime) Fit(byte[] image, string mime, int maxBytes)
    {
        if (image.Length <= maxBytes)
        {
            return (image, mime);
        }

        using var codec = SKCodec.Create(new SKMemoryStream(image));
        using var bitmap = codec is null ? null : SKBitmap.Decode(codec);
        if (bitmap is null)
        {
            return (image, mime);
        }

        var scale = Math.Sqrt((double)maxBytes / image.Length);
        byte[] fitted = image;
        for (var attempt = 0; attempt < MaxAttempts; attempt++, scale *= Step)
        {
            var info = new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale)));
            using var resized = bitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            using var encoded = resized.Encode(SKEncodedImageFormat.Png, 100);
            fitted = encoded.ToArray();
            if (fitted.Length <= maxBytes)
            {
                break;
            }
        }

        return (fitted, "image/png");
    }
}
