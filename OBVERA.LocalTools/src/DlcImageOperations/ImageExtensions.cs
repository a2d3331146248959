/*
 * Loads, converts and resizes images between image files, SkiaSharp bitmaps, Avalonia bitmaps and
 * BC1-compressed DDS streams. BitmapHolder loads a fixed set of named layer images from one folder
 * through LoadImage and disposes them together. ImageExtensions gives every bitmap it creates or
 * decodes one working layout, RGBA 8888 unpremultiplied, so pixels can pass between Skia and the
 * BCn encoder and decoder as plain byte arrays. DDS input is decoded to RGBA and copied into a
 * bitmap by FromRgba. DDS output reads RGBA bytes out through ToRgba, optionally resizing them
 * with a separable bicubic filter before encoding.
 */
using System;
using System.IO;
using BCnEncoder.Decoder;
using BCnEncoder.Encoder;
using BCnEncoder.Shared;
using OBVERA.Core;
using CommunityToolkit.HighPerformance;
using SkiaSharp;

namespace OBVERA.LocalTools.DlcImageOperations;

/// <summary>
/// Owns up to seventeen layer bitmaps, each null when its file was absent; a layer taken from the
/// holder cannot be used after the holder is disposed, because Dispose releases them all.
/// </summary>
public sealed class BitmapHolder : IDisposable
{
    public SKBitmap? BackgroundLayer { get; private set; }
    public SKBitmap? CustomTagsLayer { get; private set; }
    public SKBitmap? CustomStarsLayer { get; private set; }
    public SKBitmap? CustomTagsStarsLayer { get; private set; }
    public SKBitmap? LeadLayer { get; private set; }
    public SKBitmap? RhythmLayer { get; private set; }
    public SKBitmap? BassLayer { get; private set; }
    public SKBitmap? LeadBonusLayer { get; private set; }
    public SKBitmap? RhythmBonusLayer { get; private set; }
    public SKBitmap? BassBonusLayer { get; private set; }
    public SKBitmap? VocalLayer { get; private set; }
    public SKBitmap? DynamicDifficultyLayer { get; private set; }
    public SKBitmap? Stars1Layer { get; private set; }
    public SKBitmap? Stars2Layer { get; private set; }
    public SKBitmap? Stars3Layer { get; private set; }
    public SKBitmap? Stars4Layer { get; private set; }
    public SKBitmap? Stars5Layer { get; private set; }

    public BitmapHolder(string tagsFolderFullPath)
    {
        // On a new instance every layer is still null, so this disposes nothing and only resets
        // the properties.
        ClearImages();

        // Each layer is optional: a missing file leaves it null, but a file that exists and cannot
        // be decoded makes LoadImage throw InvalidDataException out of the constructor.
        string imgPath = Path.Combine(tagsFolderFullPath, "Background.png");
        BackgroundLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Custom_Stars.png");
        CustomStarsLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Custom_Tags.png");
        CustomTagsLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Custom_Tags_Stars.png");
        CustomTagsStarsLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Lead.png");
        LeadLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Lead_Bonus.png");
        LeadBonusLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Rhythm.png");
        RhythmLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Rhythm_Bonus.png");
        RhythmBonusLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Bass.png");
        BassLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Bass_Bonus.png");
        BassBonusLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Vocals.png");
        VocalLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        // The dynamic difficulty layer is the only one with a fallback, the shared template file;
        // it stays null only when both files are missing.
        imgPath = Path.Combine(tagsFolderFullPath, "DD.png");
        if (!File.Exists(imgPath))
            imgPath = Path.Combine(Constants.TaggerTemplatesFolder, "DD.png");
        DynamicDifficultyLayer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Stars_1.png");
        Stars1Layer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Stars_2.png");
        Stars2Layer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Stars_3.png");
        Stars3Layer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Stars_4.png");
        Stars4Layer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;

        imgPath = Path.Combine(tagsFolderFullPath, "Stars_5.png");
        Stars5Layer = File.Exists(imgPath) ? ImageExtensions.LoadImage(imgPath) : null;
    }

