/*
 * Builds a scrolling form that shows and edits the session's current Recipe, with one titled
 * section per stage: preset, resize, crop, rotate and flip, format and quality, target file size,
 * metadata and output. Rebuild creates every control anew from the recipe as it stands. Each
 * control writes its value back through R and then calls Changed. Changed runs a full Rebuild when
 * an edit shows or hides other controls, and otherwise refreshes only the preset label and the
 * problem list. Two flags, _self and _loading, stop the panel's own updates from re-entering the
 * session event and the preset list's selection handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Darkroom.Core;

namespace Darkroom.Ui;

public sealed class RecipePanel : UserControl
{
    /// <summary>
    /// Every section border lives here, and Rebuild empties and refills it on each structural
    /// change.
    /// </summary>
    private readonly StackPanel _stack = new();
    /// <summary>
    /// Kept for the panel's whole lifetime and moved into each new Preset section. Its items are
    /// the stored preset names, and its Tag is refreshed from Session.RecipeLabel by ShowPresetName
    /// and ReloadPresets.
    /// </summary>
    private readonly ComboBox _presets = new() { Tag = "Custom settings" };
    /// <summary>
    /// Also reused across rebuilds. ShowProblems fills it with one recipe problem per line.
    /// </summary>
    private readonly TextBlock _problems = Kit.T("", 12.5, Kit.Watch, false, invert: true);
    // Our own re-renders must not rebuild the panel the user is editing mid-drag.
    private bool _self;
    /// <summary>
    /// Set while the code itself changes the preset list's items or selection, so that
    /// SelectionChanged does not take those changes for a user's choice and load a preset.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Read afresh on every access, so handlers made by an earlier Rebuild write into whichever
    /// recipe the session holds now, not into a captured one.
    /// </summary>
    private static Recipe R => Darkroom.Core.Session.Recipe;

    /// <summary>
    /// Wires the preset picker and the session event once, then builds the first page.
    /// </summary>
    public RecipePanel()
    {
        var scroll = new ScrollViewer
        {
            Content = _stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 10, 0),
        };
        Content = scroll;

        // Picking a name looks the preset up again and loads a fresh recipe from its stored form.
        // An unknown name or a non-string item does nothing.
        _presets.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            if (_presets.SelectedItem is not string name) return;
            var p = Darkroom.Core.Session.Data.Preset(name);
            if (p is null) return;
            Session.SetRecipe(Recipe.Load(p.Recipe), p.Name);
        };

        // A recipe change raised while _self is clear, such as loading a preset, rebuilds the
        // whole page. One raised while _self is set only updates the problem list.
        Session.RecipeChanged += () =>
        {
            if (_self) { ShowProblems(); return; }
            Rebuild();
        };
        Rebuild();
    }

    /// <summary>Reflect a change without tearing the panel down.</summary>
    private void Changed(bool structure = false)
    {
        // _self is cleared in finally, so an exception from Touch does not leave the panel
        // ignoring every later outside change.
        _self = true;
        try { Session.Touch(); }
        finally { _self = false; }
        // A structural edit needs the full Rebuild. Other edits keep the open controls, focus and
        // scroll position, and refresh only the preset label and the problems.
        if (structure) Rebuild(); else ShowPresetName();
    }

    private void ShowProblems()
    {
        // An empty list collapses the block so that it takes no space.
        var problems = R.Problems();
        _problems.Text = string.Join("\n", problems);
        _problems.Visibility = problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Recompute what the settings add up to, without rebuilding them (that would
    /// hide whatever was open and reset scrolls).</summary>
    private void ShowPresetName()
    {
        // Clearing the selection raises SelectionChanged, so _loading hides that from the handler.
        _loading = true;
        _presets.Tag = Session.RecipeLabel;
        // An edited preset, or no preset name at all, shows no selected item. Otherwise the
        // current selection is left as it is.
        if (Session.PresetEdited || Session.PresetName.Length == 0) _presets.SelectedIndex = -1;
        _loading = false;
        ShowProblems();
    }

    /// <summary>
    /// Refills the picker from the stored presets and selects the session's preset when it is named
    /// and unedited. Rebuild calls this first on every rebuild.
    /// </summary>
    public void ReloadPresets()
    {
        _loading = true;
        _presets.Items.Clear();
        foreach (var p in Session.Data.Presets()) _presets.Items.Add(p.Name);
        _presets.Tag = Session.RecipeLabel;
        // The name is looked up again so that the stored spelling is used, because IndexOf
        // compares exact strings. A name that is no longer stored gives "", which is not in the
        // list, so IndexOf returns -1 and nothing is selected.
        _presets.SelectedIndex = Session.PresetEdited || Session.PresetName.Length == 0
            ? -1 : _presets.Items.IndexOf(Session.Data.Preset(Session.PresetName)?.Name ?? "");
        _loading = false;
    }

    // ----- Building blocks -------------------------------------------------------------------

    private static TextBlock Label(string text) => Kit.T(text, 12.5, Kit.Dim);

    /// <summary>
    /// Lays out one row: an optional caption with a minimum width of 92, so captions line up down a
    /// section, followed by the given controls spaced 8 apart.
    /// </summary>
    private static FrameworkElement Line(string label, params UIElement[] kids)
    {
        var items = new List<UIElement>();
        // An empty label leaves the caption out entirely, as the PNG row does when a specific
        // format is chosen.
        if (label.Length > 0)
        {
            var l = Label(label);
            l.MinWidth = 92;
            items.Add(l);
        }
        items.AddRange(kids);
        var line = Kit.Inline(8, items.ToArray());
        line.Margin = new Thickness(0, 3, 0, 3);
        return line;
    }

    /// <summary>
    /// A whole-number box. Every keystroke writes through set and calls Changed without rebuilding,
    /// so typing keeps focus.
    /// </summary>
    private TextBox Number(int value, Action<int> set, string tip = "", double width = 74)
    {
        var box = Kit.Input(width, tip);
        // Zero or less shows as an empty box, which matches the 0 that empty or unreadable text
        // writes back.
        box.Text = value > 0 ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // The text is read with the invariant culture. For example, " 1200 " writes 1200, while
        // "-5", "12a" and "" all write 0.
        box.TextChanged += (_, _) =>
        {
            set(int.TryParse(box.Text.Trim(),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture,
                out var n) && n > 0 ? n : 0);
            Changed();
        };
        return box;
    }

    /// <summary>
    /// Works like Number, but for positive fractional values such as a percentage or one side of an
    /// aspect ratio.
    /// </summary>
    private TextBox Decimal(double value, Action<double> set, double width = 74)
    {
        var box = Kit.Input(width);
        // Up to three decimals are shown, so 33.33333 appears as 33.333.
        box.Text = value > 0 ? value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "";
        box.TextChanged += (_, _) =>
        {
            // A comma counts as a decimal point, so "1,5" writes 1.5. Anything unreadable, or not
            // above zero, writes 0.
            var text = box.Text.Trim().Replace(',', '.');
            set(double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 0);
            Changed();
        };
        return box;
    }

    /// <summary>
    /// A check box whose click writes the new state and calls Changed. Pass structure as true only
    /// where the state shows or hides other controls.
    /// </summary>
    private CheckBox Tick(string text, bool on, Action<bool> set, string tip = "", bool structure = false)
    {
        // Wrap, or a long option stretches the whole panel wider than the window and every
        // caption under it starts to run.
        var box = Kit.Check(text, on);
        // The caption set by Kit.Check is replaced with a wrapping TextBlock of the same text.
        box.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 326 };
        if (tip.Length > 0) box.ToolTip = tip;
        box.Click += (_, _) => { set(box.IsChecked == true); Changed(structure); };
        return box;
    }

    /// <summary>
    /// A drop-down whose chosen index goes straight to set. It defaults to a structural change,
    /// because most choices switch which fields follow. Callers whose choice hides nothing pass
    /// structure false.
    /// </summary>
    private ComboBox Pick(string[] options, int index, Action<int> set, double width = 0, bool structure = true)
    {
        var box = Kit.Choice(options, index, i => { set(i); Changed(structure); }, width);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        // A width of 0 means no fixed width, so a minimum keeps the box from shrinking to its
        // text.
        if (width == 0) box.MinWidth = 220;
        return box;
    }

    /// <summary>
    /// A slider from 1 to 100 with a live number beside it, used for the lossy formats' quality.
    /// </summary>
    private FrameworkElement Quality(string label, int value, Action<int> set, string tip)
    {
        var number = Kit.T(value.ToString(), 12.5, null, true, false);
        number.Width = 30;
        number.TextAlignment = TextAlignment.Center;
        var slider = new Slider
        {
            Minimum = 1,
            Maximum = 100,
            Value = value,
            Width = 190,
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
            SmallChange = 1,
            LargeChange = 5,
            ToolTip = tip,
        };
        slider.ValueChanged += (_, e) =>
        {
            // Snapping keeps values whole. The rounding still turns any fractional NewValue into
            // the nearest integer.
            var v = (int)Math.Round(e.NewValue);
            number.Text = v.ToString();
            set(v);
            // Every step of a drag calls Changed, which does not rebuild here, so the slider being
            // dragged stays in place.
            Changed();
        };
        return Line(label, slider, number);
    }

    /// <summary>Nine anchors, laid out 3x3, and the one in use, marked.</summary>
    private FrameworkElement Anchors(Anchor current, Action<Anchor> set)
    {
        // The grid fills row by row in the enum's declared order, so that order decides where each
        // cell sits. A click stores the anchor and repaints the cells in place, marking only the
        // one clicked, instead of rebuilding.
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 3, Columns = 3, Width = 72, Height = 72 };
        var cells = new List<Border>();
        foreach (var a in Enum.GetValues<Anchor>())
        {
            var cell = new Border
            {
                Margin = new Thickness(1.5),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand,
                ToolTip = Text.CapitalFirst(Recipe.AnchorName(a)),
                Tag = a,
            };
            cell.MouseLeftButtonDown += (_, _) =>
            {
                set(a);
                // By the time any click can arrive, the loop has finished and cells holds every
                // cell.
                foreach (var c in cells) Paint(c, (Anchor)c.Tag! == a);
                Changed();
            };
            Paint(cell, a == current);
            cells.Add(cell);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// An on cell takes the accent colour and an off cell the panel colour. Both keep a one-pixel
    /// border, so cells do not change size.
    /// </summary>
    internal static void Paint(Border cell, bool on)
    {
        cell.Background = on ? Kit.Accent : Kit.Panel2;
        cell.BorderBrush = on ? Kit.Accent : Kit.Line;
        cell.BorderThickness = new Thickness(1);
    }

    // ----- The page --------------------------------------------------------------------------

    private static Border Section(string title, params UIElement[] kids)
    {
        // Wraps the controls in a titled box with a stack spaced 2 inside and a gap of 10 below,
        // so sections sit evenly in _stack.
        var b = Kit.Titled(title, Kit.Stack(2, kids));
        b.Padding = new Thickness(14, 12, 14, 12);
        b.Margin = new Thickness(0, 0, 0, 10);
        return b;
    }

    /// <summary>
    /// Smaller, fainter text for explanations placed under controls.
    /// </summary>
    private static TextBlock Hint(string text) =>
        Kit.T(text, 11.5, Kit.Faint, invert: true);

    /// <summary>
    /// Builds the page from scratch. The snapshot r supplies starting values and decides which
    /// fields appear, while every handler writes through R. Structural choices come back here
    /// through Changed, so the fields shown match the recipe.
    /// </summary>
    private void Rebuild()
    {
        var r = R;
        _stack.Children.Clear();
        // Reloaded first, so the picker and its label match the recipe before the Preset section
        // is placed.
        ReloadPresets();

        // The window is looked up only when a dialog opens, because the first Rebuild runs inside
        // the constructor, before the panel sits in any window.
        var owner = new Func<Window?>(() => Window.GetWindow(this));

        var save = Kit.Ghost("Save as preset…");
        save.Click += (_, _) =>
        {
            // Nothing happens when Session.Allowed returns false.
            if (!Session.Allowed()) return;
            // The validator returns a warning when the name is already stored, and null when it
            // has no remark. A null name returned from the dialog ends the click without saving.
            var name = NameDialog.Ask(
                owner()!, "Save these settings as a preset",
                "A preset keeps every setting on this panel under a name. It can be pinned to "
                + "Explorer's Send to menu from the Presets page.",
                Session.PresetName, "Save",
                n => Session.Data.Preset(n) is null ? null : "There is already a preset called \""
                     + Session.Data.Preset(n)!.Name + "\". Saving replaces it.");
            if (name is null) return;
            Session.Data.SavePreset(name, R.Save());
            // The recipe is set again under the name as stored, so the label and the picker refer
            // to the saved preset.
            Session.SetRecipe(R, Session.Data.Preset(name)!.Name);
            Session.Say("Saved the preset \"" + name + "\".");
        };
        var reset = Kit.Ghost("Start afresh");
        reset.ToolTip = "Puts every setting back to doing nothing: same size, same format.";
        reset.Click += (_, _) => Session.SetRecipe(new Recipe());

        _presets.MinWidth = 150;
        _presets.HorizontalAlignment = HorizontalAlignment.Stretch;
        _presets.Margin = new Thickness(0, 0, 0, 8);
        // The picker and the problem text outlive each rebuild but are still children of the
        // previous Preset section's stack. A WPF element can have only one parent, so both are
        // detached before being added to the new section.
        foreach (var f in new FrameworkElement?[] { _presets, _problems })
            if (f?.Parent is Panel p) p.Children.Remove(f);
        _stack.Children.Add(Section("Preset",
            _presets,
            Kit.Inline(8, save, reset),
            _problems));
        _problems.Margin = new Thickness(0, 8, 0, 0);
        ShowProblems();

        // ----- Resize ----------------------------------------------------------------------
        var resize = new List<UIElement>
        {
            Pick(new[] { "Keep the size", "To a width", "To a height", "Longest side", "By a percentage",
                         "Exact width × height" },
                (int)r.Resize, i => R.Resize = (ResizeKind)i),
        };
        // Each option list's positions are cast straight to and from its enum, so the strings must
        // stay in the enum's numeric order. The same holds for every Pick below that casts.
        switch (r.Resize)
        {
            case ResizeKind.Width:
                resize.Add(Line("Width", Number(r.Width, v => R.Width = v), Label("px")));
                break;
            case ResizeKind.Height:
                resize.Add(Line("Height", Number(r.Height, v => R.Height = v), Label("px")));
                break;
            case ResizeKind.LongestSide:
                resize.Add(Line("Longest side", Number(r.LongSide, v => R.LongSide = v), Label("px")));
                break;
            case ResizeKind.Percent:
                resize.Add(Line("Percentage", Decimal(r.Percent, v => R.Percent = v), Label("%")));
                break;
            case ResizeKind.Exact:
                // Exact size reuses Width and Height, the same fields that the width-only and
                // height-only modes edit.
                resize.Add(Line("Size", Number(r.Width, v => R.Width = v), Label("×"),
                    Number(r.Height, v => R.Height = v), Label("px")));
                resize.Add(Line("How it fits",
                    Pick(new[] { "Fit inside, keeping its shape", "Fill the frame, cropping the overflow",
                                 "Stretch to fit" }, (int)r.Fit, i => R.Fit = (FitKind)i, 250)));
                // With Fill the overflow is cropped, so the anchor grid appears here. The Crop
                // section then leaves out its own grid for the same CropAnchor.
                if (r.Fit == FitKind.Fill)
                    resize.Add(Line("Crop towards", Anchors(r.CropAnchor, a => R.CropAnchor = a)));
                break;
        }
        // The shrink and sharpen options apply only to a resize, so they are hidden when the size
        // is kept.
        if (r.Resize != ResizeKind.None)
        {
            // Structural, because the exact-size hint below depends on it.
            resize.Add(Tick("Only shrink, never enlarge", r.OnlyShrink, v => R.OnlyShrink = v,
                "A picture that is already smaller than the size asked for is left at its own size.", structure: true));
            resize.Add(Tick("Light sharpening after a downscale", r.Sharpen, v => R.Sharpen = v,
                "Shrinking softens a picture slightly; this puts a little crispness back. It is "
                + "never applied to a picture that was not made smaller."));
            if (r.Resize == ResizeKind.Exact && r.OnlyShrink)
                resize.Add(Hint("For a form that demands exact pixels, untick \"only shrink\" so "
                    + "that a small picture is brought up to size."));
        }
        _stack.Children.Add(Section("Resize", resize.ToArray()));

        // ----- Crop ------------------------------------------------------------------------
        var crop = new List<UIElement>
        {
            Pick(new[] { "Do not crop", "To a shape", "To exact pixels" }, (int)r.Crop,
                i => R.Crop = (CropKind)i),
        };
        if (r.Crop == CropKind.Aspect)
        {
            // Each entry pairs a label with its width and height terms. Portrait shapes are
            // separate entries, not flips of the landscape ones.
            var shapes = new[] { ("1:1", 1, 1), ("4:3", 4, 3), ("3:2", 3, 2), ("16:9", 16, 9),
                                 ("3:4", 3, 4), ("9:16", 9, 16) };
            // The stored aspect is matched by ratio, not by its terms, so 8:6 selects 4:3.
            // Math.Max keeps a zero height from dividing by zero. A ratio that matches no entry
            // gives -1.
            var at = Array.FindIndex(shapes, s => Math.Abs(s.Item2 / (double)s.Item3
                                                  - r.AspectW / Math.Max(1e-4, r.AspectH)) < 1e-4);
            var options = (from s in shapes select s.Item1).Append("Custom").ToArray();
            // A result of -1 selects Custom, the index just past the shapes. Picking Custom writes
            // 5:4, which matches none of the shapes, so the rebuild that follows shows the custom
            // fields.
            crop.Add(Line("Shape", Pick(options, at < 0 ? shapes.Length : at,
                i => { if (i < shapes.Length) { R.AspectW = shapes[i].Item2; R.AspectH = shapes[i].Item3; }
                       else { R.AspectW = 5; R.AspectH = 4; } }, 110)));
            // The free fields appear only when no shape matches, for example 5:4 or 2.35:1.
            if (at < 0)
                crop.Add(Line("Custom", Decimal(r.AspectW, v => R.AspectW = v, 60), Label(":"),
                    Decimal(r.AspectH, v => R.AspectH = v, 60)));
        }
        if (r.Crop == CropKind.Pixels)
            crop.Add(Line("Size", Number(r.CropWidth, v => R.CropWidth = v), Label("×"),
                Number(r.CropHeight, v => R.CropHeight = v), Label("px")));
        // The grid is left out when the resize already shows one for Exact with Fill, so
        // CropAnchor is never edited in two places.
        if (r.Crop != CropKind.Off &&
            !(r.Resize == ResizeKind.Exact && r.Fit == FitKind.Fill))
            crop.Add(Line("Keep the part at", Anchors(r.CropAnchor, a => R.CropAnchor = a)));
        _stack.Children.Add(Section("Crop", crop.ToArray()));

        // ----- Rotate and flip -------------------------------------------------------------
        var rotate = Kit.Pills(new[] { ("None", 0), ("90° right", 90), ("180°", 180), ("90° left", 270) },
                               r.Rotate, v => { R.Rotate = v; Changed(); });
        // The rotation pills call Changed without a rebuild, since no field depends on the angle.
        // The empty Border adds a 4-pixel gap above the flip options.
        _stack.Children.Add(Section("Rotate and flip",
            rotate,
            new Border { Height = 4 },
            Tick("Flip left to right", r.FlipHorizontal, v => R.FlipHorizontal = v),
            Tick("Flip top to bottom", r.FlipVertical, v => R.FlipVertical = v),
            Tick("Straighten by the orientation flag", r.AutoOrient, v => R.AutoOrient = v,
                "Phones and cameras store a photo as the sensor saw it, with a flag saying which way "
                + "up it belongs. With this on, the picture is turned upright and the flag reset. "
                + "With it off, the pixels stay as stored and the flag is kept.")));

        // ----- Format and quality ----------------------------------------------------------
        var fmt = new List<UIElement>
        {
            Pick(new[] { "Same as the original", "JPG", "PNG", "WebP", "AVIF", "TIFF", "BMP", "GIF",
                         "ICO (icon)" }, (int)r.Format, i => R.Format = (OutFormat)i),
        };
        // A non-null reason is shown in the warning colour, but the format stays selected.
        var why = Formats.WhyNotWritable(r.Format);
        if (why is not null) fmt.Add(Kit.T(why, 12.5, Kit.Bad, invert: true));

        // When the source format is kept, the settings of every format it might produce are shown,
        // each labelled with its format name.
        var sameAsSource = r.Format == OutFormat.Same;
        if (sameAsSource)
            fmt.Add(Hint("HEIC and camera RAW cannot be written, so those are saved as JPG. "
                + "The qualities below apply to the pictures of each kind."));

        if (sameAsSource || r.Format == OutFormat.Jpeg)
        {
            fmt.Add(Quality(sameAsSource ? "JPG quality" : "Quality", r.JpegQuality, v => R.JpegQuality = v,
                "85 is a good everyday value. Above 90 files grow quickly for little visible "
                + "gain; below 60 the compression starts to show."));
            fmt.Add(Tick("Progressive (shows gradually while loading; usually a little smaller)",
                r.JpegProgressive, v => R.JpegProgressive = v));
        }
        if (sameAsSource || r.Format == OutFormat.Png)
        {
            // With a specific format chosen the caption is empty, so Line leaves it out. The pick
            // is structural because Palette adds the colour count.
            fmt.Add(Line(sameAsSource ? "PNG" : "",
                Pick(new[] { "Lossless, optimised", "Reduced to a palette (smaller, not lossless)" },
                     (int)r.Png, i => R.Png = (PngKind)i, 270, structure: true)));
            if (r.Png == PngKind.Palette)
            {
                // The counts run from 256 down to 2. A stored count that is not in the list gives
                // -1, so 256 is shown, but the recipe keeps its own value until a count is picked.
                int[] counts = { 256, 128, 64, 32, 16, 8, 4, 2 };
                fmt.Add(Line("Colours",
                    Pick(counts.Select(c => c.ToString()).ToArray(),
                         Math.Max(0, Array.IndexOf(counts, r.PngColours)),
                         i => R.PngColours = counts[i], 90, structure: false)));
            }
        }
        if (sameAsSource || r.Format == OutFormat.Webp)
        {
            // Structural, because the quality slider below exists only for lossy output. AVIF's
            // tick works the same way.
            fmt.Add(Tick(sameAsSource ? "WebP: lossless" : "Lossless", r.WebpLossless,
                v => R.WebpLossless = v, structure: true));
            if (!r.WebpLossless)
                fmt.Add(Quality(sameAsSource ? "WebP quality" : "Quality", r.WebpQuality,
                    v => R.WebpQuality = v, "80 is a good everyday value."));
        }
        if (sameAsSource || r.Format == OutFormat.Avif)
        {
            fmt.Add(Tick(sameAsSource ? "AVIF: lossless" : "Lossless", r.AvifLossless,
                v => R.AvifLossless = v, structure: true));
            if (!r.AvifLossless)
                fmt.Add(Quality(sameAsSource ? "AVIF quality" : "Quality", r.AvifQuality,
                    v => R.AvifQuality = v,
                    "60 is a good everyday value; AVIF's scale runs lower than JPG's for the "
                    + "same look. AVIF is slow to write."));
        }
        // No field depends on the TIFF compression, so the choice is not structural.
        if (sameAsSource || r.Format == OutFormat.Tiff)
            fmt.Add(Line(sameAsSource ? "TIFF" : "Compression",
                Pick(new[] { "ZIP (smallest)", "LZW (opens everywhere)", "None" },
                     (int)r.Tiff, i => R.Tiff = (TiffKind)i, 190, structure: false)));
        if (r.Format == OutFormat.Ico)
            fmt.Add(Hint("An icon holds the picture at 16, 24, 32, 48, 64, 128 and 256 px, "
                + "centred on a transparent square. Sizes larger than the picture are left out."));
        if (r.Format == OutFormat.Gif)
            fmt.Add(Hint("GIF has 256 colours. An animated GIF saved as GIF keeps its animation."));

        // A background colour is needed where transparency is lost: in formats that have none,
        // and when keeping the original format, since HEIC and RAW are saved as JPG.
        if (sameAsSource || !Formats.HasTransparency(r.Format))
        {
            // The swatch shows the colour in use. A Background that does not parse is shown as
            // white.
            var swatch = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(5),
                BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            };
            void PaintSwatch()
            {
                var c = Colour.Parse(R.Background) ?? new Colour(255, 255, 255);
                swatch.Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            }
            var hex = Kit.Input(86, "A colour as #RRGGBB, for example #FFFFFF for white.");
            hex.Text = r.Background;
            hex.TextChanged += (_, _) =>
            {
                // Only text that parses is stored, in the form given by the colour's Hex, so
                // half-typed text leaves the last valid colour in the recipe.
                if (Colour.Parse(hex.Text) is not { } c) return;
                R.Background = c.Hex;
                PaintSwatch();
                Changed();
            };
            PaintSwatch();

            var presets = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var preset in new[] { "#FFFFFF", "#000000", "#808080", "#F5F0E6" })
            {
                var c = Colour.Parse(preset)!.Value;
                var dot = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)),
                    BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand, ToolTip = preset,
                };
                // A dot only sets the box's text. The TextChanged handler above then stores the
                // colour, repaints the swatch and calls Changed.
                dot.MouseLeftButtonDown += (_, _) => hex.Text = preset;
                presets.Children.Add(dot);
            }
            fmt.Add(Line("Background", swatch, hex, presets));
            fmt.Add(Hint("Shows through where a picture is transparent, in formats that have no "
                + "transparency (JPG, BMP)."));
        }
        _stack.Children.Add(Section("Format and quality", fmt.ToArray()));

        // ----- Target file size ------------------------------------------------------------
        var target = new List<UIElement>
        {
            Pick(new[] { "No target size", "Each file under…", "Each file between… and…" },
                (int)r.Target, i => R.Target = (TargetKind)i),
        };
        // Under uses TargetKb alone. Between adds TargetMinKb as the lower bound and keeps
        // TargetKb as the upper one.
        if (r.Target == TargetKind.Under)
            target.Add(Line("Under", Number(r.TargetKb, v => R.TargetKb = v,
                "Darkroom stays under N × 1,000 bytes and over M × 1,024, so the file passes "
                + "whichever way a website counts a KB."), Label("KB")));
        if (r.Target == TargetKind.Between)
        {
            target.Add(Line("Between",
                Number(r.TargetMinKb, v => R.TargetMinKb = v,
                    "Darkroom stays under N × 1,000 bytes and over M × 1,024, so the file passes "
                    + "whichever way a website counts a KB."), Label("and"),
                Number(r.TargetKb, v => R.TargetKb = v,
                    "Darkroom stays under N × 1,000 bytes and over M × 1,024, so the file passes "
                    + "whichever way a website counts a KB."), Label("KB")));
            // Filler only helps reach a minimum, so this option is offered only for Between.
            target.Add(Tick("Fill up to the minimum when a picture is too simple to reach it",
                r.TargetMayPad, v => R.TargetMayPad = v,
                "A plain picture (a signature on white) can be smaller than the minimum even at "
                + "the best quality. With this on, blank filler is added to the file, which "
                + "changes nothing you can see, and the result says so."));
        }
        if (r.Target != TargetKind.None)
        {
            target.Add(Tick("If quality alone cannot reach it, make the picture smaller",
                r.TargetMayShrink, v => R.TargetMayShrink = v,
                "Darkroom first looks for the highest quality that fits. If even a low quality "
                + "is too large, the dimensions are stepped down until it fits, and the result "
                + "says so. Untick this when the pixels must stay exactly as set."));
            target.Add(Hint("JPG, WebP and AVIF are steered by quality. PNG, TIFF, BMP and GIF "
                + "have none, so they can only be made smaller in pixels."));
        }
        _stack.Children.Add(Section("Target file size", target.ToArray()));

        // ----- Metadata and DPI ------------------------------------------------------------
        TextBox? dpiBox = null;
        // Not structural, because the tick enables the DPI box directly. dpiBox is declared first
        // because this handler refers to it, while the box itself is made after the tick.
        var setDpi = Tick("Set the DPI value to", r.SetDpi, v =>
        {
            R.SetDpi = v;
            if (dpiBox is not null) dpiBox.IsEnabled = v;
        }, "DPI is only a number written in the file that tells a printer or a form how large "
         + "the picture is meant to be. Setting it does not change a single pixel.");
        // An empty or unreadable box writes 0, which is raised to 1, so the stored DPI is never
        // below 1.
        dpiBox = Number(r.Dpi, v => R.Dpi = Math.Max(1, v), width: 64);
        dpiBox.IsEnabled = r.SetDpi;
        dpiBox.ToolTip = "DPI is only a number written in the file that tells a printer or a "
                       + "form how large the picture is meant to be. Setting it does not change a "
                       + "single pixel.";
        // The metadata and colour picks are not structural, since no field depends on them. The
        // colour index maps 0 to converting to sRGB and 1 to keeping the profile.
        _stack.Children.Add(Section("Metadata, colour and DPI",
            Line("Metadata", Pick(new[] { "Keep everything", "Strip location and personal details",
                                          "Strip everything" }, (int)r.Metadata,
                i => R.Metadata = (MetaKind)i, 250, structure: false)),
            Hint("\"Strip location and personal details\" removes where the photo was taken, names, "
                + "serial numbers, comments and maker notes, and keeps the date taken, the copyright, "
                + "the camera and the exposure."),
            Line("Colours",
                Pick(new[] { "Convert to sRGB (right for the web)", "Keep the original colour profile" },
                     r.ConvertToSrgb ? 0 : 1, i => R.ConvertToSrgb = i == 0, 250, structure: false)),
            Kit.Inline(8, setDpi, dpiBox),
            Tick("Do not re-compress when only the metadata changes", r.KeepPictureData, v => R.KeepPictureData = v,
                "When nothing about the pixels changes (same format, same size, no rotation), a "
                + "JPG, PNG or WebP is rewritten around its picture data, which loses no quality. "
                + "Without this, such a picture is compressed again at the quality set above.")));

        // ----- Output ----------------------------------------------------------------------
        var output = new List<UIElement>
        {
            Pick(new[] { "A folder beside the originals", "A folder I choose",
                         "Replace the originals" }, (int)r.Output, i => R.Output = (OutputKind)i),
        };
        if (r.Output == OutputKind.Subfolder)
        {
            var name = Kit.Input(150, "The folder is made inside each folder you add. Pictures "
                + "from subfolders keep their subfolders inside it.");
            name.Text = r.Subfolder;
            // The name is trimmed on every keystroke, so leading and trailing spaces never reach
            // the recipe, though the box still shows them.
            name.TextChanged += (_, _) => { R.Subfolder = name.Text.Trim(); Changed(); };
            output.Add(Line("Folder name", name));
        }
        if (r.Output == OutputKind.Folder)
        {
            var path = Kit.Input(0);
            path.Text = r.Folder;
            path.TextChanged += (_, _) => { R.Folder = path.Text.Trim(); Changed(); };
            var pick = Kit.Ghost("Browse…");
            pick.Click += (_, _) =>
            {
                var f = Kit.AskFolders("Folder for the results", multiple: false);
                // A cancelled or empty pick leaves the path alone. A chosen folder is written into
                // the box, and the box's TextChanged handler stores it.
                if (f is { Length: >= 1 }) path.Text = f[0];
            };
            // The browse button is added first and docked right, so the path box, as the last
            // child, fills the rest of the row.
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            DockPanel.SetDock(pick, Dock.Right);
            pick.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(pick);
            row.Children.Add(path);
            output.Add(row);
            output.Add(Hint("Pictures from subfolders keep their subfolders inside it."));
        }
        // Replace shows a warning in place of the name pattern and token buttons, because each
        // result takes its original's name.
        if (r.Output == OutputKind.Replace)
        {
            var warn = new Border
            {
                Background = Kit.Alpha(Kit.Bad, 34), BorderBrush = Kit.Bad,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
                Padding = new Thickness(11, 9, 11, 9), Margin = new Thickness(0, 6, 0, 4),
                Child = Kit.T(
                "This changes your original files. Each result takes its original's place "
                + "and name, and the original goes to the Recycle Bin, where it can be got back "
                + "until the bin is emptied. On a drive without a Recycle Bin (a network folder, "
                + "some memory cards) nothing is replaced.",
                12.5, Kit.Fg, invert: true),
            };
            output.Add(warn);
        }
        else
        {
            // The tooltip lists every naming token with its meaning.
            var pattern = Kit.Input(0, "What the results are called. " +
                string.Join("; ", from t in Naming.Tokens select t.Token + " = " + t.Meaning) + ".");
            pattern.Text = r.NamePattern;
            pattern.TextChanged += (_, _) => { R.NamePattern = pattern.Text; Changed(); };
            output.Add(Line("Name", pattern));
            pattern.MinWidth = 230;
            var tokens = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            foreach (var (token, meaning) in Naming.Tokens)
            {
                var button = Kit.Ghost(token);
                button.FontSize = 11.5; button.Margin = new Thickness(0, 0, 6, 6);
                button.ToolTip = "Adds " + meaning + ".";
                button.Click += (_, _) =>
                {
                    // {name} is appended as it is, while any other token is joined with an
                    // underscore. For example, "photo" plus {name} gives "photo{name}", and
                    // "photo" plus another token T gives "photo_T". Setting the text runs the
                    // TextChanged handler, which stores the pattern untrimmed.
                    pattern.Text = pattern.Text + (token == "{name}" ? "" : "_") + token;
                    pattern.CaretIndex = pattern.Text.Length;
                };
                tokens.Children.Add(button);
            }
            output.Add(tokens);
        }
        // Shown for every output choice, including Replace.
        output.Add(Line("If the name is taken",
            Pick(new[] { "Ask me", "Add a number", "Skip the picture",
                         "Replace it (old file to the Recycle Bin)" },
                (int)r.IfExists, i => R.IfExists = (ExistsKind)i, 250, structure: false)));
        if (r.Output != OutputKind.Replace)
            output.Add(Hint("Your originals are only read. Nothing is ever written over without asking."));
        _stack.Children.Add(Section("Output", output.ToArray()));
    }
}
