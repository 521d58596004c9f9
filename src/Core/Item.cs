using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Darkroom.Core;

/// <summary>
/// One picture in the list. The window's tiles bind to it, so every change it tells of is raised
/// as a property change; the preview is set from a worker thread.
/// </summary>
public sealed class Item(string path, string root, SourceInfo info) : INotifyPropertyChanged
{
    /// <summary>Asked for an item's preview the first time a tile shows it.</summary>
    public static Action<Item>? ThumbWanted;

    private string _status = "", _tone = "";
    private bool _selected;
    private object? _thumb;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Path { get; } = path;
    /// <summary>The folder the user added, so that subfolders below it can be kept in the output.</summary>
    public string Root { get; } = root;
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";
    public string Name => System.IO.Path.GetFileName(Path);
    public SourceInfo Info { get; } = info;

    public bool HasProblem => Info.Problem != null;
    public string? Problem => Info.Problem;
    public string DimensionsText => $"{Info.Upright.W:N0} × {Info.Upright.H:N0}";
    public string FormatText => Formats.Name(Info.Kind);
    public string Detail => Problem ?? $"{DimensionsText} px  ·  {FormatText}  ·  {Fmt.Size(Info.Bytes)}";

    /// <summary>"good", "watch", "bad" or "".</summary>
    public string Tone { get => _tone; set => Set(ref _tone, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    public bool ThumbAsked { get; set; }

    /// <summary>The preview, asked for when a tile first reads it.</summary>
    public object? Thumb
    {
        get
        {
            if (!ThumbAsked && !HasProblem && ThumbWanted is { } want)
            {
                ThumbAsked = true;
                want(this);
            }
            return _thumb;
        }
        set => Set(ref _thumb, value);
    }

    public void MarkUnreadable(string problem)
    {
        Info.Problem = problem;
        Changed(nameof(HasProblem));
        Changed(nameof(Problem));
        Changed(nameof(Detail));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