    /// <summary>
    /// Disposes each layer's native pixel memory and nulls its property, so a second call, such as
    /// a repeated Dispose, finds nothing left to release.
    /// </summary>
    private void ClearImages()
    {
        BackgroundLayer?.Dispose();
        BackgroundLayer = null;
        CustomTagsLayer?.Dispose();
        CustomTagsLayer = null;
        CustomStarsLayer?.Dispose();
        CustomStarsLayer = null;
        CustomTagsStarsLayer?.Dispose();
        CustomTagsStarsLayer = null;
        LeadLayer?.Dispose();
        LeadLayer = null;
        LeadBonusLayer?.Dispose();
        LeadBonusLayer = null;
        RhythmLayer?.Dispose();
        RhythmLayer = null;
        RhythmBonusLayer?.Dispose();
        RhythmBonusLayer = null;
        BassLayer?.Dispose();
        BassLayer = null;
        BassBonusLayer?.Dispose();
        BassBonusLayer = null;
        VocalLayer?.Dispose();
        VocalLayer = null;
        DynamicDifficultyLayer?.Dispose();
        DynamicDifficultyLayer = null;
        Stars1Layer?.Dispose();
        Stars1Layer = null;
        Stars2Layer?.Dispose();
        Stars2Layer = null;
        Stars3Layer?.Dispose();
        Stars3Layer = null;
        Stars4Layer?.Dispose();
        Stars4Layer = null;
        Stars5Layer?.Dispose();
        Stars5Layer = null;
    }

    public void Dispose() => ClearImages();
}

public static class ImageExtensions
{
    /// <summary>
    /// Describes raw pixel buffers passed to and from Skia: four bytes per pixel in R, G, B, A
    /// order, colour not multiplied by alpha, matching the Rgba32 byte layout the BCn encoder and
    /// decoder are given here.
    /// </summary>
    private static SKImageInfo RgbaInfo(int width, int height) =>
        new(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);

    /// <summary>
    /// Layout of every bitmap this class creates; it matches RgbaInfo, so FromRgba, and ToRgba for
    /// bitmaps made here, copy pixels without a format conversion.
    /// </summary>
    private static SKImageInfo WorkingInfo(int width, int height) => RgbaInfo(width, height);

    /// <summary>
    /// SKColors.Empty is fully transparent, so every pixel of the new bitmap starts clear.
    /// </summary>
    public static SKBitmap CreateImage(int width, int height) => CreateImage(width, height, SKColors.Empty);

    public static SKBitmap CreateImage(int width, int height, SKColor background)
    {
        var bitmap = new SKBitmap(WorkingInfo(width, height));
        bitmap.Erase(background);
        return bitmap;
    }

    public static SKBitmap LoadImage(string path)
    {
        // SKCodec.Create gives null for a missing or unrecognised file; that case becomes
        // InvalidDataException, the same exception type as a failed decode.
        using var codec = SKCodec.Create(path) ?? throw new InvalidDataException($"Not a readable image: {path}");
        return Decode(codec, path);
    }

    public static SKBitmap LoadImage(Stream stream)
    {
        // Reads the stream from its current position; a null SKData is reported with the same
        // exception as an unrecognised format.
        using var data = SKData.Create(stream);
        using var codec = (data is null ? null : SKCodec.Create(data)) ?? throw new InvalidDataException("Not a readable image.");
        return Decode(codec, "stream");
    }

    private static SKBitmap Decode(SKCodec codec, string source)
    {
        // Requesting the working info makes the codec convert whatever colour type and alpha mode
        // the file has into RGBA unpremultiplied while decoding.
        var bitmap = SKBitmap.Decode(codec, WorkingInfo(codec.Info.Width, codec.Info.Height));
        return bitmap ?? throw new InvalidDataException($"Could not decode image: {source}");
    }

    public static SKBitmap DdsToBitmap(Stream ddsStream)
    {
        // Decoding always starts from the first byte, so the stream must be seekable, and any
        // earlier reads of it do not matter.
        ddsStream.Position = 0;

        return FromRgba(new BcDecoder().Decode2D(ddsStream));
    }

    public static Avalonia.Media.Imaging.Bitmap DdsToAvaloniaBitmap(Stream ddsStream)
    {
        ddsStream.Position = 0;
        using var bmp = FromRgba(new BcDecoder().Decode2D(ddsStream));

        using var stream = new MemoryStream();
        if (!bmp.Encode(stream, SKEncodedImageFormat.Png, 100))
            throw new InvalidOperationException("Could not encode the album art as PNG.");

        // The decoded pixels reach Avalonia as a PNG in memory; rewinding lets the Avalonia bitmap
        // read that PNG from its first byte.
        stream.Seek(0, SeekOrigin.Begin);
        return new(stream);
    }

    /// <summary>
    /// Decodes the image from the source's current position and re-encodes it as BC1 DDS at its own
    /// size; the returned MemoryStream is not rewound, unlike the sized overload's.
    /// </summary>
    public static Stream ToDds(this Stream source)
    {
        var result = new MemoryStream();

        var encoder = new BcEncoder(CompressionFormat.Bc1)
        {
            OutputOptions = { FileFormat = OutputFileFormat.Dds }
        };

        using var image = LoadImage(source);
        EncodeToStream(encoder, image, result);
        return result;
    }

