using System.Drawing;

namespace Darkroom.Core;

/// <summary>
/// Turns a recipe, case by case, into numbers: where to crop, and how big the result comes out.
/// The order every picture goes through: auto-orient, then rotate and flip, crop, resize.
/// </summary>
public sealed class Plan
{
    /// <summary>The crop in source pixels. Empty area when nothing is cropped.</summary>
    public Rectangle SourceCrop;

    /// <summary>Width and height of the picture the pipeline produces.</summary>
    public int PipeWidth, PipeHeight;
    public int Width, Height;       // the result, after the resize
    public int Rotate;
    public bool FlipH, FlipV;
    public bool PixelsTurned;       // auto-orient or a manual rotate/flip actually applies
    public bool Untouched;          // pixel-wise nothing happens at all: a lossless copy is possible
    public bool Cropped, Resized;
    public List<string> Notes = [];

    public long Pixels => (long)Width * Height;

    /// <param name="storedWidth">Pixel width of the picture as stored, before applying the orientation tag.</param>
    /// <param name="orientation">The EXIF orientation tag (1 to 8); 1 means the picture is stored the right way round.</param>
    public static Plan For(int storedWidth, int storedHeight, int orientation, Recipe r)
    {
        var p = new Plan { Rotate = r.Rotate, FlipH = r.FlipHorizontal, FlipV = r.FlipVertical };

        // --- Auto-orient: undo the camera's orientation tag, from the file itself. ---
        bool tagTurns = r.AutoOrient && orientation is >= 2 and <= 8;
        // Tags 5 to 8 are stored transposed, so width and height trade places.
        bool swapped = tagTurns && orientation >= 5;             // the tag stores width and height swapped
        int w = swapped ? storedHeight : storedWidth;
        int h = swapped ? storedWidth : storedHeight;

        bool userSwapsAxes = r.Rotate == 90 || r.Rotate == 270;
        int fullW = userSwapsAxes ? h : w;                       // size after auto-orient, before crop
        int fullH = userSwapsAxes ? w : h;

        double x = 0, y = 0, cw = fullW, ch = fullH;             // crop rectangle, fractions allowed

        // --- Crop ---
        // An aspect ratio is a shape, so it crops to the largest rectangle of that shape that fits.
        if (r.Crop == CropKind.Aspect && r.AspectW > 0 && r.AspectH > 0)
            (x, y, cw, ch) = ToAspect(x, y, cw, ch, r.AspectW / r.AspectH, r.CropAnchor);
        else if (r.Crop == CropKind.Pixels && r.CropWidth > 0 && r.CropHeight > 0)
        {
            // A crop larger than the picture shrinks to the picture on that axis, and a note says
            // so.
            double wantW = Math.Min(r.CropWidth, fullW), wantH = Math.Min(r.CropHeight, fullH);
            if (wantW < r.CropWidth || wantH < r.CropHeight)
                p.Notes.Add($"Smaller than the {r.CropWidth} × {r.CropHeight} px crop, so less was cropped.");
            (x, y, cw, ch) = Place(x, y, cw, ch, wantW, wantH, r.CropAnchor);
        }

        // --- Resize ---
        double newW = cw, newH = ch;
        switch (r.Resize)
        {
            case ResizeKind.Width when r.Width > 0:
                // Example: 4000 × 3000 at width 1000 gives 1000 × 750.
                newH = ch * r.Width / cw; newW = r.Width; break;
            case ResizeKind.Height when r.Height > 0:
                newW = cw * r.Height / ch; newH = r.Height; break;
            case ResizeKind.LongestSide when r.LongSide > 0:
            {
                // Example: 3000 × 4000 with a long side of 1000 gives f = 0.25 and 750 × 1000.
                double f = r.LongSide / Math.Max(cw, ch);
                newW = cw * f; newH = ch * f; break;
            }
            case ResizeKind.Percent when r.Percent > 0:
                newW = cw * r.Percent / 100; newH = ch * r.Percent / 100; break;
            case ResizeKind.Exact when r.Width > 0 && r.Height > 0:
                switch (r.Fit)
                {
                    // Fill cuts the current crop to the box's shape, then scales it to exactly the
                    // box, so it narrows any crop made above.
                    case FitKind.Fill:
                        (x, y, cw, ch) = ToAspect(x, y, cw, ch, r.Width / (double)r.Height, r.CropAnchor);
                        newW = r.Width; newH = r.Height;
                        break;
                    case FitKind.Stretch:
                        newW = r.Width; newH = r.Height;
                        break;
                    // Example: a 4000 × 3000 crop into an 800 × 800 box gives f = 0.2 and 800 ×
                    // 600.
                    default:                                     // fit inside the box
                        double f = Math.Min(r.Width / cw, r.Height / ch);
                        newW = cw * f; newH = ch * f;
                        break;
                }
                break;
        }

        // Everything from here on is whole pixels.
        int cropX = (int)Math.Round(x), cropY = (int)Math.Round(y);
        // Each side is at least 1 px and fits after its offset. The Min keeps that upper bound at
        // 1 or more even when the offset lands past the edge.
        int cropW = Math.Clamp((int)Math.Round(cw), 1, fullW - Math.Min(cropX, fullW - 1));
        int cropH = Math.Clamp((int)Math.Round(ch), 1, fullH - Math.Min(cropY, fullH - 1));
        // Only after the size is fixed is the offset pulled back so the whole rectangle lies
        // inside.
        cropX = Math.Clamp(cropX, 0, fullW - cropW);
        cropY = Math.Clamp(cropY, 0, fullH - cropH);

        // Example: 1 percent of a 40 px side rounds to 0 and is raised to 1.
        int outW = Math.Max(1, (int)Math.Round(newW));
        int outH = Math.Max(1, (int)Math.Round(newH));

        // "Only shrink": ask for bigger and you get the original size, not a blown-up copy.
        if (r.OnlyShrink && (outW > cropW || outH > cropH))
        {
            // Each axis is held on its own: a "Stretch" to 300 × 80 of a 200 × 200 becomes 200 × 80,
            // because squeezing both axes equally is not what stretching means.
            if (r.Resize == ResizeKind.Exact && r.Fit == FitKind.Stretch)
            {
                outW = Math.Min(outW, cropW);
                outH = Math.Min(outH, cropH);
            }
            else
            {
                (outW, outH) = (cropW, cropH);
            }
            // The note appears only when a resize was actually asked for.
            if (r.Resize != ResizeKind.None) p.Notes.Add("Already smaller than the size asked for: not enlarged.");
        }

        // Both sides scale by one factor to keep the shape. Example: 131070 × 1000 gives 65535 ×
        // 500.
        if (outW > 65535 || outH > 65535)
        {
            double f = 65535.0 / Math.Max(outW, outH);
            outW = Math.Max(1, (int)Math.Round(outW * f));
            outH = Math.Max(1, (int)Math.Round(outH * f));
            p.Notes.Add("Limited to 65,535 px on the longest side.");
        }

        p.Width = outW; p.Height = outH;
        p.Cropped = (cropW != fullW) || (cropH != fullH);
        p.Resized = (outW != cropW) || (outH != cropH);

        // --- Where the crop sits in the file's own pixels ---
        int sx = cropX, sy = cropY;
        // Flips mirror the crop within the rotated frame before it is mapped back.
        if (r.FlipHorizontal) sx = fullW - cropX - cropW;        // flips happen on the rotated picture
        if (r.FlipVertical) sy = fullH - cropY - cropH;
        // Maps the crop back into the w × h frame reached after auto-orient, before the manual
        // rotate. Example: w = 4000, h = 3000, Rotate 90, crop at (0,0) sized 1000 × 500 gives (0,
        // 2000, 500, 1000).
        p.SourceCrop = r.Rotate switch
        {
            90 => new Rectangle(sy, h - sx - cropW, cropH, cropW),
            180 => new Rectangle(w - sx - cropW, h - sy - cropH, cropW, cropH),
            270 => new Rectangle(w - sy - cropH, sx, cropH, cropW),
            _ => new Rectangle(sx, sy, cropW, cropH),
        };

        // The pipeline's size is in the unrotated frame, so a 90 or 270 rotate swaps the result
        // back.
        p.PipeWidth = userSwapsAxes ? outH : outW;
        p.PipeHeight = userSwapsAxes ? outW : outH;
        bool userTurns = r.Rotate != 0 || r.FlipHorizontal || r.FlipVertical;
        p.PixelsTurned = tagTurns | userTurns;
        // Only pixel work counts here; metadata is not considered.
        p.Untouched = !p.PixelsTurned && !p.Cropped && !p.Resized;
        return p;
    }

