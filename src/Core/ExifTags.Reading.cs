using System.Buffers.Binary;
using System.IO;

namespace Darkroom.Core;

public sealed partial class ExifTags {
	/// <summary>
	/// Parse a TIFF structure from where the stream stands: IFD0 and the EXIF, GPS and interop IFDs it
	/// points to. The XMP, ICC and IPTC blocks a TIFF keeps in IFD0 are handed out apart and taken out of
	/// the tags, so that each is written back once, as its own carrier.
	/// </summary>
	public static ExifTags Parse(Stream s, out byte[]? xmp, out byte[]? icc, out byte[]? iptc) {
		xmp = icc = iptc = null;
		var t = new ExifTags();
		long start = s.Position, length = s.Length - start;
		Span<byte> head = stackalloc byte[8];
		if (length < 8 || s.ReadAtLeast(head, 8, throwOnEndOfStream: false) < 8) return t;
		bool big;
		if (head[0] == 'I' && head[1] == 'I') big = false;
		else if (head[0] == 'M' && head[1] == 'M') big = true;
		else throw new InvalidDataException("The EXIF block has no TIFF header.");
		var ifd0 = big ? BinaryPrimitives.ReadUInt32BigEndian(head[4..]) : BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);

		t.Ifd0 = ReadIfd(s, start, length, ifd0, big, keepAll: true);
		if (Pointer(t.Ifd0, TagExifIfd) is { } exif) t.Exif = ReadIfd(s, start, length, exif, big, keepAll: false);
		if (Pointer(t.Ifd0, TagGpsIfd) is { } gps) t.Gps = ReadIfd(s, start, length, gps, big, keepAll: false);
		if (Pointer(t.Exif, TagInterop) is { } interop) t.Interop = ReadIfd(s, start, length, interop, big, keepAll: false);

		xmp = Find(t.Ifd0, TagXmp)?.Data;
		icc = Find(t.Ifd0, TagIcc)?.Data;
		iptc = Find(t.Ifd0, TagIptc)?.Data;
		t.Ifd0.RemoveAll(e => e.Tag is TagXmp or TagIcc or TagIptc);
		return t;
	}

	/// <summary>Tags given as loose entries, taken as IFD0.</summary>
	public static ExifTags Parse(List<ExifEntry> entries) => new() { Ifd0 = entries };

	/// <summary>The resolution the tags give, in dots per inch, rounded; false when they give none.</summary>
	public static bool ResolutionOf(ExifTags tags, out int dpi) {
		dpi = (int)Math.Round(tags.Dpi);
		return dpi > 0;
	}

	/// <summary>The tags as the one EXIF block other formats carry, or nothing when there are none.</summary>
	public IEnumerable<ExifEntry> SharedMetadata() {
		if (!IsEmpty) yield return Bytes(TagExifIfd, 7, Build());
	}
}
