/*
 * Holds every setting of a batch job as mutable properties with working defaults, grouped in the
 * order the job applies them. Save and Load round-trip the recipe through JSON using the shared
 * options at the end, and every successful parse in Load passes through Tidy, so anything read
 * back is clamped into range; Clone reuses that round trip. Problems lists what still blocks a
 * run, and Describe renders the settings as one English line per change.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Darkroom.Core;

/// <summary>The whole job in order, first thing to last: what to do, what to do it with, where it goes, what it is saved as, how big it may be, what is kept with it, and what to do about a name already taken.</summary>
public sealed class Recipe
{
    // 1. what size
    public ResizeKind Resize { get; set; }
    /// <summary>
    /// Width and Height serve the Width, Height and Exact resize kinds alike; 0 means not yet
    /// entered, which Problems reports for the kind in use.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
    public int LongSide { get; set; } = 1920;
    public double Percent { get; set; } = 50;
    public bool OnlyShrink { get; set; } = true;
    public FitKind Fit { get; set; }

    // 2. what shape
    public CropKind Crop { get; set; }
    /// <summary>
    /// The aspect ratio parts default to 1:1 and only matter when Crop is Aspect.
    /// </summary>
    public double AspectW { get; set; } = 1;
    public double AspectH { get; set; } = 1;
    public int CropWidth { get; set; }
    public int CropHeight { get; set; }
    public Anchor CropAnchor { get; set; } = Anchor.Centre;

    // 3. orientation
    public int Rotate { get; set; }
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public bool AutoOrient { get; set; } = true;

    // 4. format and compression
    public OutFormat Format { get; set; }
    public int JpegQuality { get; set; } = 85;
    public bool JpegProgressive { get; set; } = true;
    public PngKind Png { get; set; }
    public int PngColours { get; set; } = 256;
    public int WebpQuality { get; set; } = 80;
    public bool WebpLossless { get; set; }
    public int AvifQuality { get; set; } = 60;
    public bool AvifLossless { get; set; }
    public TiffKind Tiff { get; set; }
    /// <summary>
    /// Stored as text; Tidy replaces anything Colour.Parse rejects with white.
    /// </summary>
    public string Background { get; set; } = "#FFFFFF";

    // 5. file size
    public TargetKind Target { get; set; }
    public int TargetKb { get; set; } = 200;  // the largest size allowed, or the one to reach
    public int TargetMinKb { get; set; }      // the smallest size allowed, 0 for no bottom limit
    public bool TargetMayShrink { get; set; } = true;
    public bool TargetMayPad { get; set; } = true;

    // 6. metadata
    public bool SetDpi { get; set; }
    public int Dpi { get; set; } = 300;
    public MetaKind Metadata { get; set; }
    public bool ConvertToSrgb { get; set; } = true;
    public bool Sharpen { get; set; }
    /// <summary>When only the metadata is to change, rewrite just the envelope and not the picture itself, so there is no second generation of compression. Off by default.</summary>
    public bool KeepPictureData { get; set; }

    // 7. output
    public OutputKind Output { get; set; }
    public string Folder { get; set; } = "";
    public string Subfolder { get; set; } = "Darkroom";
    /// <summary>The name each result is given; {name} stands for the original's name.</summary>
    public string NamePattern { get; set; } = "{name}";
    public ExistsKind IfExists { get; set; }

    /// <summary>
    /// Writes compact JSON with enum names, which Load can read back.
    /// </summary>
    public string Save() => JsonSerializer.Serialize(this, Json);

    public static Recipe Load(string json)
    {
        // An empty or blank string yields a recipe with all defaults.
        if (string.IsNullOrWhiteSpace(json)) return new Recipe();
        // A JSON literal null deserialises to null and falls back to defaults, and malformed JSON
        // does the same through the catch; only JsonException is caught, so other failures still
        // propagate.
        try { return (JsonSerializer.Deserialize<Recipe>(json, Json) ?? new Recipe()).Tidy(); }
        catch (JsonException) { return new Recipe(); }
    }

    /// <summary>
    /// Makes a deep copy by serialising and reloading, so the copy is also tidied and may differ
    /// from this one if a field was out of range.
    /// </summary>
    public Recipe Clone() => Load(Save());

    /// <summary>Keeps a recipe inside the limits the program works within, whatever a field was read back as.</summary>
    public Recipe Tidy()
    {
        Width = Math.Clamp(Width, 0, 65535); Height = Math.Clamp(Height, 0, 65535); LongSide = Math.Clamp(LongSide, 0, 65535);
        // A NaN or infinite percentage becomes 100 rather than the default 50; after that, every
        // value is held between 0 and 1000.
        Percent = double.IsFinite(Percent) ? Math.Clamp(Percent, 0, 1000) : 100;
        AspectW = double.IsFinite(AspectW) ? Math.Clamp(AspectW, 0, 100000) : 1;
        AspectH = double.IsFinite(AspectH) ? Math.Clamp(AspectH, 0, 100000) : 1;
        CropWidth = Math.Clamp(CropWidth, 0, 65535); CropHeight = Math.Clamp(CropHeight, 0, 65535);
        // Normalises to 0–359 and rounds down to a whole right angle: -90 becomes 270, 100 becomes
        // 90 and 359 becomes 270.
        Rotate = ((Rotate % 360) + 360) % 360 / 90 * 90;
        JpegQuality = Math.Clamp(JpegQuality, 1, 100); WebpQuality = Math.Clamp(WebpQuality, 1, 100); AvifQuality = Math.Clamp(AvifQuality, 1, 100);
        PngColours = Math.Clamp(PngColours, 2, 256);
        TargetKb = Math.Clamp(TargetKb, 0, 4_000_000);
        TargetMinKb = Math.Clamp(TargetMinKb, 0, 4_000_000);
        Dpi = Math.Clamp(Dpi, 1, 30000);
        // An unparseable colour falls back to white; a parsable one is rewritten in the form
        // Colour.Hex gives.
        Background = Colour.Parse(Background)?.Hex ?? "#FFFFFF";
        // A blank pattern or subfolder falls back to its default and any other value is trimmed;
        // Folder only has a null replaced.
        NamePattern = string.IsNullOrWhiteSpace(NamePattern) ? "{name}" : NamePattern.Trim();
        Subfolder = string.IsNullOrWhiteSpace(Subfolder) ? "Darkroom" : Subfolder.Trim();
        Folder ??= "";
        return this;
    }

    /// <summary>Plain reasons this cannot be run yet. Empty when it can.</summary>
    public List<string> Problems()
    {
        var p = new List<string>();
        // Only the fields the chosen resize kind uses are checked, and any other kind adds nothing
        // here.
        switch (Resize)
        {
            case ResizeKind.Width when Width < 1: p.Add("Resize: enter the width in pixels."); break;
            case ResizeKind.Height when Height < 1: p.Add("Resize: enter the height in pixels."); break;
            case ResizeKind.LongestSide when LongSide < 1: p.Add("Resize: enter the longest side in pixels."); break;
            case ResizeKind.Percent when Percent <= 0: p.Add("Resize: enter a percentage above zero."); break;
            case ResizeKind.Exact when Width < 1 || Height < 1: p.Add("Resize: enter both the width and the height in pixels."); break;
        }
        if (Crop == CropKind.Aspect && (AspectW <= 0 || AspectH <= 0)) p.Add("Crop: enter both numbers of the aspect ratio.");
        if (Crop == CropKind.Pixels && (CropWidth < 1 || CropHeight < 1)) p.Add("Crop: enter the width and height to crop to, in pixels.");
        if (Target == TargetKind.Under && TargetKb < 1) p.Add("Target size: enter the size in KB each file must stay under.");
        // The largest size is checked first, and the smallest is compared only once the largest is
        // valid. A smallest of 300 with a largest of 200 is refused, while 0 with 200 passes
        // because 0 means no bottom limit.
        if (Target == TargetKind.Between)
        {
            if (TargetKb < 1) p.Add("Target size: enter the largest size allowed, in KB.");
            else if (TargetMinKb >= TargetKb) p.Add("Target size: the smallest size must be below the largest.");
        }
        // Folder is trimmed only for this test, so a value made only of spaces counts as empty.
        if (Output == OutputKind.Folder && Folder.Trim().Length == 0) p.Add("Output: choose the folder the results go to.");
        if (Subfolder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) p.Add("Output: the subfolder name has a character Windows does not allow.");
        // The "{counter" check has no closing brace, so any counter placeholder that starts that
        // way passes.
        if (!NamePattern.Contains("{name}") && !NamePattern.Contains("{counter")) p.Add("Output name: without {name} or {counter} every picture would get the same name.");
        return p;
    }

    /// <summary>Every change this recipe will make, in plain words, one to a line.</summary>
    public List<string> Describe()
    {
        // Unset values show as "?", and others get invariant thousands separators, so 1920 becomes
        // "1,920".
        static string num(int v) => v <= 0 ? "?" : v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        var d = new List<string>();
        // Joins the turn and flips that apply, drops the empty parts and passes the result through
        // Text.CapitalFirst; for example, Rotate 90 with a vertical flip reads "Rotate 90°
        // clockwise, flip top to bottom".
        if (Rotate != 0 || FlipHorizontal || FlipVertical)
            d.Add(Text.CapitalFirst(string.Join(", ", new[] {
                Rotate != 0 ? $"Rotate {Rotate}° clockwise" : "",
                FlipHorizontal ? "flip left to right" : "",
                FlipVertical ? "flip top to bottom" : "" }.Where(s => s.Length > 0))));
        if (!AutoOrient) d.Add("Orientation flag left as it is (pixels not turned)");

        if (Crop == CropKind.Aspect) d.Add($"Crop to {AspectW:0.##}:{AspectH:0.##}, anchored {AnchorName(CropAnchor)}");
        if (Crop == CropKind.Pixels) d.Add($"Crop to {num(CropWidth)} × {num(CropHeight)} px, anchored {AnchorName(CropAnchor)}");

        // The suffix is added to every size line except Percent, which mentions it only above 100%
        // because a smaller percentage cannot enlarge anyway.
        string grow = OnlyShrink ? ", never enlarging" : "";
        switch (Resize)
        {
            case ResizeKind.Width: d.Add("Resize to " + num(Width) + " px wide" + grow); break;
            case ResizeKind.Height: d.Add("Resize to " + num(Height) + " px high" + grow); break;
            case ResizeKind.LongestSide: d.Add("Resize so the longest side is " + num(LongSide) + " px" + grow); break;
            case ResizeKind.Percent: d.Add($"Resize to {Percent:0.##}%{(Percent > 100 && OnlyShrink ? " (never enlarging)" : "")}"); break;
            case ResizeKind.Exact:
                // Any fit other than Fill or Stretch is described as fitting inside.
                d.Add($"Resize to {num(Width)} × {num(Height)} px, {(Fit switch { FitKind.Fill => "filling the frame and cropping the overflow", FitKind.Stretch => "stretched to fit", _ => "fitting inside" })}" + grow); break;
        }
        if (Sharpen) d.Add("Light sharpening");

        // Any format value without its own arm is described as keeping each picture's format, and
        // any TIFF kind other than LZW or None is called ZIP.
        d.Add(Format switch
        {
            OutFormat.Jpeg => $"Save as JPG, quality {JpegQuality}{(JpegProgressive ? ", progressive" : "")}",
            OutFormat.Png => Png == PngKind.Palette ? $"Save as PNG reduced to {PngColours} colours" : "Save as PNG, lossless and optimised",
            OutFormat.Webp => WebpLossless ? "Save as WebP, lossless" : $"Save as WebP, quality {WebpQuality}",
            OutFormat.Avif => AvifLossless ? "Save as AVIF, lossless" : $"Save as AVIF, quality {AvifQuality}",
            OutFormat.Tiff => "Save as TIFF" + (Tiff == TiffKind.Lzw ? " (LZW)" : Tiff == TiffKind.None ? " (uncompressed)" : " (ZIP)"),
            OutFormat.Bmp => "Save as BMP",
            OutFormat.Gif => "Save as GIF",
            OutFormat.Ico => "Save as ICO (icon)",
            _ => "Keep each picture's format",
        });

        // The dimensions note appears only when TargetMayShrink is off; the Between line mentions
        // neither flag.
        if (Target == TargetKind.Under) d.Add($"Each file under {TargetKb:N0} KB{(TargetMayShrink ? "" : ", without changing the dimensions")}");
        if (Target == TargetKind.Between) d.Add($"Each file between {TargetMinKb:N0} and {TargetKb:N0} KB");
        if (SetDpi) d.Add($"DPI value set to {Dpi}");
        d.Add(Metadata switch { MetaKind.StripPrivate => "Location and personal details removed; date taken and copyright kept", MetaKind.StripAll => "All metadata removed", _ => "Metadata kept" });
        if (!ConvertToSrgb) d.Add("Original colour profile kept");
        if (KeepPictureData) d.Add("Not re-compressed when only the metadata changes");
        // Any output kind other than Folder or Replace is described as a subfolder beside the
        // originals.
        d.Add(Output switch { OutputKind.Folder => "Results go to " + (Folder.Length > 0 ? Folder : "a folder to be chosen"), OutputKind.Replace => "REPLACES THE ORIGINALS (they go to the Recycle Bin)", _ => "Results go to a \"" + Subfolder + "\" folder beside the originals" });
        return d;
    }

    /// <summary>
    /// Centre and any value not listed read as "centre".
    /// </summary>
    public static string AnchorName(Anchor a) => a switch
    {
        Anchor.TopLeft => "top left", Anchor.Top => "top", Anchor.TopRight => "top right",
        Anchor.Left => "left", Anchor.Right => "right",
        Anchor.BottomLeft => "bottom left", Anchor.Bottom => "bottom", Anchor.BottomRight => "bottom right",
        _ => "centre",
    };

    /// <summary>
    /// Shared by Save and Load, so enums are written and read by name, and numbers quoted as
    /// strings are still accepted when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }, NumberHandling = JsonNumberHandling.AllowReadingFromString, WriteIndented = false,
    };
}