    // The rectangle is the largest one of the asked-for shape that fits inside what was shown;
    // nothing is stretched. The anchor places it.
    private static (double, double, double, double) ToAspect(double x, double y, double w, double h,
        double aspect, Anchor anchor)
    {
        // Example: 4000 × 3000 to 1:1 gives nh = 4000, which is too tall, so 3000 × 3000. Centred,
        // it starts at x = 500.
        double nw = w, nh = w / aspect;
        if (nh > h) { nh = h; nw = h * aspect; }
        return Place(x, y, w, h, nw, nh, anchor);
    }

    private static (double, double, double, double) Place(double x, double y, double w, double h,
        double nw, double nh, Anchor anchor)
    {
        // Anchors become fractions of the spare room: 0 at the start, 0.5 in the middle, 1 at the
        // end.
        double ax = anchor is Anchor.TopLeft or Anchor.Left or Anchor.BottomLeft ? 0
                 : anchor is Anchor.TopRight or Anchor.Right or Anchor.BottomRight ? 1 : 0.5;
        double ay = anchor is Anchor.TopLeft or Anchor.Top or Anchor.TopRight ? 0
                 : anchor is Anchor.BottomLeft or Anchor.Bottom or Anchor.BottomRight ? 1 : 0.5;
        return (x + (w - nw) * ax, y + (h - nh) * ay, nw, nh);
    }

    /// <summary>The size reached after shrinking further.</summary>
    public (int Width, int Height) Shrunk(double factor) =>
        (Math.Max(1, (int)Math.Round(Width * factor)), Math.Max(1, (int)Math.Round(Height * factor)));
}

/// <summary>
/// Everything carried over from the source about the picture itself rather than its pixels.
/// </summary>
public sealed class SourceMeta
{
    public ExifTags? Exif;
    public byte[]? Xmp, Icc, Iptc;
    public bool HasExtras;

    /// <summary>
    /// With no EXIF the orientation counts as 1, the right way round.
    /// </summary>
    public int Orientation => Exif?.Orientation ?? 1;
}

/// <summary>What is going into the output file's metadata segments.</summary>
public sealed class MetaOut
{
    public byte[]? Exif, Xmp, Icc, Iptc;
    public ExifTags? Tags;
    public int? Dpi;
    public long PadTo;

    /// <summary>
    /// Only the raw segment bytes are summed; Tags, Dpi and PadTo add nothing.
    /// </summary>
    public long Bytes => (Exif?.Length ?? 0) + (Xmp?.Length ?? 0) + (Icc?.Length ?? 0) + (Iptc?.Length ?? 0);
}
