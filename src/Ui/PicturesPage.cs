/*
 * Builds the working page in code: a toolbar, a ListBox whose items are rows of pictures drawn by
 * XAML templates parsed at type initialisation, the recipe panel beside it, a before/after preview
 * that takes the list's place, and a bar underneath for totals, the estimate and batch progress.
 * Refresh filters, searches and sorts Session.Items into _shown and then groups it into rows of
 * _columns pictures. The bar's counts, Start, preview stepping and Shift-click ranges all read
 * _shown. Session events drive Refresh and ShowBar, and three DispatcherTimers delay the estimate
 * and the preview and poll progress while a batch runs. Preview work runs on worker threads with
 * cancellation, and a result is applied only if the same picture is still open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Darkroom.Core;

namespace Darkroom.Ui;

/// <summary>The page you work on. The pictures are in rows of thumbnails that fill whatever room there is, the
/// recipe is beside them and the batch's progress under both. Clicking a thumbnail opens it large with its result.
/// <c>Tone</c> is "good", "watch", "bad" or "" and tints the status line of a tile.</summary>
public sealed class PicturesPage : PageBase
{
    public override string Title => "Pictures";

    public override bool Fills => true;

    /// <summary>
    /// Namespace declarations placed on the root of every parsed template, so unprefixed elements
    /// resolve to WPF presentation types and x:Name is understood.
    /// </summary>
    private const string Ns = "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" "
                              + "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

    /// <summary>
    /// Wraps a template body in a DataTemplate element carrying the namespaces and parses it at
    /// runtime. A malformed body throws during the type's static initialisation, so the page cannot
    /// be constructed at all.
    /// </summary>
    private static DataTemplate Parse(string body) => (DataTemplate)XamlReader.Parse("<DataTemplate " + Ns + ">" + body + "</DataTemplate>");

    // Inside a data template the resources are DynamicResources, so switching light and dark re-paints the tiles too.
    private const string StatusTriggers =
        "<DataTrigger Binding=\"{Binding Tone}\" Value=\"good\"><Setter TargetName=\"Status\" Property=\"Foreground\" Value=\"{DynamicResource Good}\"/></DataTrigger>\n" +
        "<DataTrigger Binding=\"{Binding Tone}\" Value=\"watch\"><Setter TargetName=\"Status\" Property=\"Foreground\" Value=\"{DynamicResource Watch}\"/></DataTrigger>\n" +
        "<DataTrigger Binding=\"{Binding Tone}\" Value=\"bad\"><Setter TargetName=\"Status\" Property=\"Foreground\" Value=\"{DynamicResource Bad}\"/></DataTrigger>\n" +
        "<DataTrigger Binding=\"{Binding HasProblem}\" Value=\"True\"><Setter TargetName=\"Detail\" Property=\"Foreground\" Value=\"{DynamicResource Bad}\"/></DataTrigger>\n" +
        "<DataTrigger Binding=\"{Binding Selected}\" Value=\"True\">\n" +
        "    <Setter TargetName=\"Tile\" Property=\"BorderBrush\" Value=\"{DynamicResource Accent}\"/>\n" +
        "    <Setter TargetName=\"Tile\" Property=\"Background\" Value=\"{DynamicResource Selected}\"/>\n" +
        "</DataTrigger>";

    /// <summary>
    /// Grid-view template for one ListBox item, which is a Row. Its Items sit in a one-row
    /// UniformGrid whose Columns binds through the nearest ItemsControl ancestor, the inner one
    /// whose DataContext is the Row. Every row therefore uses the same column count, so a short
    /// last row keeps its tiles the same width as full rows. The tick box binds two-way to
    /// Selected, and the named Tile, Detail and Status parts are the targets that StatusTriggers
    /// sets.
    /// </summary>
    private static readonly DataTemplate GridRow = Parse("<ItemsControl ItemsSource=\"{Binding Items}\" Focusable=\"False\">\n" +
        "    <ItemsControl.ItemsPanel><ItemsPanelTemplate><UniformGrid Rows=\"1\" Columns=\"{Binding DataContext.Columns, RelativeSource={RelativeSource AncestorType=ItemsControl}}\"/></ItemsPanelTemplate></ItemsControl.ItemsPanel>\n" +
        "    <ItemsControl.ItemTemplate>\n" +
        "        <DataTemplate>\n" +
        "            <Border x:Name=\"Tile\" Height=\"204\" Margin=\"0,0,10,10\" CornerRadius=\"8\" Background=\"{DynamicResource Panel}\" BorderBrush=\"{DynamicResource Line}\" BorderThickness=\"1\" Cursor=\"Hand\">\n" +
        "                <Border.ToolTip><TextBlock><Run Text=\"{Binding Path, Mode=OneWay}\"/><LineBreak/><Run Text=\"{Binding Detail, Mode=OneWay}\"/></TextBlock></Border.ToolTip>\n" +
        "                <Grid>\n" +
        "                    <Grid.RowDefinitions><RowDefinition Height=\"130\"/><RowDefinition/></Grid.RowDefinitions>\n" +
        "                    <Border Background=\"{DynamicResource Panel2}\" CornerRadius=\"7,7,0,0\">\n" +
        "                        <Image Source=\"{Binding Thumb}\" Stretch=\"Uniform\" Margin=\"6\" RenderOptions.BitmapScalingMode=\"HighQuality\"/>\n" +
        "                    </Border>\n" +
        "                    <CheckBox IsChecked=\"{Binding Selected, Mode=TwoWay}\" HorizontalAlignment=\"Left\" VerticalAlignment=\"Top\" Margin=\"7\" ToolTip=\"Tick to select (for removing several at once)\"/>\n" +
        "                    <StackPanel Grid.Row=\"1\" Margin=\"9,6,9,0\">\n" +
        "                        <TextBlock Text=\"{Binding Name}\" Foreground=\"{DynamicResource Fg}\" FontSize=\"12\" TextTrimming=\"CharacterEllipsis\"/>\n" +
        "                        <TextBlock x:Name=\"Detail\" Text=\"{Binding Detail}\" Foreground=\"{DynamicResource Dim}\" FontSize=\"11\" TextTrimming=\"CharacterEllipsis\" Margin=\"0,2,0,0\"/>\n" +
        "                        <TextBlock x:Name=\"Status\" Text=\"{Binding Status}\" Foreground=\"{DynamicResource Dim}\" FontSize=\"11\" TextTrimming=\"CharacterEllipsis\" Margin=\"0,2,0,0\"/>\n" +
        "                    </StackPanel>\n" +
        "                </Grid>\n" +
        "            </Border>\n" +
        "            <DataTemplate.Triggers>" + StatusTriggers + "</DataTemplate.Triggers>\n" +
        "        </DataTemplate>\n" +
        "    </ItemsControl.ItemTemplate>\n" +
        "</ItemsControl>");

    /// <summary>
    /// List-view template with the same Row shape, but the inner ItemsControl keeps its default
    /// vertical panel. ColumnsFor returns 1 in list view, so each Row holds one picture. After the
    /// fixed tick-box and thumbnail widths, the name, detail and status share the rest in a 2:3:3
    /// ratio. The names Tile, Detail and Status must match the setter targets in StatusTriggers,
    /// which both templates share.
    /// </summary>
    private static readonly DataTemplate ListRow = Parse("<ItemsControl ItemsSource=\"{Binding Items}\" Focusable=\"False\">\n" +
        "    <ItemsControl.ItemTemplate>\n" +
        "        <DataTemplate>\n" +
        "            <Border x:Name=\"Tile\" Height=\"52\" Margin=\"0,0,10,5\" CornerRadius=\"7\" Background=\"{DynamicResource Panel}\" BorderBrush=\"{DynamicResource Line}\" BorderThickness=\"1\" Cursor=\"Hand\" ToolTip=\"{Binding Path}\">\n" +
        "                <Grid>\n" +
        "                    <Grid.ColumnDefinitions>\n" +
        "                        <ColumnDefinition Width=\"34\"/><ColumnDefinition Width=\"58\"/><ColumnDefinition Width=\"2*\"/><ColumnDefinition Width=\"3*\"/><ColumnDefinition Width=\"3*\"/>\n" +
        "                    </Grid.ColumnDefinitions>\n" +
        "                    <CheckBox IsChecked=\"{Binding Selected, Mode=TwoWay}\" VerticalAlignment=\"Center\" Margin=\"10,0,0,0\"/>\n" +
        "                    <Border Grid.Column=\"1\" Background=\"{DynamicResource Panel2}\" CornerRadius=\"5\" Margin=\"4,5,10,5\">\n" +
        "                        <Image Source=\"{Binding Thumb}\" Stretch=\"Uniform\" Margin=\"2\" RenderOptions.BitmapScalingMode=\"HighQuality\"/>\n" +
        "                    </Border>\n" +
        "                    <TextBlock Grid.Column=\"2\" Text=\"{Binding Name}\" Foreground=\"{DynamicResource Fg}\" FontSize=\"12.5\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\"/>\n" +
        "                    <TextBlock x:Name=\"Detail\" Grid.Column=\"3\" Text=\"{Binding Detail}\" Foreground=\"{DynamicResource Dim}\" FontSize=\"12\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" Margin=\"12,0,0,0\"/>\n" +
        "                    <TextBlock x:Name=\"Status\" Grid.Column=\"4\" Text=\"{Binding Status}\" Foreground=\"{DynamicResource Dim}\" FontSize=\"12\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" Margin=\"12,0,12,0\"/>\n" +
        "                </Grid>\n" +
        "            </Border>\n" +
        "            <DataTemplate.Triggers>" + StatusTriggers + "</DataTemplate.Triggers>\n" +
        "        </DataTemplate>\n" +
        "    </ItemsControl.ItemTemplate>\n" +
        "</ItemsControl>");

    /// <summary>
    /// Order matters here. Refresh switches on the selected index from 0 to 7, and the setting is
    /// stored as the display name, so reordering or renaming entries changes which ordering a
    /// stored name restores.
    /// </summary>
    private static readonly string[] SortNames = { "As added", "Name", "Folder", "Largest file first", "Smallest file first", "Most pixels first", "Format", "Newest first" };

    // ---- The list of pictures -----------------------------------------------------------------------------------

    private readonly ListBox _list;
    private readonly RecipePanel _panel;
    public RecipePanel RecipePanel => _panel;
    private readonly Grid _gridHost;
    private readonly Grid _previewHost;
    private readonly Border _empty;
    private readonly CheckBox _subfolders;
    private readonly ComboBox _sort;
    private readonly ComboBox _filter;
    private readonly TextBox _search;
    private readonly Button _remove;
    private readonly Button _clear;
    /// <summary>
    /// The filtered and sorted pictures from the last Refresh. The totals, Start called without a
    /// list, Step and Shift ranges use this list, not Session.Items.
    /// </summary>
    private List<Item> _shown = new();
    private bool _listView;
    /// <summary>
    /// The column count the current rows were built with. SizeChanged compares against it so that
    /// rows are rebuilt only when the count would change.
    /// </summary>
    private int _columns = 1;
    /// <summary>
    /// Anchor for Shift-click ranges. It is set on every tile click, including Ctrl and Shift
    /// clicks.
    /// </summary>
    private Item? _lastClicked;

    /// <summary>
    /// The field initialisers declared lower in the class run before this body, which is why
    /// _viewer, _start, the text blocks and the timers can already be wired here.
    /// </summary>
    public PicturesPage()
    {
        Thumbs.Start();
        // Settings are read once for the initial view, subfolder choice and sort. Each handler
        // below loads them again before saving, so it changes only its own field over the latest
        // stored values.
        var settings = Session.Data.LoadSettings();
        _listView = settings.View == "list";

        _list = new ListBox { Focusable = false };
        _panel = new RecipePanel { Width = 412 };
        _gridHost = new Grid();
        _previewHost = new Grid { Visibility = Visibility.Collapsed };

        _subfolders = Kit.Check("Include subfolders", true);
        _subfolders.IsChecked = settings.IncludeSubfolders;
        _subfolders.ToolTip = "When a folder is added, also take the pictures in the folders inside it. Earlier results (a \"Darkroom\" folder) are always left out.";
        _subfolders.Click += (_, _) =>
        {
            var s = Session.Data.LoadSettings();
            s.IncludeSubfolders = _subfolders.IsChecked == true;
            Session.Data.SaveSettings(s);
        };
        var addPictures = new Button { Content = "Add pictures…" };
        var addFolder = Kit.Ghost("Add a folder…");
        addPictures.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Pictures to add", Multiselect = true, Filter = Formats.OpenFilter };
            // ShowDialog returns a nullable bool, and only an explicit true adds the chosen files.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) AddPaths(dialog.FileNames);
        };
        // When the returned list is empty, AddAsync returns at once without touching the session.
        addFolder.Click += (_, _) => AddPaths(Kit.AskFolders("Folders of pictures to add", true));

        // The stored sort passes through CapitalFirst before the lookup. A name not in SortNames
        // gives IndexOf -1, which Math.Max turns into 0, "As added".
        _sort = Kit.Choice(SortNames, Math.Max(0, Array.IndexOf(SortNames, settings.Sort.CapitalFirst())), i =>
        {
            var s = Session.Data.LoadSettings();
            s.Sort = SortNames[i];
            Session.Data.SaveSettings(s);
            Refresh();
        }, 170);
        // This starts with a single choice. Refresh rebuilds the choices from the formats actually
        // present.
        _filter = Kit.Choice(new[] { "All pictures" }, 0, _ => Refresh(), 150);
        _search = Kit.Input(150, "Show only the pictures whose name contains this.");
        // Every keystroke re-filters and rebuilds the rows.
        _search.TextChanged += (_, _) => Refresh();

        // Switching view swaps the row template and rebuilds the rows, because ColumnsFor gives 1
        // in list view and a width-based count in grid view.
        var views = Kit.Pills(new[] { ("Grid", 0), ("List", 1) }, _listView ? 1 : 0, v =>
        {
            _listView = v == 1;
            var s = Session.Data.LoadSettings();
            s.View = _listView ? "list" : "grid";
            Session.Data.SaveSettings(s);
            _list.ItemTemplate = _listView ? ListRow : GridRow;
            Refresh();
        });

        _remove = Kit.Ghost("Remove selected");
        // Removes every ticked picture in the session, including ticked ones that the filter or
        // search currently hides.
        _remove.Click += (_, _) => Session.Remove(Session.Items.Where(i => i.Selected).ToList());
        _clear = Kit.Ghost("Clear the list");
        _clear.Click += (_, _) => Session.Clear();

        var tools = Kit.Inline(8, Kit.T("Sort", 12, Kit.Dim), _sort, _filter, _search, views);
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = false };
        DockPanel.SetDock(tools, Dock.Right);
        toolbar.Children.Add(tools);
        toolbar.Children.Add(Kit.Inline(8, addPictures, addFolder, _subfolders, _remove, _clear));

        // The item template is replaced by a bare ContentPresenter and made unfocusable, so rows
        // show no selection highlight and do not take keyboard focus.
        _list.ItemContainerStyle = new Style(typeof(ListBoxItem)) { Setters = { new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }), new Setter(UIElement.FocusableProperty, false) } };
        _list.ItemTemplate = _listView ? ListRow : GridRow;
        // Only a width change that crosses a column boundary triggers a rebuild, because Refresh
        // is what regroups pictures into rows.
        _list.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged && ColumnsFor(e.NewSize.Width) != _columns) Refresh();
        };
        // handledEventsToo is true so that mouse-ups already handled by controls inside the list
        // still arrive here. ItemAt then drops those that land on a tick box.
        _list.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(TileClicked), true);

        // Shown while the list is empty.
        _empty = new Border
        {
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(0, 0, 10, 0),
            Child = Kit.Stack(10,
                Center(new TextBlock { Text = "\uE8B9", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 46, Foreground = Kit.Faint }),
                Center(Kit.T("Drop pictures or folders here", 19, strong: true)),
                Center(Kit.T("or use the Add buttons above, or \"Send to → Open with Darkroom\" in Explorer.", 13, Kit.Dim)),
                Center(Kit.T("Your originals are only read. Results go to a new folder.", 12.5, Kit.Faint)))
        };
        ((StackPanel)_empty.Child).VerticalAlignment = VerticalAlignment.Center;
        // _empty is added after _list in the same cell, so it draws on top. Refresh makes exactly
        // one of the two visible.
        _gridHost.Children.Add(_list);
        _gridHost.Children.Add(_empty);

        // The preview: the picture and its result side by side, with the way back, the neighbours and the zoom.
        var back = Kit.Ghost("←  All pictures");
        back.Click += (_, _) => ClosePreview();
        var previous = Kit.Icon("\uE76B", "The picture before this one");
        var next = Kit.Icon("\uE76C", "The next picture");
        previous.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        var fit = Kit.Ghost("Fit");
        var actual = Kit.Ghost("100%");
        var twice = Kit.Ghost("200%");
        // The three zoom buttons pass 0 for Fit and 1 and 2 for the two fixed scales.
        fit.Click += (_, _) => _viewer.ZoomTo(0);
        actual.Click += (_, _) => _viewer.ZoomTo(1);
        twice.Click += (_, _) => _viewer.ZoomTo(2);
        actual.ToolTip = "One pixel of the result on one pixel of the screen: what the file really looks like.";
        // Zoom is a factor shown as a percentage, so 1.5 reads "150%". " (fit)" is appended while
        // the viewer is in fit mode.
        _viewer.ZoomChanged += () => _zoomText.Text = $"{_viewer.Zoom * 100:0}%" + (_viewer.IsFit ? " (fit)" : "");

        var previewTop = new DockPanel { Margin = new Thickness(0, 0, 10, 10), LastChildFill = false };
        var zoom = Kit.Inline(6, _zoomText, fit, actual, twice);
        DockPanel.SetDock(zoom, Dock.Right);
        previewTop.Children.Add(zoom);
        previewTop.Children.Add(Kit.Inline(8, back, previous, next, _previewName));
        var infoRow = Kit.Row(14, new[] { 1, 1.3 }, _originalInfo, _resultInfo);
        infoRow.Margin = new Thickness(0, 10, 10, 0);
        _previewNotes.Margin = new Thickness(0, 6, 10, 0);
        var frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0),
            Child = _viewer,
            ClipToBounds = true
        };
        // A DockPanel docks children in the order they are added. The top bar comes first, then
        // the notes and the info row at the bottom, with the notes lowest because they are added
        // first. The frame, added last, fills the remaining space.
        var preview = new DockPanel();
        DockPanel.SetDock(previewTop, Dock.Top);
        DockPanel.SetDock(_previewNotes, Dock.Bottom);
        DockPanel.SetDock(infoRow, Dock.Bottom);
        preview.Children.Add(previewTop);
        preview.Children.Add(_previewNotes);
        preview.Children.Add(infoRow);
        preview.Children.Add(frame);
        _previewHost.Children.Add(preview);

        // The bar and the batch's progress as one fixed part under the grid, so a running batch does not move it.
        // Only what applies right now is shown: the totals while idle, the meter with Pause and Cancel while running.
        _start.Click += async (_, _) => await Start();
        // No control means no batch is running. The label is read back after toggling, so it
        // always names the action the next click will take.
        _pause.Click += (_, _) =>
        {
            var control = Session.Control;
            if (control == null) return;
            if (control.Paused) control.Resume(); else control.Pause();
            _pause.Content = control.Paused ? "Resume" : "Pause";
        };
        // Cancel does nothing when no batch control exists.
        _cancel.Click += (_, _) => Session.Control?.Cancel();

        _idleBar = Kit.Stack(3, _totals, _estimate, _message);
        // The run bar starts collapsed. ShowBar keeps exactly one of the idle and run bars
        // visible.
        _runBar = Kit.Stack(6, Kit.Inline(12, _meter, _pause, _cancel), _progress);
        _runBar.Visibility = Visibility.Collapsed;

        // Start is docked right first. Both bars are left undocked in the remaining space, and
        // ShowBar collapses whichever does not apply.
        var stack = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        _start.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(_start, Dock.Right);
        stack.Children.Add(_start);
        stack.Children.Add(_runBar);
        stack.Children.Add(_idleBar);
        var progress = Kit.Card(stack, 14);
        progress.Margin = new Thickness(0, 12, 0, 0);

        // Three rows (toolbar, content, progress) and two columns (list or preview, recipe panel).
        // _gridHost and _previewHost share one cell and swap visibility, so the recipe panel stays
        // beside both.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumnSpan(toolbar, 2);
        layout.Children.Add(toolbar);

        Grid.SetRow(_gridHost, 1); layout.Children.Add(_gridHost);
        Grid.SetRow(_previewHost, 1); layout.Children.Add(_previewHost);

        Grid.SetRow(_panel, 1); Grid.SetColumn(_panel, 1); layout.Children.Add(_panel);

        Grid.SetRow(progress, 2); Grid.SetColumnSpan(progress, 2); layout.Children.Add(progress);

        Content = layout;

        // A list change rebuilds the rows at once but only schedules the estimate, so bursts of
        // additions start one estimate.
        Session.ListChanged += () =>
        {
            Refresh();
            EstimateSoon();
        };
        Session.RecipeChanged += () =>
        {
            // Results worked out for the old recipe no longer hold; a picture marked bad keeps its mark.
            foreach (var item in Session.Items)
                if (item.Tone != "bad")
                {
                    item.Status = "";
                    item.Tone = "";
                }
            // The statuses were just cleared, and the bar's blockers and estimate text depend on
            // the recipe.
            ShowBar();
            EstimateSoon();
            // Restarting the timer pushes the re-render back 280 ms after each recipe change, so a
            // burst of edits renders the preview once.
            if (_previewItem != null)
            {
                _previewSoon.Stop();
                _previewSoon.Start();
            }
        };
        Session.StateChanged += ShowBar;
        Session.EstimateChanged += ShowBar;
        // A one-shot timer: it stops itself, so the estimate starts once, 700 ms after the last
        // restart.
        _estimateSoon.Tick += (_, _) =>
        {
            _estimateSoon.Stop();
            Session.StartEstimate();
        };
        // fresh false keeps the viewer's current zoom and position while the result updates.
        _previewSoon.Tick += (_, _) =>
        {
            _previewSoon.Stop();
            RenderPreview(fresh: false);
        };
        // Polls progress every 150 ms. ShowBar starts the timer when a batch runs and stops it
        // when idle.
        _tick.Tick += (_, _) => ShowProgress();
        KeyDown += (_, e) =>
        {
            // Escape is consumed only while a preview is open.
            if (e.Key == Key.Escape && _previewItem != null) { ClosePreview(); e.Handled = true; return; }
            // Delete is ignored when it comes from a TextBox such as the search field, where it
            // must edit text. Like the button, it removes ticked pictures hidden by the filter
            // too.
            if (e.Key == Key.Delete && Session.Items.Any(i => i.Selected) && e.OriginalSource is not TextBox)
            {
                Session.Remove(Session.Items.Where(i => i.Selected).ToList());
                e.Handled = true;
            }
        };

        // Builds the first rows and the bar once every part exists.
        Refresh();
    }

    /// <summary>
    /// Returns the same element so it can be centred inline inside the Kit.Stack argument list.
    /// </summary>
    private static T Center<T>(T element) where T : FrameworkElement
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        return element;
    }

    /// <summary>
    /// Restarting rather than only starting means the estimate waits for 700 ms of quiet.
    /// </summary>
    private void EstimateSoon()
    {
        _estimateSoon.Stop();
        _estimateSoon.Start();
    }

    // Grid: as many columns as fit, with a floor so a very narrow window still shows something usable.
    // List: one per row, so it reads as a proper list rather than seven names per line.
    private int ColumnsFor(double width) => _listView ? 1 : Math.Max(1, (int)((width - 14) / (172 + 6)));

    /// <summary>
    /// Every change of list, filter, search, sort, view or width ends here. It rebuilds the filter
    /// choices, applies the filter, search and sort to Session.Items, and regroups the result into
    /// rows.
    /// </summary>
    public override void Refresh()
    {
        var items = Session.Items;

        // One "… only" entry is offered per distinct format text present, in sorted order. "Cannot
        // be read" is added only while some picture has a problem.
        var formats = items.Select(i => i.FormatText).Distinct().Order().ToList();
        var filterChoices = new List<string> { "All pictures" };
        filterChoices.AddRange(formats.Select(f => f + " only"));
        if (items.Any(i => i.HasProblem)) filterChoices.Add("Cannot be read");
        var current = _filter.SelectedItem as string ?? "All pictures";
        // The combo box items are replaced only when the choices differ, so searching or resizing
        // does not disturb it. When the choices do change, the previous choice is kept if it is
        // still offered; otherwise IndexOf gives -1 and the box falls back to index 0, "All
        // pictures".
        if (!filterChoices.SequenceEqual(_filter.Items.Cast<string>()))
        {
            _filter.Items.Clear();
            foreach (var c in filterChoices) _filter.Items.Add(c);
            _filter.SelectedIndex = Math.Max(0, filterChoices.IndexOf(current));
            // The choice is read again because the previous one may no longer exist.
            current = _filter.SelectedItem as string ?? "All pictures";
        }

        IEnumerable<Item> shown = items;
        // A format entry matches by comparing the picture's format text plus " only" with the
        // chosen entry.
        if (current == "Cannot be read") shown = shown.Where(i => i.HasProblem);
        else if (current.EndsWith(" only")) shown = shown.Where(i => i.FormatText + " only" == current);
        var find = _search.Text.Trim();
        // A case-insensitive substring match on the name after trimming. Blank text applies no
        // search.
        if (find.Length > 0) shown = shown.Where(i => i.Name.Contains(find, StringComparison.OrdinalIgnoreCase));

        // Index 0, or any other index, keeps the session's own order. LINQ OrderBy is stable, so
        // ties such as equal sizes keep their added order.
        shown = _sort.SelectedIndex switch
        {
            1 => shown.OrderBy(i => i.Name, NaturalComparer.Instance),
            2 => shown.OrderBy(i => i.Folder, NaturalComparer.Instance).ThenBy(i => i.Name, NaturalComparer.Instance),
            3 => shown.OrderByDescending(i => i.Info.Bytes),
            4 => shown.OrderBy(i => i.Info.Bytes),
            5 => shown.OrderByDescending(i => i.Info.Pixels),
            6 => shown.OrderBy(i => i.FormatText).ThenBy(i => i.Name, NaturalComparer.Instance),
            7 => shown.OrderByDescending(i => i.Info.Modified),
            _ => shown,
        };

        _shown = shown.ToList();
        // Before the first layout, ActualWidth is 0 and 900 is used instead. In grid view that
        // gives (900 - 14) / 178 = 4 columns.
        _columns = ColumnsFor(_list.ActualWidth > 0 ? _list.ActualWidth : 900);
        // The capacity is the ceiling of count divided by columns. For example, 10 pictures in 4
        // columns give 3 rows holding 4, 4 and 2.
        var rows = new List<Row>((_shown.Count + _columns - 1) / _columns);
        // Each Row also receives _columns, so the short last row still lays out on the full column
        // count.
        for (var i = 0; i < _shown.Count; i += _columns) rows.Add(new Row(_shown.GetRange(i, Math.Min(_columns, _shown.Count - i)).ToArray(), _columns));

        _list.ItemsSource = rows;
        _list.Padding = new Thickness(0, 0, 4, 0);
        // These checks use the whole session, not _shown. A filter that matches nothing shows an
        // empty list rather than the drop hint.
        _empty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _list.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // A previewed picture that has left the session closes the preview. One that is only
        // filtered out stays open.
        if (_previewItem != null && !items.Contains(_previewItem)) ClosePreview();
        ShowBar();
    }

    /// <summary>The picture behind a clicked point, skipping the tick box. <c>null</c> when there is none.</summary>
    private static Item? ItemAt(object? source)
    {
        // Walks up from the clicked element and returns the first DataContext that is an Item. It
        // uses the visual parent for visuals and the logical parent otherwise, for example a Run
        // inside a TextBlock, which is not a Visual. Gaps between tiles reach only Row or list
        // contexts and give null.
        for (var d = source as DependencyObject; d != null; d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is CheckBox) return null; // its own click ticks it, and nothing else
            if (d is FrameworkElement fe && fe.DataContext is Item item) return item;
        }
        return null;
    }

    // Single click opens it; Ctrl toggles its tick; Shift ticks the run since the last click.
    private void TileClicked(object sender, MouseButtonEventArgs e)
    {
        var item = ItemAt(e.OriginalSource);
        if (item == null) return;
        // Ctrl flips the tick without opening the picture.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) item.Selected = !item.Selected;
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _lastClicked != null)
        {
            // The range uses positions in _shown, so it covers the pictures currently visible, in
            // the current order. If either picture has been filtered out, IndexOf gives -1 and
            // nothing is ticked. For example, a last click at position 2 and a Shift-click at 5
            // tick positions 2 through 5. Ticks are only ever added here.
            var a = _shown.IndexOf(_lastClicked);
            var b = _shown.IndexOf(item);
            if (a >= 0 && b >= 0) for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++) _shown[i].Selected = true;
        }
        else OpenPreview(item);
        // The anchor moves on every click, so successive Shift-clicks extend from the latest
        // click.
        _lastClicked = item;
    }

    // ---- Adding and removing -------------------------------------------------------------------------------------

    public async void AddPaths(IReadOnlyList<string> paths) => await AddAsync(paths);

    /// <summary>
    /// Returns the pictures this call added. Pictures already in the list are not returned. Empty
    /// input, a refusal from Session.Allowed or a running batch give an empty list without adding
    /// anything.
    /// </summary>
    public async Task<List<Item>> AddAsync(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0 || !Session.Allowed()) return new();
        if (Session.Running)
        {
            Session.Say("A batch is running. Add more pictures when it has finished.", problem: true);
            return new();
        }
        // A snapshot by reference taken before the add. Anything absent from it afterwards counts
        // as new.
        var had = new HashSet<Item>(Session.Items);
        await Session.Add(paths, _subfolders.IsChecked == true);
        return Session.Items.Where(i => !had.Contains(i)).ToList();
    }

    // ---- The bar under the pictures ------------------------------------------------------------------------------

    private readonly TextBlock _totals = Kit.T("", 13, wrap: true);
    private readonly TextBlock _estimate = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _message = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Button _start = new() { Content = "Start", MinWidth = 150, FontSize = 14 };
    private readonly Button _pause = Kit.Ghost("Pause");
    private readonly Button _cancel = Kit.Ghost("Cancel");
    private readonly Meter _meter = new(10) { Width = 420 };
    private readonly TextBlock _progress = Kit.T("", 12.5, Kit.Dim);
    private readonly StackPanel _idleBar;
    private readonly StackPanel _runBar;
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly DispatcherTimer _estimateSoon = new() { Interval = TimeSpan.FromMilliseconds(700) };

    /// <summary>
    /// Called after Refresh and on state, estimate and recipe changes. While a batch runs, it shows
    /// only the run bar and returns early, so the counts and buttons catch up on the next idle
    /// call.
    /// </summary>
    private void ShowBar()
    {
        var running = Session.Running;
        _runBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        _idleBar.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        _start.Visibility = running ? Visibility.Collapsed : Visibility.Visible;

        if (running)
        {
            // The Pause label is reset only when polling starts, on entering the running state. A
            // "Resume" label set during the batch therefore survives later calls.
            if (!_tick.IsEnabled) { _pause.Content = "Pause"; _tick.Start(); }
            ShowProgress();
            return;
        }
        _tick.Stop();

        var total = Session.Items.Count;
        var shown = _shown.Count;
        // Counts ticked pictures in the whole session, matching what Remove deletes, while the
        // size below covers only the shown pictures.
        var selected = Session.Items.Count(i => i.Selected);
        var shownBytes = _shown.Sum(i => i.Info.Bytes);
        var problems = Session.Recipe.Problems();

        _remove.IsEnabled = selected > 0;
        _remove.Content = selected > 0 ? $"Remove selected ({selected:N0})" : "Remove selected";
        _clear.IsEnabled = total > 0;
        // While pictures are still being added, only a running count is shown. Otherwise the text
        // gives the shown count and size, and notes when a filter hides some, because Start with
        // no list runs only _shown.
        _totals.Text = total == 0 ? "No pictures yet"
            : Session.Adding ? $"Looking at the pictures… {total:N0} so far"
            : Fmt.Count(shown, "picture", "pictures") + "  ·  " + Fmt.Size(shownBytes)
              + (shown < total ? $"   (showing {shown:N0} of {total:N0}; only these are processed)" : "");
        var e = Session.Estimate;
        // The estimate appears only when it covers exactly the current list. A Pictures count
        // different from the total means it predates the last change, so a placeholder shows until
        // the next estimate arrives. Recipe blockers hide the estimate entirely.
        if (total == 0)
            _estimate.Text = "Add pictures, choose what to do with them on the right, and press Start.";
        else if (problems.Count > 0)
            _estimate.Text = "";
        else if (e.Sampled == 0 || e.Pictures != total)
            _estimate.Text = "Working out the estimate…";
        else
        {
            // A negative value means the result is larger. For example, Before 10 MB and After 6
            // MB give saved = 4 MB, while After above Before makes saved negative and the text
            // reports -saved as the growth.
            var saved = e.Before - e.After;
            _estimate.Text = "Estimated result: about " + Fmt.Size(e.After) + ", " + (saved >= 0
                    ? $"saving about {Fmt.Size(saved)} ({Fmt.Change(e.Before, e.After)})"
                    : $"about {Fmt.Size(-saved)} larger ({Fmt.Change(e.Before, e.After)})")
                + "  ·  judged from " + Fmt.Count(e.Sampled, "sample picture", "sample pictures") + (e.Ready ? "" : "…")
                + (e.Unreadable > 0 ? $"  ·  {e.Unreadable:N0} cannot be read and will be skipped" : "");
        }
        // The line is collapsed when empty so that no blank gap is left in the bar.
        _estimate.Visibility = _estimate.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The blocker wins, then the session's last message.
        var message = problems.Count > 0 ? problems[0] : Session.Message;
        _message.Text = message;
        // The message turns the watch colour for a blocker or a message the session flagged as a
        // problem, and the good colour otherwise.
        _message.Foreground = problems.Count > 0 || Session.MessageIsProblem
            ? Kit.Watch : Kit.Good;
        _message.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Start needs at least one shown picture, no recipe blocker and no add in progress.
        _start.IsEnabled = shown > 0 && problems.Count == 0 && !Session.Adding;
        // In Replace mode the label ignores the count and ends with an ellipsis, matching the
        // confirmation that Start asks for in that mode.
        _start.Content = Session.Recipe.Output == OutputKind.Replace ? "Replace originals…"
            : shown > 0 ? $"Start  ({shown:N0})" : "Start";
    }

    private void ShowProgress()
    {
        // Volatile.Read takes the latest value of a counter that the UI thread reads while the
        // batch advances it.
        var done = Volatile.Read(ref Session.ProgressDone);
        // The total is floored at 1, so the percentage never divides by zero. A total of 0 reads
        // as "of 1".
        var of = Math.Max(1, Session.ProgressTotal);
        _meter.Set(done * 100.0 / of, null);
        var elapsed = DateTime.Now - Session.ProgressStarted;
        // Time left is the average time per finished picture multiplied by the pictures remaining.
        // It is shown only from 3 done until the end. For example, 10 of 40 done in 50 s gives 5 s
        // each, so 30 left makes about 150 s.
        var rest = done >= 3 && done < of
            ? "  ·  about " + Fmt.Duration(TimeSpan.FromSeconds(elapsed.TotalSeconds / done * (of - done))) + " left"
            : "";
        var paused = Session.Control?.Paused == true;
        var stopping = Session.Control?.Cancelled == true;
        // Stopping takes precedence over Paused, and the time left is hidden in both states.
        _progress.Text = (stopping ? "Stopping after the pictures in hand…  " : paused ? "Paused.  " : "")
            + $"{done:N0} of {of:N0}" + (Session.ProgressName.Length > 0 ? "  ·  " + Session.ProgressName : "") + (paused || stopping ? "" : rest);
    }

    /// <summary>Runs the listed pictures (every one showing when none are given), showing the conflict question and
    /// the summary on top of this window. Returns the batch's report, or <c>null</c> when nothing was run.</summary>
    public async Task<BatchReport?> Start(IReadOnlyList<Item>? only = null, bool quiet = false)
    {
        // Returns null at once when Session.Allowed is false or Session.Busy is true.
        if (!Session.Allowed() || Session.Busy) return null;
        // ToList copies _shown, so a Refresh during the run does not change the batch's list.
        var items = only ?? _shown.ToList();
        if (items.Count == 0) return null;
        var owner = Window.GetWindow(this);

        // Start is public, so the recipe is checked here as well as through the disabled button.
        // Only the first problem is reported.
        var problems = Session.Recipe.Problems();
        if (problems is { Count: > 0 })
        {
            Session.Say(problems[0], problem: true);
            return null;
        }
        // quiet skips both this confirmation and the summary dialog.
        if (Session.Recipe.Output == OutputKind.Replace && !quiet)
        {
            // Counts only readable pictures, because unreadable ones are not replaced.
            var sure = "This replaces " + Fmt.Count(items.Count(i => !i.HasProblem), "original file", "original files")
                       + " with the result of these settings. Each original goes to the Recycle Bin first, so it can be got back from there until the bin is emptied. An original whose result would be larger, or that would not change at all, is left as it is.\n\n" +
                       "If you would rather keep the originals where they are, choose a folder under Output instead.";
            if (!Dialog.Confirm(owner, "Replace your original pictures?", sure, "Replace the originals")) return null;
        }

        // Closing the preview cancels its rendering and brings the list back for the run.
        ClosePreview();
        // Dispatcher.Invoke runs the existing-file question on the UI thread and blocks the caller
        // until it is answered, so the batch can ask from a worker thread.
        var report = await Session.Run(items,
            path => Dispatcher.Invoke(() => ExistsDialog.Ask(Window.GetWindow(this), path)));
        // Refreshes the bar once the run ends, switching back to the idle view.
        ShowBar();
        // A null report means nothing was run, and no summary is shown.
        if (report == null) return null;
        if (!quiet) SummaryDialog.Show(owner, report);
        return report;
    }

    // ---- Preview -------------------------------------------------------------------------------------------------

    private readonly DispatcherTimer _previewSoon = new() { Interval = TimeSpan.FromMilliseconds(280) };
    /// <summary>
    /// Shows the left picture alone or the pair. keepView chooses whether zoom and position survive
    /// a new bitmap.
    /// </summary>
    private readonly BeforeAfter _viewer = new();
    private readonly TextBlock _previewName = Kit.T("", 14, strong: true);
    private readonly TextBlock _originalInfo = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _resultInfo = Kit.T("", 12.5, wrap: true);
    private readonly TextBlock _previewNotes = Kit.T("", 12, Kit.Dim, wrap: true);
    private readonly TextBlock _zoomText = Kit.T("", 12, Kit.Dim);
    /// <summary>
    /// The open picture, or null while the list shows. Asynchronous steps compare against it to
    /// drop work for a picture that is no longer open.
    /// </summary>
    private Item? _previewItem;
    /// <summary>
    /// One source per render. A new render or ClosePreview cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _previewWork;

    public void OpenPreview(Item item)
    {
        _previewItem = item;
        _gridHost.Visibility = Visibility.Collapsed;
        _previewHost.Visibility = Visibility.Visible;
        // Clearing the key forces the left picture to be made again, even when the same picture is
        // reopened.
        _beforeKey = "";
        // Empties the viewer and resets its view so that no earlier picture shows while the new
        // one is made.
        _viewer.Set(null, keepView: false);
        // Takes focus so that Escape reaches the page's KeyDown handler.
        Focus();
        RenderPreview(fresh: true);
    }

    public void ClosePreview()
    {
        // Several paths call this, including Refresh and Start, so it returns at once when nothing
        // is open.
        if (_previewItem == null) return;
        _previewWork?.Cancel();
        _previewItem = null;
        // Drops the cached left bitmap so that the closed picture is not kept in memory.
        _beforeBitmap = null;
        _viewer.Set(null, keepView: false);
        _previewHost.Visibility = Visibility.Collapsed;
        _gridHost.Visibility = Visibility.Visible;
    }

    private void Step(int by)
    {
        if (_previewItem == null || _shown.Count == 0) return;
        var i = _shown.IndexOf(_previewItem);
        // Wraps around both ends, and the double modulo keeps a negative index in range. For
        // example, at index 0 of 5 with by = -1, (-1 % 5 + 5) % 5 = 4, the last picture. A
        // previewed picture no longer in _shown restarts at index 0 whatever the direction.
        OpenPreview(_shown[(((i < 0 ? 0 : i + by) % _shown.Count) + _shown.Count) % _shown.Count]);
    }

    // The preview being worked out, so a caller can wait for it.
    public Task? PreviewTask { get; private set; }

    /// <summary>What the picture on the left was last made from, so a change that leaves it as it is does not make
    /// it again.</summary>
    private string _beforeKey = "";
    /// <summary>
    /// The left bitmap that matches _beforeKey. It is reused while the key stays the same.
    /// </summary>
    private BitmapSource? _beforeBitmap;

    /// <summary>
    /// The task is stored rather than awaited, so a caller can await the latest render.
    /// </summary>
    private void RenderPreview(bool fresh) => PreviewTask = RenderPreviewAsync(fresh);

    /// <summary>
    /// Works in two stages: first the left picture, only if its key changed, then the result. After
    /// each await, the token and the open item are checked, because a newer render or a close may
    /// have happened meanwhile. Stale results are dropped without touching the UI.
    /// </summary>
    private async Task RenderPreviewAsync(bool fresh)
    {
        // Captured so that later checks can tell whether another picture was opened in the
        // meantime.
        var item = _previewItem;
        if (item == null || !Session.Allowed()) return;

        // Cancels any earlier render before starting this one.
        _previewWork?.Cancel();
        _previewWork = new CancellationTokenSource();
        var token = _previewWork.Token;
        // All work uses a clone of the recipe taken now. Its saved form becomes the key under
        // which the outcome is remembered.
        var recipe = Session.Recipe.Clone();
        var key = recipe.Save();

        var info = item.Info;
        _previewName.Text = item.Name;
        _originalInfo.Text = $"Original:  {item.DimensionsText} px  ·  {Fmt.Size(info.Bytes)}  ·  {item.FormatText}";
        _previewNotes.Text = "";

        // An unreadable picture stops before any rendering and shows only the reason.
        if (item.HasProblem)
        {
            _resultInfo.Text = "This picture cannot be read: " + item.Problem;
            _resultInfo.Foreground = Kit.Bad;
            return;
        }
        _resultInfo.Foreground = Kit.Dim;
        _resultInfo.Text = "Working…";

        try
        {
            // The picture on the left is made again only when what shapes it has changed.
            var beforeKey = $"{item.Path}|{recipe.Rotate}|{recipe.FlipHorizontal}|{recipe.FlipVertical}|{recipe.AutoOrient}|{recipe.Crop}|{recipe.AspectW}|{recipe.AspectH}|{recipe.CropWidth}|{recipe.CropHeight}|{recipe.CropAnchor}|"
                             + (recipe.Resize == ResizeKind.Exact && recipe.Fit == FitKind.Fill ? $"{recipe.Width}x{recipe.Height}" : "");
            // The key holds the path and the shaping settings: rotation, flips, orientation and
            // crop, plus the exact size only when Resize is Exact with Fit Fill. Changes outside
            // these leave the key equal, so only the right side is made again.
            if (beforeKey != _beforeKey || _beforeBitmap == null)
            {
                // Built on a worker thread using every processor thread. Passing the token to
                // Task.Run also keeps it from starting once cancelled.
                var fitted = await Task.Run(() => BeforeAfter.Bitmap(Engine.Before(info, recipe, 2600, new Job { Cancel = token, Threads = Environment.ProcessorCount })), token);
                if (token.IsCancellationRequested || _previewItem != item) return;
                _beforeBitmap = fitted;
                _beforeKey = beforeKey;
                // When freshly opened, the viewer is not drawn until the result arrives, so the
                // pair appears together; where no result comes, the left picture is drawn alone.
                _viewer.Set(fitted, keepView: !fresh);
            }

            // Problems are checked only after the left picture exists, so a recipe that cannot run
            // still shows the original. InvalidateVisual makes the viewer draw the left picture on
            // its own.
            var rejected = recipe.Problems();
            if (rejected is { Count: > 0 })
            {
                _resultInfo.Text = "No result yet: " + rejected[0];
                _resultInfo.Foreground = Kit.Watch;
                _viewer.InvalidateVisual();
                return;
            }

            // The result is encoded and then decoded from its bytes on a worker thread, so the
            // right side shows exactly what the written file would contain.
            var (resultImage, outcome) = await Task.Run(() =>
            {
                var job = new Job { Cancel = token, Threads = Environment.ProcessorCount };
                var o = Engine.Process(info, recipe, job);
                return (after: BeforeAfter.Bitmap(Engine.Decode(o.Bytes, job)), outcome: o);
            }, token);
            if (token.IsCancellationRequested || _previewItem != item) return;
            // Sets both sides together, which on a fresh open is when the pair first appears.
            _viewer.Set(_beforeBitmap, resultImage, keepView: !fresh);

            // Stores the outcome against the picture under the recipe's saved form.
            Session.Remember(item, key, outcome);
            var resultBytes = outcome.Bytes.LongLength;
            // A missed target shows in the watch colour.
            _resultInfo.Foreground = outcome.TargetMissed ? Kit.Watch : Kit.Fg;
            // Sizes below 1,048,576 bytes also show the exact byte count, so 350,000 bytes adds
            // "(350,000 bytes)". Quality appears only when it is positive, and the last part
            // reports either the saving or the growth.
            _resultInfo.Text = $"Result:  {outcome.Width:N0} × {outcome.Height:N0} px  ·  {Fmt.Size(resultBytes)}"
                               + (resultBytes < 1048576 ? $" ({resultBytes:N0} bytes)" : "")
                               + "  ·  " + Formats.Name(outcome.Format)
                               + (outcome.Quality > 0 ? $" at quality {outcome.Quality}" : "")
                               + $"  ·  {(resultBytes <= info.Bytes ? "saves " + Fmt.Size(info.Bytes - resultBytes) : Fmt.Size(resultBytes - info.Bytes) + " larger")} ({Fmt.Change(info.Bytes, resultBytes)})";
            _previewNotes.Text = string.Join("  ", outcome.Notes);
            // A picture marked bad keeps its mark, matching the rule in the RecipeChanged handler.
            if (item.Tone != "bad")
            {
                item.Status = "→ " + Fmt.Size(resultBytes) + "  " + Fmt.Change(info.Bytes, resultBytes);
                item.Tone = outcome.TargetMissed ? "watch" : "";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors that arrive after cancellation or after another picture was opened are
            // ignored. Otherwise Engine.Reason turns the exception into the text shown.
            if (token.IsCancellationRequested || _previewItem != item) return;
            _resultInfo.Text = "This picture cannot be done: " + Engine.Reason(ex, info.Kind);
            _resultInfo.Foreground = Kit.Bad;
            _viewer.InvalidateVisual();
        }
    }
}
