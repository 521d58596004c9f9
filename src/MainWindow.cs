using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Darkroom.Core;
using Darkroom.Ui;

namespace Darkroom;

/// <summary>
/// The window: the mark and the page names along the top, the page under them. Pictures and folders dropped
/// anywhere on it are added to the list. While the licence does not allow running, the whole window is the
/// trial-ended screen instead, until a key or a check brings back a status that may run.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly PageBase[] _pages;
    private readonly Dictionary<PageBase, UIElement> _views = new();
    private readonly Dictionary<PageBase, Button> _tabs = new();
    private readonly ContentControl _host = new() { Margin = new Thickness(20, 14, 20, 20) };
    private readonly DockPanel _work = new();
    private TrialEndedScreen? _ended;

    public PicturesPage Pictures { get; }

    public MainWindow()
    {
        Title = "Darkroom";
        Width = 1400; Height = 900; MinWidth = 980; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        UseLayoutRounding = true;

        Pictures = new PicturesPage();
        _pages = new PageBase[] { Pictures, new PresetsPage(Pictures.RecipePanel), new HistoryPage(), new SettingsPage() };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 14, 20, 0) };
        bar.Children.Add(Logo(26));
        bar.Children.Add(new Border { Width = 18 });
        foreach (var page in _pages)
        {
            var tab = Kit.Ghost(page.Title);
            tab.BorderThickness = new Thickness(0);
            tab.FontSize = 14;
            tab.Click += (_, _) => Show(page.Title);
            _tabs[page] = tab;
            bar.Children.Add(tab);
            // A page that does not fill the window scrolls as a whole.
            _views[page] = page.Fills ? page : new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
        DockPanel.SetDock(bar, Dock.Top);
        _work.Children.Add(bar);
        _work.Children.Add(_host);
        Kit.Navigate = Show;
        Show(Pictures.Title);

        AllowDrop = true;
        Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            Show(Pictures.Title);
            Pictures.AddPaths(paths);
        };
        SourceInitialized += (_, _) => TitleBar(this);
        Kit.ThemeChanged += () => TitleBar(this);
        Licensing.Changed += () => Dispatcher.Invoke(ShowLicence);
        ShowLicence();
    }

    private void Show(string title)
    {
        var page = _pages.First(p => p.Title == title);
        foreach (var (p, tab) in _tabs) tab.Foreground = p == page ? Kit.Accent : Kit.Dim;
        _host.Content = _views[page];
        page.Shown();
    }

    /// <summary>The work, or the trial-ended screen while the licence does not allow running.</summary>
    private void ShowLicence()
    {
        if (Licensing.Status.CanRun) { Content = _work; return; }
        _ended ??= new TrialEndedScreen();
        _ended.Render();
        Content = _ended;
    }

    /// <summary>Darkroom's mark, drawn: a lens whose left half is filled, the before and after of a picture.</summary>
    public static UIElement Logo(double size)
    {
        var lens = new Grid { Width = size * 0.6, Height = size * 0.6 };
        lens.Children.Add(new Ellipse { Stroke = Brushes.White, StrokeThickness = size * 0.07 });
        lens.Children.Add(new Path
        {
            Fill = Brushes.White, Stretch = Stretch.Fill, Width = size * 0.3, HorizontalAlignment = HorizontalAlignment.Left,
            Data = Geometry.Parse("M 1,0 A 1,1 0 0 0 1,2 Z"),
        });
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.24), Background = Kit.Accent,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = lens,
        };
    }

    /// <summary>Gives the window's title bar the dark or light look of the theme.</summary>
    public static void TitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        var dark = Kit.IsDark ? 1 : 0;
        // The attribute is asked for by number, 20, which Windows 10 from 20H1 and Windows 11 know; an older
        // Windows refuses it and keeps its own title bar.
        DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
