/*
 * Supplies a fixed list of ready-made recipes. Each recipe comes with a display name and a
 * one-line description. Because All is an iterator, every enumeration builds new Recipe objects.
 * Any Recipe field that a preset leaves out keeps the value from Recipe's own initialiser.
 */
namespace Darkroom.Core;

public static class StarterPresets
{
    /// <summary>
    /// Each preset does one recognisable job. They are deliberately simple; if
    /// none of them fit, the person builds the recipe by hand, which is the whole
    /// point of offering both.
    /// </summary>
    public static IEnumerable<(string Name, string Blurb, Recipe Recipe)> All()
    {
        // Combines a 1600 px longest side with an Under target of 300 KB. The name pattern adds
        // _email after {name}.
        yield return ("Email",
            "1600 px on the longest side, JPG, each file under about 300 KB.",
            new Recipe
            {
                Resize = ResizeKind.LongestSide,
                LongSide = 1600,
                Format = OutFormat.Jpeg,
                JpegQuality = 85,
                Target = TargetKind.Under,
                TargetKb = 300,
                NamePattern = "{name}_email",
            });

        // Sets no Target or NamePattern, so those come from the Recipe defaults.
        yield return ("Web",
            "WebP, 1920 px on the longest side, location data removed.",
            new Recipe
            {
                Resize = ResizeKind.LongestSide,
                LongSide = 1920,
                Format = OutFormat.Webp,
                WebpQuality = 80,
                Metadata = MetaKind.StripPrivate,
            });

        // Metadata here is StripAll, which is stricter than the StripPrivate used by Web.
        yield return ("Thumbnail",
            "400 px on the longest side, JPG, lightly sharpened.",
            new Recipe
            {
                Resize = ResizeKind.LongestSide,
                LongSide = 400,
                Format = OutFormat.Jpeg,
                JpegQuality = 82,
                Sharpen = true,
                Metadata = MetaKind.StripAll,
                NamePattern = "{name}_thumb",
            });

        // Exact with FitKind.Fill is the combination the blurb describes as filling the 1080
        // square and cropping the overflow.
        yield return ("Social square",
            "1080 × 1080, filling the square and cropping the overflow from the centre.",
            new Recipe
            {
                Resize = ResizeKind.Exact,
                Width = 1080,
                Height = 1080,
                Fit = FitKind.Fill,
                Format = OutFormat.Jpeg,
                JpegQuality = 90,
                NamePattern = "{name}_square",
            });

        // Sets only the format and JPEG settings. Resize and Metadata keep their defaults, which
        // the blurb calls nothing else changed.
        yield return ("Phone photos to JPG",
            "HEIC and other phone formats to JPG at high quality, nothing else changed.",
            new Recipe
            {
                Format = OutFormat.Jpeg,
                JpegQuality = 92,
                JpegProgressive = false,
            });

        // Format Same with KeepPictureData true matches the blurb's rewrite without
        // re-compressing. AutoOrient and ConvertToSrgb are off, and the plain {name} pattern adds
        // no suffix.
        yield return ("Strip location data",
            "Removes location and personal details, keeps date taken and copyright. JPG, PNG and WebP are rewritten without re-compressing.",
            new Recipe
            {
                Format = OutFormat.Same,
                Metadata = MetaKind.StripPrivate,
                AutoOrient = false,
                ConvertToSrgb = false,
                KeepPictureData = true,
                JpegQuality = 95,
                NamePattern = "{name}",
            });

        // Width, Height, TargetMinKb and TargetKb start at zero because the person enters the
        // form's own figures. OnlyShrink and TargetMayShrink are set false explicitly.
        yield return ("Form photo",
            "For application forms: enter the exact pixels and the KB range the form asks for.",
            new Recipe
            {
                Resize = ResizeKind.Exact,
                Width = 0,
                Height = 0,
                Fit = FitKind.Fill,
                OnlyShrink = false,
                Format = OutFormat.Jpeg,
                JpegQuality = 95,
                JpegProgressive = false,
                Target = TargetKind.Between,
                TargetMinKb = 0,
                TargetKb = 0,
                TargetMayShrink = false,
                Metadata = MetaKind.StripAll,
                NamePattern = "{name}_form",
            });
    }
}
