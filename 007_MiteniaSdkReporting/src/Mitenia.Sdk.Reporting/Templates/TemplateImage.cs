/*
 * Turns image values into inline drawings for word-processing documents, and resolves dotted
 * template paths against nested data scopes. Load turns bytes, streams or file paths into a byte
 * array. Create reads the format and pixel size from the header bytes, stores the bytes in a new
 * image part, sizes the picture with Fit and wraps the part's relationship id in an inline
 * drawing. TemplateScope forms a chain from the root data through named loop items made with With.
 * Resolve walks members from the matching scope and falls back to the parent when a path does not
 * start with the scope's name.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>Embeds image data into a document part as an inline drawing.</summary>
internal static class TemplateImage
{
    private const long EmuPerCm = 360_000L; // cm -> EMU
    private const long EmuPerPixel = 9_525L; // bitmap pixel at 96 DPI
    private const long MaxDefaultWidth = 5_760_000L; // 16 cm default max width

    /// <summary>Data as PNG/JPEG/GIF/BMP bytes: raw bytes, a stream, or a path to an existing file.</summary>
    public static byte[]? Load(object? value)
    {
        // An empty byte array fails the length guard and matches no other case, so it yields null.
        // A blank string, a path to no existing file or any other type also yields null.
        switch (value)
        {
            case byte[] bytes when bytes.Length > 0:
                return bytes;
            case Stream stream:
                // The stream is read from its current position to the end and is not disposed
                // here; only the copy buffer is.
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            case string text when !string.IsNullOrWhiteSpace(text) && File.Exists(text):
                return File.ReadAllBytes(text);
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns null when the header is not recognised or the part cannot own an image; otherwise
    /// the bytes are stored before sizing. The id becomes the drawing's DocProperties Id and the
    /// names "Image {id}" and "image{id}".
    /// </summary>
    public static W.Drawing? Create(OpenXmlPart part, byte[] image, string? size, uint id)
    {
        var info = Detect(image);
        if (info is null)
        {
            return null;
        }

        // Any other part type gives null before anything is added to the package.
        ImagePart? imagePart = part switch
        {
            MainDocumentPart main => main.AddImagePart(info.Type),
            HeaderPart header => header.AddImagePart(info.Type),
            FooterPart footer => footer.AddImagePart(info.Type),
            _ => null,
        };
        if (imagePart is null)
        {
            return null;
        }

        using (var stream = new MemoryStream(image))
        {
            imagePart.FeedData(stream);
        }

        // Fit turns header pixel sizes into EMU. The relationship id links the drawing's Blip to
        // the stored bytes.
        var (cx, cy) = Fit(info.Width, info.Height, size);
        return Drawing(part.GetIdOfPart(imagePart), cx, cy, id);
    }

    /// <summary>Maximum width and optional maximum height (<c>6cmx18cm</c>); aspect preserved.
    /// Without a given width the image keeps its natural size, at most 16cm wide.</summary>
    private static (long Cx, long Cy) Fit(int width, int height, string? size)
    {
        // Math.Max treats a zero or negative header value as one pixel, so the divisions below
        // never divide by zero.
        double naturalWidth = Math.Max(width, 1) * EmuPerPixel;
        double naturalHeight = Math.Max(height, 1) * EmuPerPixel;
        double maxWidth = MaxDefaultWidth;
        double maxHeight = double.PositiveInfinity;
        bool explicitlyPinned = false;
        if (!string.IsNullOrWhiteSpace(size))
        {
            // Lowercasing lets "6CMX18CM" parse. For "x5cm" the first part is empty, so the width
            // keeps the 16 cm default and is not pinned, but the height limit still applies.
            var parts = size.ToLowerInvariant().Split('x', StringSplitOptions.TrimEntries);
            if (Dimension(parts[0], out var pw)) { maxWidth = pw; explicitlyPinned = true; }
            if (parts.Length > 1 && Dimension(parts[1], out var ph))
            {
                maxHeight = ph;
            }
        }
        // For an 800x600 image with no size, the natural size is 7,620,000 x 5,715,000 EMU and the
        // scale is 5,760,000/7,620,000 ≈ 0.756, giving about 5,760,000 x 4,320,000 (16 x 12 cm).
        // With "6cmx18cm" the limits are 2,160,000 and 6,480,000, so the scale is ≈ 0.283 and the
        // result 2,160,000 x 1,620,000.
        double scale = Math.Min(maxWidth / naturalWidth, maxHeight / naturalHeight);
        // Without a pinned width the image can only shrink. With one it can also grow: a 100x100
        // image with "6cm" goes from 952,500 to 2,160,000 EMU each way.
        if (!explicitlyPinned)
        {
            scale = Math.Min(scale, 1); // natural size at most
        }
        // The casts truncate, so a result can fall one EMU under the exact value.
        return ((long)(naturalWidth * scale), (long)(naturalHeight * scale));
    }

    internal static bool Dimension(string text, out double emu)
    {
        // Accepts "6", "6cm" or "6,5cm"; the comma is read as a decimal point, so the last gives
        // 6.5 cm = 2,340,000 EMU. Zero, negative or unparsable text returns false, yet emu is
        // still set (0 on a parse failure), so callers must check the result.
        var valid = double.TryParse(
            text.Replace(',', '.').Replace("cm", ""),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsed) && parsed > 0;
        emu = parsed * EmuPerCm;
        return valid;
    }

    private static W.Drawing Drawing(string relationshipId, long cx, long cy, uint id) =>
        new(Inline(relationshipId, cx, cy, id));

    /// <summary>
    /// Wp.Extent and the Transform2D Extents carry the same cx and cy. The aspect lock keeps
    /// proportions when the picture is resized in an editor.
    /// </summary>
    private static Wp.Inline Inline(string relationshipId, long cx, long cy, uint id) =>
        new(
            new Wp.Extent { Cx = cx, Cy = cy },
            new Wp.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new Wp.DocProperties { Id = id, Name = $"Image {id}" },
            new Wp.NonVisualGraphicFrameDrawingProperties(
                new GraphicFrameLocks { NoChangeAspect = true }),
            new Graphic(
                new GraphicData(
                    new Pic.Picture(
                        new Pic.NonVisualPictureProperties(
                            new Pic.NonVisualDrawingProperties { Id = 0, Name = $"image{id}" },
                            new Pic.NonVisualPictureDrawingProperties()),
                        new Pic.BlipFill(
                            new Blip { Embed = relationshipId },
                            new Stretch(new FillRectangle())),
                        new Pic.ShapeProperties(
                            new Transform2D(
                                new Offset { X = 0, Y = 0 },
                                new Extents { Cx = cx, Cy = cy }),
                            new PresetGeometry(new AdjustValueList())
                            {
                                Preset = ShapeTypeValues.Rectangle,
                            })))
                {
                    // The DrawingML picture namespace marks this graphic data as a Pic.Picture.
                    Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture",
                }))
        {
            DistanceFromTop = 0,
            DistanceFromBottom = 0,
            DistanceFromLeft = 0,
            DistanceFromRight = 0,
        };

    // ------------------------------------------------------------------ format headers
    private static ImageInfo? Detect(byte[] data)
    {
        // PNG
        if (data.Length > 24 && (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G'))
        {
            // Width and height are big-endian 32-bit values at offsets 16 and 20. A value with its
            // top bit set comes out negative, and Fit clamps it to one pixel.
            return new ImageInfo(ImagePartType.Png, BigEndian32(data, 16), BigEndian32(data, 20));
        }

        // GIF
        if (data.Length > 10 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
        {
            // Width and height are little-endian 16-bit values at offsets 6 and 8.
            return new ImageInfo(ImagePartType.Gif, data[6] | data[7] << 8, data[8] | data[9] << 8);
        }

        // BMP
        if (data.Length > 26 && data[0] == 'B' && data[1] == 'M')
        {
            // Math.Abs is used because a bitmap height may be stored as a negative number.
            return new ImageInfo(ImagePartType.Bmp, BitConverter.ToInt32(data, 18), Math.Abs(BitConverter.ToInt32(data, 22)));
        }

        // JPEG: scan the markers for a start-of-frame header.
        if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            int i = 2;
            // The guard keeps i + 8, the last byte read for a frame header, inside the array. If
            // no frame header is found, the code falls through to null.
            while (i + 9 < data.Length)
            {
                // Bytes outside a marker are stepped over one at a time.
                if (data[i] != 0xFF)
                {
                    i++;
                    continue;
                }
                var marker = data[i + 1];
                // Any marker from 0xC0 to 0xCF, apart from the three excluded values, is taken as
                // the frame header.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    // Height comes from i+5/i+6 and width from i+7/i+8, both big-endian, and are
                    // passed to ImageInfo as width then height.
                    return new ImageInfo(ImagePartType.Jpeg, data[i + 7] << 8 | data[i + 8], data[i + 5] << 8 | data[i + 6]);
                }
                // Any other marker skips its segment: the two marker bytes plus the big-endian
                // 16-bit length at i+2 and i+3.
                i += 2 + (data[i + 2] << 8 | data[i + 3]);
            }
        }

        return null;
    }

    private static int BigEndian32(byte[] data, int offset) =>
        data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];

    private sealed record ImageInfo(PartTypeInfo Type, int Width, int Height);
}

/// <summary>Context: current object, named loop scopes, and fallback to the enclosing scope.</summary>
internal sealed class TemplateScope
{
    /// <summary>
    /// Null only at the root. Every scope built by With has its creator as parent, which is why
    /// Resolve can dereference it once a name is set.
    /// </summary>
    private readonly TemplateScope? _parent;
    private readonly string? _name;
    private readonly object? _value;

    public TemplateScope(object? data) => _value = data;

    private TemplateScope(TemplateScope? parent, string? name, object? item)
    {
        _parent = parent;
        _name = name;
        _value = item;
    }

    public TemplateScope With(string name, object? item) => new(this, name, item);

    public object? Resolve(string path)
    {
        if (_name is null)
        {
            return Walk(_value, path);
        }
        // Inside With("row", order), "row" returns order and "ROW.Total" walks Total on order.
        // "rows", "row." or "rowX.a" fail both checks and go to the parent.
        if (path.Equals(_name, StringComparison.OrdinalIgnoreCase))
        {
            return _value;
        }
        // The length check runs first, so path[_name.Length] is always in range.
        if (path.Length > _name.Length + 1 && path[_name.Length] == '.'
            && path.StartsWith(_name, StringComparison.OrdinalIgnoreCase))
        {
            return Walk(_value, path[(_name.Length + 1)..]);
        }
        // The nameless root ends the chain, so an unmatched path is finally walked from the root
        // data.
        return _parent!.Resolve(path);
    }

    /// <summary>
    /// Strings, byte arrays and dictionaries can be enumerated but count as single values here.
    /// </summary>
    public static bool IsCollection(object? value) =>
        value is System.Collections.IEnumerable and not string and not byte[] and not System.Collections.IDictionary;

    /// <summary>
    /// Empty or whitespace strings, zero numbers and empty sequences are false. NaN is true because
    /// it is not equal to zero. A byte array is a sequence, so it is true only when non-empty.
    /// Dictionaries match no earlier arm and are always true.
    /// </summary>
    public static bool IsTruthy(object? value) => value switch
    {
        null => false,
        bool flag => flag,
        string text => !string.IsNullOrWhiteSpace(text),
        byte or sbyte or short or ushort or int or uint or long or ulong => Convert.ToDecimal(value) != 0,
        decimal number => number != 0,
        double number => number != 0,
        float number => number != 0,
        System.Collections.IEnumerable enumerable and not System.Collections.IDictionary => enumerable.Cast<object?>().Any(),
        _ => true,
    };

    /// <summary>
    /// Keyed by runtime type and the name as written, so each casing is cached separately; misses
    /// are cached as null. It is static and concurrent, so all scopes and threads share it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type Type, string Name), System.Reflection.PropertyInfo?> Properties = new();

    private static object? Walk(object? current, string path)
    {
        // A null partway through ends the walk: "Customer.Address.City" with a null Address yields
        // null rather than throwing.
        foreach (var segment in path.Split('.'))
        {
            if (current is null)
            {
                return null;
            }
            current = Member(current, segment);
        }
        return current;
    }

    /// <summary>Dictionary entry or public property, case-insensitive.</summary>
    private static object? Member(object target, string name)
    {
        // An exact key is tried first, then the first key that matches ignoring case. A miss
        // returns the default pair's null value.
        if (target is System.Collections.Generic.IDictionary<string, object?> dictionary)
        {
            return dictionary.TryGetValue(name, out var direct) ? direct
                : dictionary.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }
        if (target is System.Collections.Generic.IReadOnlyDictionary<string, object?> readOnly)
        {
            return readOnly.TryGetValue(name, out var direct) ? direct
                : readOnly.FirstOrDefault(pair => pair.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }
        // Non-generic dictionaries compare each key's ToString with the name, ignoring case.
        if (target is System.Collections.IDictionary legacy)
        {
            foreach (System.Collections.DictionaryEntry entry in legacy)
            {
                if (string.Equals(entry.Key?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.Value;
                }
            }
            return null;
        }

        var property = Properties.GetOrAdd(
            (target.GetType(), name),
            key => key.Type.GetProperty(key.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase));
        // Write-only properties, indexers and names with no public instance property all give
        // null.
        return property is { CanRead: true } && property.GetIndexParameters().Length == 0 ? property.GetValue(target) : null;
    }
}