    /// <summary>
    /// Same BC1 DDS encoding for a bitmap already in memory, at the bitmap's own size; this result
    /// is not rewound either.
    /// </summary>
    public static Stream ToDds(this SKBitmap image)
    {
        var result = new MemoryStream();

        var encoder = new BcEncoder(CompressionFormat.Bc1)
        {
            OutputOptions = { FileFormat = OutputFileFormat.Dds }
        };

        EncodeToStream(encoder, image, result);
        return result;
    }

    /// <summary>
    /// Pixels are resized only when the requested size differs, so a 512x512 image requested at
    /// 512x512 is encoded unchanged; the returned stream is rewound to position 0, ready to read.
    /// </summary>
    public static Stream ToDds(this SKBitmap image, int width, int height)
    {
        var rgba = ToRgba(image);
        if (image.Width != width || image.Height != height)
            rgba = ResizeBicubic(rgba, image.Width, image.Height, width, height);

        var result = new MemoryStream();
        new BcEncoder(CompressionFormat.Bc1)
        {
            OutputOptions = { FileFormat = OutputFileFormat.Dds }
        }.EncodeToStream(rgba, width, height, PixelFormat.Rgba32, result);
        result.Seek(0, SeekOrigin.Begin);
        return result;
    }

    /// <summary>
    /// ToRgba turns the bitmap into width*height*4 RGBA bytes first, so the encoder gets the same
    /// layout whatever the bitmap's own colour type.
    /// </summary>
    private static void EncodeToStream(BcEncoder encoder, SKBitmap image, Stream outputStream) =>
        encoder.EncodeToStream(ToRgba(image), image.Width, image.Height, PixelFormat.Rgba32, outputStream);

    // Separable bicubic resize of RGBA bytes, done in premultiplied alpha. When shrinking, the kernel
    // is stretched by the scale so every source pixel contributes.
    private static byte[] ResizeBicubic(byte[] rgba, int sourceWidth, int sourceHeight, int width, int height)
    {
        // Normalising to 0..1 and premultiplying means transparent pixels add nothing to their
        // neighbours' colour: a fully transparent red pixel beside opaque blue adds no red.
        var pixels = new System.Numerics.Vector4[sourceWidth * sourceHeight];
        for (int i = 0; i < pixels.Length; i++)
        {
            var px = new System.Numerics.Vector4(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]) / 255f;
            pixels[i] = new(px.X * px.W, px.Y * px.W, px.Z * px.W, px.W); // premultiplied
        }

        var columns = BicubicKernels(sourceWidth, width);
        var rows = BicubicKernels(sourceHeight, height);

        // The first pass filters along rows only and gives a width x sourceHeight intermediate;
        // the second pass filters its columns down to height rows.
        var horizontal = new System.Numerics.Vector4[width * sourceHeight];
        for (int y = 0; y < sourceHeight; y++)
            for (int x = 0; x < width; x++)
            {
                var (start, weights) = columns[x];
                var sum = System.Numerics.Vector4.Zero;
                // start + k always stays inside the row, because BicubicKernels clips each kernel
                // to 0..sourceLength-1.
                for (int k = 0; k < weights.Length; k++) sum += pixels[y * sourceWidth + start + k] * weights[k];
                horizontal[y * width + x] = sum;
            }

