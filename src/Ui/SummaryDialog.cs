/*
 * Builds the end-of-batch summary window from a BatchReport and shows it modally through Show.
 * Build collects elements into the parts list. The local Section helper appends its lists to that
 * same list, so every Section call has to come before the list is turned into the dialog's body.
 * The only action that changes anything is the button that puts originals in place of larger
 * results: it copies files through Batch, updates the history row and refreshes each affected
 * result through Session.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Darkroom.Core;

namespace Darkroom.Ui;

/// What the batch did, by file and in total, with "Open the output folder". Skipped files are
/// listed, not silently passed over.
public sealed class SummaryDialog : Dialog
{
    private SummaryDialog(Window owner, string title, UIElement body)
        : base(owner, title, body, confirm: null, 760) { }

    public static void Show(Window owner, BatchReport report) => Build(owner, report).ShowDialog();

    /// The window without the wait. Open the output folder is added only when there is one.
    public static SummaryDialog Build(Window owner, BatchReport report)
    {
        var parts = new List<UIElement>();

        // Failed files are counted as skipped here. When Saved is negative the label reads "Larger
        // by" and the absolute value is shown, so Saved = -2048 shows Fmt.Size(2048). With nothing
        // done, the size shows a dash.
        var figures = Kit.Row(
            Figure("Done", report.Done.ToString("N0"), report.Done > 0 ? Kit.Good : Kit.Dim),
            Figure("Skipped", (report.Skipped + report.Failed).ToString("N0"),
                   report.Skipped + report.Failed > 0 ? Kit.Watch : Kit.Dim),
            Figure(report.Saved >= 0 ? "Saved" : "Larger by",
                   report.Done == 0 ? "–" : Fmt.Size(Math.Abs(report.Saved)),
                   report.Saved > 0 ? Kit.Good : Kit.Dim),
            Figure("Time", Fmt.Duration(report.Took), Kit.Fg));
        parts.Add(Box(figures));

        if (report.Done > 0)
            parts.Add(Kit.T($"{Fmt.Size(report.Before)} of originals became {Fmt.Size(report.After)}"
                + (report.Before > 0 ? $" ({Fmt.Change(report.Before, report.After)})." : "."), 13, Kit.Dim, false, true));

        if (report.Kept > 0)
            parts.Add(Kit.T($"{Fmt.Count(report.Kept, "original was", "originals were")} left as "
                + $"{(report.Kept == 1 ? "it was" : "they were")} (already as asked, or the result would "
                + "have been larger).", 13, Kit.Dim, false, true));

        // Only finished results that came out larger and are not already using their original
        // qualify. The click handler captures this list, so disabling the button after one use
        // stops the same copies being made twice.
        var larger = report.Results.Where(r => r.LargerThanOriginal && !r.UsedOriginal
                                               && r.Verdict == Verdict.Done).ToList();
        var note = Kit.T("", 12.5, Kit.Good, false, true);
        note.Visibility = Visibility.Collapsed;
        if (larger.Count > 0)
        {
            var use = new Button { Content = larger.Count == 1 ? "Use the original for that one"
                                          : $"Use the originals for those {larger.Count:N0}", HorizontalAlignment = HorizontalAlignment.Left };
            use.Click += (_, _) =>
            {
                // report.After is read before UseOriginals, so the history row is given the value
                // from before the copy and whatever report.After holds after it. No row is updated
                // when HistoryId is not positive.
                var before = report.After;
                int copied = Batch.UseOriginals(larger);
                if (report.HistoryId > 0)
                    Session.Data.UpdateBatchSize(report.HistoryId, before, report.After);
                foreach (var r in larger) Session.Show(r);
                use.IsEnabled = false;
                note.Text = "Done: " + Fmt.Count(copied, "copy of an original is", "copies of the originals are")
                    + " in the output folder now.";
                note.Visibility = Visibility.Visible;
            };
            parts.Add(Box(Kit.T($"{Fmt.Count(larger.Count, "result came", "results came")} out larger "
                + $"than {(larger.Count == 1 ? "its original" : "their originals")}. That is common when a "
                + "picture was already well compressed. Darkroom can put a copy of the original in the "
                + "result's place instead.", 13, Kit.Watch, false, true), use, note));
        }

        // These calls must stay above the line that builds the dialog, because parts is copied
        // into an array there and anything added later would not appear.
        Section("Skipped (the batch carried on without them)", Kit.Watch,
                report.Results.Where(r => r.Verdict is Verdict.Skipped or Verdict.Failed)
                    .Select(r => (r.Item.Path, r.Reason)));
        Section("Could not meet the target size", Kit.Watch,
                report.Results.Where(r => r.TargetMissed)
                    .Select(r => (r.Item.Name, r.Notes.LastOrDefault(n => n.StartsWith("COULD NOT")) ?? "Target missed.")));
        Section("Made smaller than asked, to meet the target size", Kit.Dim,
                report.Results.Where(r => r.Verdict == Verdict.Done && r.Notes.Any(n => n.Contains("made smaller")))
                    .Select(r => (r.Item.Name, $"Stepped down to fit the target ({r.Width} × {r.Height} px)")));

        // A cancelled batch takes this heading whatever was done. Otherwise a batch where nothing
        // was done and nothing was kept counts as a failure.
        string heading = report.Cancelled ? "The batch was cancelled"
            : report.Done == 0 && report.Kept == 0 ? "Nothing could be done" : "The batch is finished";
        var dlg = new SummaryDialog(owner, heading, Kit.Stack(12, parts.ToArray()));

        void Section(string title, Brush colour,
                     IEnumerable<(string Path, string Reason)> rows)
        {
            var list = rows.ToList();
            if (list.Count == 0) return;
            var text = new StackPanel();
            // Rows are grouped by reason, and each group shows at most ten paths. For 13 files
            // sharing one reason, this gives "13 × reason", ten paths, then "…and 3 more".
            foreach (var g in list.GroupBy(r => r.Reason))
            {
                text.Children.Add(new TextBlock { Text = $"{g.Count():N0} × {g.Key}",
                    Foreground = Kit.Fg, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 2) });
                foreach (var r in g.Take(10)) text.Children.Add(Kit.T(r.Path, 12, Kit.Dim, false, false));
                if (g.Count() > 10) text.Children.Add(Kit.T($"…and {g.Count() - 10:N0} more", 12, Kit.Faint, false, false));
            }
            parts.Add(Kit.T(title, 13, colour, true, true));
            // The list scrolls once it grows past 190 pixels, so a long list cannot push the
            // buttons off a window that sizes its height to its content.
            parts.Add(Box(new ScrollViewer { Content = text, MaxHeight = 190,
                                             VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        }

        // This is checked once, at build time. The button follows the base class's Close button in
        // the row, so it sits to the right of it.
        if (report.OutputFolder.Length > 0 && Directory.Exists(report.OutputFolder))
        {
            var open = new Button { Content = "Open the output folder", Margin = new(10, 0, 0, 0) };
            open.Click += (_, _) => Kit.OpenPath(report.OutputFolder);
            dlg.Buttons.Children.Add(open);
        }

        return dlg;
    }

    /// <summary>
    /// Shows a small dim label above a large bold value in the given colour.
    /// </summary>
    private static StackPanel Figure(string label, string value, Brush colour)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.T(label, 12, Kit.Dim, false, false));
        panel.Children.Add(Kit.T(value, 22, colour, true, false));
        return panel;
    }
}
