/*
 * Tests the picture engine end to end on files it makes fresh for each test. Probe measures a file
 * and returns an info record. Process, Thumbnail and Before take that record with a Recipe and
 * Job.None, and Decode takes raw bytes. xUnit builds a new instance for every test, so each test
 * gets its own folder from Pictures.Folder, points Paths at a data folder inside it, and deletes
 * the whole folder in Dispose. Outputs are checked by their own signature, by decoding them back
 * through Magick.NET and by reading their container details.
 */
using System.Text;
using Darkroom.Core;
using ImageMagick;
using Xunit;

namespace Darkroom.Tests;

/// <summary>The picture engine as the window calls it: reading, converting, size targets, metadata and previews.</summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Both the source pictures and the data folder live under this one folder, so the single
    /// recursive delete in Dispose removes everything the test wrote.
    /// </summary>
    private readonly string _dir = Pictures.Folder();

    /// <summary>
    /// The arguments take the same form as a command line, and because this runs in the
    /// constructor, every test starts with Paths aimed at its own data folder.
    /// </summary>
    public EngineTests() => Paths.Init(["--data", Path.Combine(_dir, "data")]);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes a source of the named kind and returns its path, and any other name throws. The sizes
    /// are the ones the Probe theory expects back. The gif has three equal frames, the tif has two
    /// pages of different sizes, and the ico has 16, 48 and 32 pixel frames, so the 48 it expects
    /// is neither the first frame nor the last.
    /// </summary>
    private string Source(string what) => what switch
    {
        "jpg" => Pictures.Save(_dir, "a.jpg", Pictures.Photo(120, 80)),
        "png" => Pictures.Save(_dir, "a.png", Pictures.Cutout(90, 60)),
        "gif" => Pictures.Frames(_dir, "a.gif", MagickFormat.Gif, (60, 40), (60, 40), (60, 40)),
        "webp" => Pictures.Save(_dir, "a.webp", Pictures.Photo(70, 50)),
        "bmp" => Pictures.Save(_dir, "a.bmp", Pictures.Photo(33, 21)),
        "tif" => Pictures.Frames(_dir, "a.tif", MagickFormat.Tiff, (50, 30), (20, 20)),
        "ico" => Pictures.Frames(_dir, "a.ico", MagickFormat.Ico, (16, 16), (48, 48), (32, 32)),
        "avif" => Pictures.Save(_dir, "a.avif", Pictures.Cutout(64, 32)),
        _ => throw new ArgumentException(what),
    };

    /// <summary>
    /// Each row gives a source, the kind Probe should detect, its width and height, its frame count
    /// and whether it has alpha. The png and avif come from Cutout, whose transparent border gives
    /// alpha. The ico row expects alpha even though its frames come from Photo.
    /// </summary>
    [Theory]
    [InlineData("jpg", ImageKind.Jpeg, 120, 80, 1, false)]
    [InlineData("png", ImageKind.Png, 90, 60, 1, true)]
    [InlineData("gif", ImageKind.Gif, 60, 40, 3, false)]
    [InlineData("webp", ImageKind.Webp, 70, 50, 1, false)]
    [InlineData("bmp", ImageKind.Bmp, 33, 21, 1, false)]
    [InlineData("tif", ImageKind.Tiff, 50, 30, 2, false)]
    [InlineData("ico", ImageKind.Ico, 48, 48, 3, true)]
    [InlineData("avif", ImageKind.Avif, 64, 32, 1, true)]
    public void Probe_reads_size_kind_frames_and_alpha(string what, ImageKind kind, int width, int height, int frames, bool alpha)
    {
        // A successful probe leaves Problem null, and comparing one tuple shows every field that
        // differs in a single failure.
        var info = Engine.Probe(Source(what));
        Assert.Null(info.Problem);
        Assert.Equal((kind, width, height, frames, alpha), (info.Kind, info.Width, info.Height, info.Frames, info.HasAlpha));
    }

    [Fact]
    public void Probe_gives_a_plain_reason_for_an_empty_or_cut_short_file()
    {
        var empty = Path.Combine(_dir, "empty.jpg");
        File.WriteAllBytes(empty, []);
        // A zero-byte file gets its own sentence rather than a decoder's reason.
        Assert.Equal("The file is empty.", Engine.Probe(empty).Problem);

        // Cut inside its header, the picture cannot even be measured.
        var whole = File.ReadAllBytes(Source("jpg"));
        var cut = Path.Combine(_dir, "cut.jpg");
        File.WriteAllBytes(cut, whole[..100]);
        Assert.Equal("The file is damaged or cut short: Insufficient image data in file.", Engine.Probe(cut).Problem);

        // Cut inside its picture data, it is measured, and converting it says what is wrong.
        File.WriteAllBytes(cut, whole[..(whole.Length / 2)]);
        // Half the file keeps the whole header, so measuring succeeds and the damage shows only
        // when Process decodes the pixels, as a PictureException with its own wording.
        var info = Engine.Probe(cut);
        Assert.Null(info.Problem);
        var e = Assert.Throws<PictureException>(() => Engine.Process(info, new Recipe(), Job.None));
        Assert.Equal("The file is cut short: the end of the picture is missing.", e.Message);
    }

    /// <summary>
    /// Every output format gets the same 90x60 cutout, cropped to an aspect and set to a width of
    /// 120 with OnlyShrink false, so it is enlarged. The expected 120 by 120 means the crop comes
    /// out square here, and the ico row expects 64. The variant flag switches PNG to a 64-colour
    /// palette and WebP to lossless.
    /// </summary>
    [Theory]
    [InlineData(OutFormat.Jpeg, false, ImageKind.Jpeg, 120)]
    [InlineData(OutFormat.Png, false, ImageKind.Png, 120)]
    [InlineData(OutFormat.Png, true, ImageKind.Png, 120)]
    [InlineData(OutFormat.Webp, false, ImageKind.Webp, 120)]
    [InlineData(OutFormat.Webp, true, ImageKind.Webp, 120)]
    [InlineData(OutFormat.Avif, false, ImageKind.Avif, 120)]
    [InlineData(OutFormat.Tiff, false, ImageKind.Tiff, 120)]
    [InlineData(OutFormat.Bmp, false, ImageKind.Bmp, 120)]
    [InlineData(OutFormat.Gif, false, ImageKind.Gif, 120)]
    [InlineData(OutFormat.Ico, false, ImageKind.Ico, 64)]
    public void Process_writes_each_format_cropped_and_resized(OutFormat format, bool variant, ImageKind kind, int side)
    {
        var src = Engine.Probe(Source("png"));
        var r = new Recipe
        {
            Format = format, Crop = CropKind.Aspect, Resize = ResizeKind.Width, Width = 120, OnlyShrink = false,
            Png = variant ? PngKind.Palette : PngKind.Lossless, PngColours = 64, WebpLossless = variant,
        };
        var o = Engine.Process(src, r, Job.None);

        // Detect judges the bytes by their own signature, so a mislabelled encoder would fail
        // here.
        Assert.Equal(kind, Formats.Detect(o.Bytes));
        using var back = Pictures.Read(o.Bytes);
        // An icon holds several sizes, so its largest frame is the one compared, and a
        // single-frame format has only that one.
        var largest = back.MaxBy(f => f.Width)!;
        Assert.Equal((side, side), ((int)largest.Width, (int)largest.Height));
        Assert.Equal((side, side), (o.Width, o.Height));
        // In a PNG header the colour type 3 is indexed and 6 is RGBA, so the palette variant must
        // stay indexed and the lossless one must keep its alpha.
        if (format == OutFormat.Png) Assert.Equal(variant ? 3 : 6, Containers.PngInfo(o.Bytes).Type);          // the colour type
        // pHYs is the PNG chunk that carries pixel density.
        if (format == OutFormat.Png && !variant) Assert.Contains("pHYs", Encoding.ASCII.GetString(o.Bytes));    // the density
        // A lossless WebP bitstream is tagged VP8L, so that tag shows up exactly when the lossless
        // variant ran.
        if (format == OutFormat.Webp) Assert.Equal(variant, Encoding.ASCII.GetString(o.Bytes).Contains("VP8L"));
    }

    [Fact]
    public void Process_turns_a_portrait_phone_photo_upright()
    {
        // Orientation 6 shows the stored 80x60 pixels turned a quarter, so Probe reports the
        // stored size, the tag and an Upright size of 60x80.
        var src = Engine.Probe(Pictures.CameraJpeg(_dir, "phone.jpg", 80, 60, orientation: 6));
        Assert.Equal((80, 60, 6, (60, 80)), (src.Width, src.Height, src.Orientation, src.Upright));

        var o = Engine.Process(src, new Recipe { Format = OutFormat.Png }, Job.None);
        using var back = Pictures.Read(o.Bytes);
        // With a default recipe the PNG itself comes out 60 wide and 80 high, so the turn is made
        // in the pixels.
        Assert.Equal((60u, 80u), (back[0].Width, back[0].Height));
    }

    [Fact]
    public void Process_keeps_every_frame_of_an_animated_gif()
    {
        var src = Engine.Probe(Source("gif"));
        // A width of 30 halves each 60x40 frame to 30x20, and all three frames must survive with a
        // note saying so.
        var o = Engine.Process(src, new Recipe { Resize = ResizeKind.Width, Width = 30 }, Job.None);

        using var back = Pictures.Read(o.Bytes);
        Assert.Equal(3, back.Count);
        Assert.All(back, f => Assert.Equal((30u, 20u), (f.Width, f.Height)));
        Assert.Contains("Animation kept (3 frames).", o.Notes);
    }

    [Fact]
    public void Target_under_lowers_the_quality_to_land_under_it()
    {
        var src = Engine.Probe(Pictures.Save(_dir, "big.jpg", Pictures.Photo(800, 600)));
        // An 800x600 plasma photo at quality 95 is the large starting point. With TargetMayShrink
        // false, only the quality may drop, and the width check below confirms the size held.
        var o = Engine.Process(src, new Recipe { Format = OutFormat.Jpeg, JpegQuality = 95, Target = TargetKind.Under, TargetKb = 40,
                                                 TargetMayShrink = false }, Job.None);
        // The accepted ceiling is 40,000 bytes, a little under 40 × 1024.
        Assert.InRange(o.Bytes.Length, 1, 40_000);
        Assert.False(o.TargetMissed);
        Assert.Contains(o.Notes, n => n.StartsWith("Quality lowered from 95 to "));
        using var back = Pictures.Read(o.Bytes);
        Assert.Equal(800u, back[0].Width);
    }

    [Theory]
    [InlineData(OutFormat.Jpeg)]
    [InlineData(OutFormat.Png)]
    [InlineData(OutFormat.Webp)]
    [InlineData(OutFormat.Bmp)]
    public void Target_between_pads_a_small_picture_into_the_window(OutFormat format)
    {
        var src = Engine.Probe(Source("jpg"));
        // A 120x80 JPEG is far below 100 KB, so the Between window makes the engine pad it with
        // filler. The check takes 100 × 1024 = 102,400 bytes as the floor and 120,000 as the
        // ceiling, a 17,600 byte window.
        var o = Engine.Process(src, new Recipe { Format = format, Target = TargetKind.Between, TargetMinKb = 100, TargetKb = 120 }, Job.None);
        Assert.True(o.Padded);
        Assert.InRange(o.Bytes.Length, 100 * 1024, 120_000);
        Assert.Contains(o.Notes, n => n.Contains("of blank filler was added to reach the 100 KB minimum"));
        using var back = Pictures.Read(o.Bytes);
        // Padding adds bytes, not pixels: the width is still the source's 120.
        Assert.Equal(120u, back[0].Width);
    }

    [Fact]
    public void Target_that_cannot_be_met_is_marked_missed()
    {
        var src = Engine.Probe(Source("jpg"));
        // An uncompressed BMP of 120x80 holds 9,600 pixels, well over 1,024 bytes, and with
        // shrinking off nothing can close the gap, so the result is marked missed.
        var o = Engine.Process(src, new Recipe { Format = OutFormat.Bmp, Target = TargetKind.Under, TargetKb = 1, TargetMayShrink = false },
                               Job.None);
        Assert.True(o.TargetMissed);
        Assert.Contains(o.Notes, n => n.StartsWith("COULD NOT get under 1 KB"));
    }

    [Theory]
    [InlineData(MetaKind.Keep, true)]
    [InlineData(MetaKind.StripAll, false)]
    public void Metadata_is_kept_or_stripped(MetaKind kind, bool kept)
    {
        // CameraJpeg writes Testmaker as the EXIF make. Keep must carry it into the resized
        // output, and StripAll must leave none, which the null-conditional chain turns into null.
        var src = Engine.Probe(Pictures.CameraJpeg(_dir, "camera.jpg", 200, 100));
        var o = Engine.Process(src, new Recipe { Metadata = kind, Resize = ResizeKind.Width, Width = 100 }, Job.None);

        using var back = Pictures.Read(o.Bytes);
        Assert.Equal(100u, back[0].Width);
        Assert.Equal(kept ? "Testmaker" : null, back[0].GetExifProfile()?.GetValue(ExifTag.Make)?.Value);

        // An XMP chunk that ends right after its keyword is no packet, and the picture still converts.
        var png = File.ReadAllBytes(Source("png"));
        using var xmp = new MemoryStream();
        xmp.Write(png, 0, 33);                                   // the signature and the header chunk
        // 33 bytes are the 8-byte signature plus the 25-byte IHDR chunk (4 length, 4 type, 13
        // data, 4 CRC), so this chunk lands right after the header.
        Containers.PngChunk(xmp, "iTXt", "XML:com.adobe.xmp\0"u8);
        // The rest of the original file, from its first chunk after IHDR to the end, follows
        // unchanged.
        xmp.Write(png, 33, png.Length - 33);
        var path = Path.Combine(_dir, "xmp.png");
        File.WriteAllBytes(path, xmp.ToArray());
        // Both theory rows run this, so the empty packet must be tolerated whether metadata is
        // kept or stripped.
        var jpeg = Engine.Process(Engine.Probe(path), new Recipe { Metadata = kind, Format = OutFormat.Jpeg }, Job.None);
        Assert.Equal(ImageKind.Jpeg, Formats.Detect(jpeg.Bytes));
    }

    [Fact]
    public void An_untouched_recipe_copies_the_original()
    {
        var path = Pictures.CameraJpeg(_dir, "camera.jpg", 200, 100);
        // KeepPictureData with every other field at its default asks for no change, so the output
        // must equal the file byte for byte.
        var o = Engine.Process(Engine.Probe(path), new Recipe { KeepPictureData = true }, Job.None);
        Assert.True(o.Unchanged);
        Assert.Equal(File.ReadAllBytes(path), o.Bytes);
        Assert.Contains("Nothing to change: this is a copy of the original.", o.Notes);
    }

    [Fact]
    public void Previews_come_at_the_size_asked()
    {
        var src = Engine.Probe(Pictures.CameraJpeg(_dir, "phone.jpg", 400, 300, orientation: 6));

        // The upright picture is 300x400. Fitting its longer side to 64 gives 300 × 64 / 400 = 48
        // by 64.
        var thumb = Engine.Thumbnail(src, 64, Job.None);
        Assert.Equal((48, 64), (thumb.Width, thumb.Height));

        // Before previews the source framed as the recipe would frame it: turned, then cropped to
        // 2:1, and scaled to 100 across, which leaves 50 high.
        var before = Engine.Before(src, new Recipe { Rotate = 90, Crop = CropKind.Aspect, AspectW = 2, AspectH = 1 }, 100, Job.None);
        Assert.Equal((100, 50), (before.Width, before.Height));

        // Decode of the icon bytes must give the 48-pixel frame, the largest of 16, 48 and 32.
        var icon = Engine.Decode(File.ReadAllBytes(Source("ico")), Job.None);
        Assert.Equal((48, 48), (icon.Width, icon.Height));
        var avif = Engine.Decode(File.ReadAllBytes(Source("avif")), Job.None);
        // The avif comes from Cutout, so its decoded pixels keep a fourth, alpha channel.
        Assert.Equal((64, 32, 4), (avif.Width, avif.Height, avif.Channels));
    }
}