        var result = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            var (start, weights) = rows[y];
            for (int x = 0; x < width; x++)
            {
                var sum = System.Numerics.Vector4.Zero;
                for (int k = 0; k < weights.Length; k++) sum += horizontal[(start + k) * width + x] * weights[k];
                // Undoes premultiplication; where the weighted alpha is exactly zero, the colour
                // is left as summed, which is zero over a fully transparent neighbourhood.
                if (sum.W != 0) sum = new(sum.X / sum.W, sum.Y / sum.W, sum.Z / sum.W, sum.W);

                // Catmull-Rom has negative lobes, so results can overshoot below 0 or above 1 near
                // sharp edges. Clamping keeps the bytes in range, and adding 0.5 rounds to nearest
                // before the cast truncates: 0.5 * 255 + 0.5 = 128.0 becomes 128.
                var value = System.Numerics.Vector4.Clamp(sum * 255f + new System.Numerics.Vector4(0.5f),
                    System.Numerics.Vector4.Zero, new(255f));
                int p = (y * width + x) * 4;
                result[p] = (byte)value.X;
                result[p + 1] = (byte)value.Y;
                result[p + 2] = (byte)value.Z;
                result[p + 3] = (byte)value.W;
            }
        }
        return result;
    }

    // Per destination sample: the first source index its kernel touches and the normalised weights over it.
    private static (int Start, float[] Weights)[] BicubicKernels(int sourceLength, int destinationLength)
    {
        // Example, 512 source texels to 256: scale 2, stretch 2, span 4. Output 0 centres at 0.5 *
        // 2 - 0.5 = 0.5, and its range ceil(-3.5)..floor(4.5) is clipped to 0..4. The taps there
        // sit at stretched distances -0.25, 0.25, 0.75, 1.25 and 1.75, and weigh about 0.867,
        // 0.867, 0.227, -0.070 and -0.023 before normalising. When enlarging, stretch stays 1.
        double scale = (double)sourceLength / destinationLength;          // footprint in source texels
        double stretch = Math.Max(scale, 1);                              // kernel widening past 1
        // Bicubic is non-zero only for |x| < 2, so after stretching it reaches 2*stretch texels on
        // each side of the centre.
        int span = (int)Math.Ceiling(stretch * 2);
        var kernels = new (int, float[])[destinationLength];
        for (int o = 0; o < destinationLength; o++)
        {
            // Maps the destination pixel's centre into source coordinates, aligning pixel centres
            // rather than pixel edges.
            double centre = (o + 0.5) * scale - 0.5;
            int first = Math.Max(0, (int)Math.Ceiling(centre - span));
            int last = Math.Min(sourceLength - 1, (int)Math.Floor(centre + span));
            var weights = new double[last - first + 1];
            double total = 0;
            for (int t = first; t <= last; t++) total += weights[t - first] = Bicubic((float)((t - centre) / stretch));
            var normalised = new float[weights.Length];
            // Dividing by the total makes each kernel sum to 1, which also restores full weight at
            // image edges where taps were clipped off; a total of zero or less leaves the raw
            // weights.
            for (int k = 0; k < weights.Length; k++) normalised[k] = (float)(total > 0 ? weights[k] / total : weights[k]);
            kernels[o] = (first, normalised);
        }
        return kernels;
    }

    // Keys' cubic, a = -0.5 (Catmull-Rom).
    private static float Bicubic(float x)
    {
        x = Math.Abs(x);
        // Gives 1 at x = 0 and 0 at x = 1 and x = 2, so at scale 1, with centres on texels, the
        // filter returns the source unchanged.
        if (x <= 1f) return (1.5f * x - 2.5f) * x * x + 1f;
        if (x < 2f) return ((-0.5f * x + 2.5f) * x - 4f) * x + 2f;
        return 0f;
    }

    // Copies decoded RGBA pixels into a new working bitmap.
    private static SKBitmap FromRgba(CommunityToolkit.HighPerformance.Memory2D<ColorRgba32> pixels)
    {
        var width = pixels.Width;
        var height = pixels.Height;
        // Rows are copied one by one because a Memory2D can have a pitch between rows; the flat
        // buffer has none, with each row exactly width*4 bytes.
        var buffer = new byte[width * height * 4];
        var span = pixels.Span;
        for (int y = 0; y < height; y++)
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(span.GetRowSpan(y))
                .CopyTo(buffer.AsSpan(y * width * 4));

        var bitmap = new SKBitmap(WorkingInfo(width, height));
        // Pinning fixes the buffer's address while Skia reads it through a raw pointer; the
        // finally block frees the pin even when the copy fails.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(buffer,
            System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var source = new SKPixmap(RgbaInfo(width, height), handle.AddrOfPinnedObject(), width * 4);
            using var destination = bitmap.PeekPixels();
            // ReadPixels copies into the bitmap's own memory through the peeked pixmap; on failure
            // the new bitmap is disposed before throwing, so its native memory is released.
            if (!source.ReadPixels(destination))
            {
                bitmap.Dispose();
                throw new InvalidOperationException("Could not convert the decoded DDS pixels.");
            }
        }
        finally
        {
            handle.Free();
        }
        return bitmap;
    }

    // Reads the bitmap as unpremultiplied RGBA bytes for the encoder.
    private static byte[] ToRgba(SKBitmap image)
    {
        var width = image.Width;
        var height = image.Height;
        var result = new byte[width * height * 4];
        // Pinned for the same reason as in FromRgba. ReadPixels converts from the bitmap's colour
        // type and alpha mode into RGBA unpremultiplied as it copies, so bitmaps from other
        // sources also come out in the encoder's layout.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(result,
            System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var pixmap = image.PeekPixels();
            if (!pixmap.ReadPixels(RgbaInfo(width, height), handle.AddrOfPinnedObject(), width * 4))
                throw new InvalidOperationException("Could not read the image pixels for DDS encoding.");
        }
        finally
        {
            handle.Free();
        }
        return result;
    }
}
