using System.IO;
using System.Runtime.InteropServices;

namespace Darkroom.Core;

/// <summary>
/// Moves a file into the Recycle Bin rather than deleting it. Used when the user has asked
/// for the original to be replaced.
///
/// Through shell32, the same call Explorer makes.
/// </summary>
public static partial class RecycleBin
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>Null on success, otherwise a sentence that says what went wrong.</summary>
    public static string? Send(string path)
    {
        if (!File.Exists(path)) return "The file is no longer there.";
        if (!Covers(path)) return "The drive it is on has no Recycle Bin.";

        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // pFrom is a double null terminated list, even with one name in it.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_SILENT | FOF_NOERRORUI | FOF_WANTNUKEWARNING,
        };

        int code = SHFileOperationW(ref op);
        if (code != 0) return $"Windows could not move it to the Recycle Bin (error {code}).";
        // A zero return is not enough: the operation can be aborted, or the file can stay where it
        // was, without the call failing.
        if (op.fAnyOperationsAborted || File.Exists(path)) return "It was not moved to the Recycle Bin.";
        return null;
    }

    /// <summary>Whether the drive the path is on has a Recycle Bin; a network folder or a memory card may not.</summary>
    public static bool Covers(string path)
    {
        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBinW(Path.GetPathRoot(Path.GetFullPath(path)), ref info) == 0;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? root, ref SHQUERYRBINFO info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    /// <summary>
    /// Pack 8 matches the layout the shell expects for this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO { public uint cbSize; public long i64Size; public long i64NumItems; }
}
