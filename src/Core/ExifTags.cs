using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Darkroom.Core;

/// <summary>One TIFF IFD entry. Data is the raw value bytes (Count*UnitSize bytes).</summary>
public sealed class ExifEntry {
	public ushort Tag;
	public ushort Type;
	public uint Count;
	public byte[] Data = [];

	public ExifEntry Copy() => new() { Tag = Tag, Type = Type, Count = Count, Data = (byte[])Data.Clone() };
}

/// <summary>A parsed TIFF/EXIF metadata container with typed helpers for the tags Darkroom cares about.
/// This preserves unknown tags verbatim so they can be written back out when metadata is kept.</summary>
public sealed partial class ExifTags {
	public const ushort TagOrientation = 0x0112;
	public const ushort TagXRes = 0x011A;
	public const ushort TagYRes = 0x011B;
	public const ushort TagResUnit = 0x0128;
	public const ushort TagExifIfd = 0x8769;
	public const ushort TagGpsIfd = 0x8825;
	public const ushort TagInterop = 0xA005;
	public const ushort TagPixelX = 0xA002;
	public const ushort TagPixelY = 0xA003;
	public const ushort TagColourSpace = 0xA001;
	public const ushort TagDateTaken = 0x9003;
	public const ushort TagCopyright = 0x8298;
	public const ushort TagXmp = 0x02BC;
	public const ushort TagIcc = 0x8773;
	public const ushort TagIptc = 0x83BB;

	public List<ExifEntry> Ifd0 = [];
	public List<ExifEntry> Exif = [];
	public List<ExifEntry> Gps = [];
	public List<ExifEntry> Interop = [];

	public bool IsEmpty => (Ifd0.Count == 0) && (Exif.Count == 0) && (Gps.Count == 0);

	// Tags a resize can safely round-trip when metadata is re-embedded; everything else is stripped unless the user opts to keep all metadata.
	private static readonly HashSet<ushort> SafeIfd0 = [
		0x010F, 0x0110, 0x0112, 0x011A, 0x011B, 0x0128, 0x0132, 0x0213, 0x8298];
	private static readonly HashSet<ushort> SafeExif = [
		0x829A, 0x829D, 0x8822, 0x8827, 0x8830, 0x8831, 0x8832, 0x9000, 0x9003, 0x9004, 0x9010, 0x9011, 0x9012, 0x9101, 0x9201, 0x9202, 0x9203, 0x9204, 0x9205, 0x9206, 0x9207, 0x9208, 0x9209, 0x920A, 0x9290, 0x9291, 0x9292, 0xA000, 0xA001, 0xA002, 0xA003, 0xA20E, 0xA20F, 0xA210, 0xA215, 0xA217, 0xA300, 0xA301, 0xA401, 0xA402, 0xA403, 0xA404, 0xA405, 0xA406, 0xA407, 0xA408, 0xA409, 0xA40A, 0xA40C, 0xA432, 0xA433, 0xA434];

	#region Parsing and building

	/// <summary>
	/// Unit is the byte-swap granularity and Size is the bytes of one value. They differ for
	/// rationals: type 5 has Size 8 but Unit 4, because numerator and denominator are each swapped
	/// as separate 4-byte integers.
	/// </summary>
	static int Unit(ushort type) => type is 3 or 8 ? 2 : type is 4 or 9 or 11 or 13 ? 4 : type is 5 or 10 ? 4 : type is 12 or 16 or 17 or 18 ? 8 : 1;
	static int Size(ushort type) => type is 1 or 2 or 6 or 7 ? 1 : type is 3 or 8 ? 2 : type is 4 or 9 or 11 or 13 ? 4 : type is 5 or 10 or 12 or 16 or 17 or 18 ? 8 : 0;

	/// <summary>Parse a TIFF block, skipping a leading "Exif\0\0" APP1 prefix when present.</summary>
	public static ExifTags Parse(byte[] block) {
		// A JPEG APP1 payload starts with "Exif\0\0", which is 6 bytes. Skipping it makes every
		// TIFF offset relative to the TIFF header.
		var off = (block.Length > 6 && block[0] == 'E' && block[1] == 'x' && block[2] == 'i' && block[3] == 'f') ? 6 : 0;
		using var ms = new MemoryStream(block, off, block.Length - off, writable: false);
		return Parse(ms, out _, out _, out _);
	}

	// Structural and pixel-layout tags whose values are tied to the layout they live in - never copy these through a resample (a stale TileOffsets/StripOffsets/BitsPerSample misleads every encoder and reader), and never carry over anything bulky.
	static bool Structural(ushort t) => t is 0x00FE or 0x00FF or 0x0100 or 0x0101 or 0x0102 or 0x0103 or 0x0106 or 0x0111 or 0x0115 or 0x0116 or 0x0117 or 0x011C or 0x013D or 0x0140 or 0x0142 or 0x0143 or 0x0144 or 0x0145 or 0x014A or 0x0152 or 0x0153 or 0x0201 or 0x0202 or 0x0211 or 0x0212 or 0x0213 or 0x0214 or 0x02BC or 0x83BB or 0x8649 or 0x8769 or 0x8773 or 0x8825 or 0xC4A5 || (t >= 0xC612 && t <= 0xC7FF) || (t >= 0xC800 && t <= 0xCFFF);
	static uint? Pointer(List<ExifEntry> ifd, ushort tag) => ifd.FirstOrDefault(e => e.Tag == tag) is { Data.Length: >= 4 } e ? BinaryPrimitives.ReadUInt32LittleEndian(e.Data) : null;

	/// <summary>
	/// Offsets are relative to start, and length bounds them. An offset below 8 would point inside
	/// the TIFF header, so it is treated as having no IFD.
	/// </summary>
	static List<ExifEntry> ReadIfd(Stream s, long start, long length, uint at, bool big, bool keepAll) {
		var list = new List<ExifEntry>();
		if (at < 8 || at + 2L > length) return list;
		s.Position = start + at;
		Span<byte> two = stackalloc byte[2];
		s.ReadExactly(two);
		var count = big ? BinaryPrimitives.ReadUInt16BigEndian(two) : BinaryPrimitives.ReadUInt16LittleEndian(two);
		// The count cap and the length check reject a truncated or garbage table before it is
		// allocated. For example, 1000 entries need 12000 bytes.
		if (count > 1000 || at + 2 + count * 12L > length) return list;

		var buffer = new byte[count * 12];
		s.ReadExactly(buffer);

		for (var i = 0; i < count; i++) {
			var entry = buffer.AsSpan(i * 12, 12);
			var tag = big ? BinaryPrimitives.ReadUInt16BigEndian(entry) : BinaryPrimitives.ReadUInt16LittleEndian(entry);
			var type = big ? BinaryPrimitives.ReadUInt16BigEndian(entry[2..]) : BinaryPrimitives.ReadUInt16LittleEndian(entry[2..]);
			var n = big ? BinaryPrimitives.ReadUInt32BigEndian(entry[4..]) : BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);

			// Unknown types give size 0 and are dropped, since their value length can't be known.
			var size = Size(type);
			if (size == 0) continue;
			// The multiply is done in long so that a huge count can't overflow. An entry whose
			// value is over the ceiling, or empty, is skipped rather than failing the whole IFD.
			var bytes = (long)n * size;

			// The large-blob tags are the ones a viewer/app needs whole. Threshold-exempt blobs get their own much larger ceiling; everything else is still bounded so a malformed or hostile file can't balloon memory.
			var blob = tag is TagXmp or TagIptc or TagIcc;
			var ceiling = blob ? 16 << 20 : 1 << 20;
			if (bytes > ceiling || bytes <= 0) continue;
			if (!keepAll && bytes > (1 << 20)) continue;

			var data = new byte[bytes];
			// Values of 4 bytes or fewer live inline in the entry's last 4 bytes, not at an
			// offset.
			if (bytes <= 4) {
				entry.Slice(8, (int)bytes).CopyTo(data);
			} else {
				var at2 = big ? BinaryPrimitives.ReadUInt32BigEndian(entry[8..]) : BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
				if (at2 + bytes > length) continue;
				// Never carry forward a bulky structural/pixel-layout tag across a resample: Tile*/Strip* describes the source's own layout, which the resampler destroys. The XMP, IPTC and ICC blobs are exempt.
				if (Structural(tag) && !blob && bytes > 64) continue;
				// The stream position is restored so that the stream is left just past the entry
				// table after out-of-line values are read.
				var here = s.Position;
				s.Position = start + at2;
				s.ReadExactly(data);
				s.Position = here;
			}
			// Data is always held little-endian, which is the order Build writes and the order the
			// typed getters read.
			if (big) Swap(data, Unit(type));
			list.Add(new() { Tag = tag, Type = type, Count = n, Data = data });
		}
		return list;
	}

	static void Swap(byte[] data, int unit) {
		if (unit <= 1) return;
		for (var i = 0; i + unit <= data.Length; i += unit) Array.Reverse(data, i, unit);
	}

	static ExifEntry? Find(List<ExifEntry> ifd, ushort tag) => ifd.FirstOrDefault(e => e.Tag == tag);

	/// <summary>
	/// At most one entry per tag is kept, so setting a tag replaces any earlier copies, including
	/// duplicates from a malformed file.
	/// </summary>
	static void Set(List<ExifEntry> ifd, ExifEntry e) {
		ifd.RemoveAll(x => x.Tag == e.Tag);
		ifd.Add(e);
	}

	public static ExifEntry Short(ushort tag, ushort v) => new() { Tag = tag, Type = 3, Count = 1, Data = BitConverter.GetBytes(v) };
	public static ExifEntry Long(ushort tag, uint v) => new() { Tag = tag, Type = 4, Count = 1, Data = BitConverter.GetBytes(v) };
	public static ExifEntry Longs(ushort tag, IReadOnlyList<uint> v) => new() { Tag = tag, Type = 4, Count = (uint)v.Count, Data = v.SelectMany(BitConverter.GetBytes).ToArray() };
	public static ExifEntry Shorts(ushort tag, params ushort[] v) => new() { Tag = tag, Type = 3, Count = (uint)v.Length, Data = v.SelectMany(BitConverter.GetBytes).ToArray() };
	public static ExifEntry Rational(ushort tag, uint num, uint den) => new() {
		Tag = tag,
		Type = 5,
		Count = 1,
		Data = [.. BitConverter.GetBytes(num), .. BitConverter.GetBytes(den)]
	};
	public static ExifEntry Ascii(ushort tag, string text) {
		var b = Encoding.UTF8.GetBytes(text + "\0");
		return new() { Tag = tag, Type = 2, Count = (uint)b.Length, Data = b };
	}
	public static ExifEntry Bytes(ushort tag, ushort type, byte[] data) => new() { Tag = tag, Type = type, Count = (uint)data.Length, Data = data };

	public int Orientation {
		// Values outside 1..8, or a missing tag, read as 1, meaning no rotation.
		get => Find(Ifd0, ExifTags.TagOrientation) is { Data.Length: >= 2 } e && BitConverter.ToUInt16(e.Data) is >= 1 and <= 8 ? BitConverter.ToUInt16(e.Data) : 1;
		set => Set(Ifd0, Short(TagOrientation, (ushort)value));
	}

	public string? AsciiValue(List<ExifEntry> ifd, ushort tag) {
		var e = Find(ifd, tag);
		return e is null || e.Type != 2 ? null : Encoding.UTF8.GetString(e.Data).TrimEnd('\0', ' ');
	}

	public string? DateTaken => AsciiValue(Exif, ExifTags.TagDateTaken);
	public string? Copyright => AsciiValue(Ifd0, ExifTags.TagCopyright);
	public bool HasLocation => Gps.Any(e => e.Tag is >= 0x0001 and <= 0x001F);

	public double Dpi {
		get {
			var x = Find(Ifd0, TagXRes);
			if (x is null || x.Type != 5 || x.Data.Length < 8) return 0;
			var num = BitConverter.ToUInt32(x.Data, 0);
			var den = BitConverter.ToUInt32(x.Data, 4);
			if (den == 0) return 0;
			var unit = Find(Ifd0, TagResUnit);
			// Resolution unit 2 (inches) is the default when the unit tag is absent. Unit 3 is
			// centimetres, so 118.11 px/cm × 2.54 gives about 300 dpi.
			var resUnit = unit?.Data.Length >= 2 ? BitConverter.ToUInt16(unit.Data) : 2;
			return (double)num / den * (resUnit == 3 ? 2.54 : 1d);
		}
	}
	/// <summary>
	/// Both axes and the unit are written together, so a stale centimetre unit can't rescale the
	/// new value.
	/// </summary>
	public void SetDpi(int dpi) {
		Set(Ifd0, Rational(TagXRes, (uint)dpi, 1));
		Set(Ifd0, Rational(TagYRes, (uint)dpi, 1));
		Set(Ifd0, Short(TagResUnit, 2));
	}

	/// <summary>Prepare tags for re-embedding after an encode. Orientation is reset to 1 when pixels were turned
	/// and carried over otherwise; EXIF pixel dimensions track the output size;
	/// colour-space is recorded only when it still describes the data.</summary>
	public static ExifTags? ForOutput(ExifTags? source, MetaKind kind, bool pixelsTurned, int width, int height, bool convertedToSrgb, int? dpi) {
		var t = new ExifTags();
		if (source is not null && kind != MetaKind.StripAll) {
			var all = kind == MetaKind.Keep;
			// Unless everything is kept, only the safe tags survive; GPS and interop data go too.
			bool Keep(ExifEntry e) => all || SafeIfd0.Contains(e.Tag);
			// Entries are copied, so later edits to the output never alter the source tags.
			t.Ifd0 = [.. source.Ifd0.Where(Keep).Select(e => e.Copy())];
			t.Exif = [.. source.Exif.Where(e => all || SafeExif.Contains(e.Tag)).Select(e => e.Copy())];
			if (all) {
				t.Gps = [.. source.Gps.Select(e => e.Copy())];
				t.Interop = [.. source.Interop.Select(e => e.Copy())];
			}

			// Orientation is reset only if the tag survived filtering, so no orientation tag is
			// added to a file that had none.
			if (pixelsTurned && Find(t.Ifd0, TagOrientation) is not null) t.Orientation = 1;
			if (!pixelsTurned && source.Orientation != 1) t.Orientation = source.Orientation;

			// Pixel dimensions are rewritten only when the source recorded them. Both are then
			// written, even if only one was present.
			if (Find(t.Exif, TagPixelX) is not null || Find(t.Exif, TagPixelY) is not null) {
				Set(t.Exif, Long(TagPixelX, (uint)width));
				Set(t.Exif, Long(TagPixelY, (uint)height));
			}
			// After conversion the colour space becomes 1 (sRGB). The interop IFD is dropped
			// because its colour index describes the old data.
			if (convertedToSrgb && Find(t.Exif, TagColourSpace) is not null) {
				Set(t.Exif, Short(TagColourSpace, 1));
				t.Interop.Clear();
			}
		}
		// With all metadata stripped, orientation alone is kept so a rotated photo doesn't render sideways. Never in the pixels-turned case, where the rotation is already physical.
		if (kind == MetaKind.StripAll && !pixelsTurned && source is not null && source.Orientation > 1) t.Orientation = source.Orientation;

		if (dpi is { } d) t.SetDpi(d);
		// Null means there is nothing to embed. Interop alone does not count, because Build writes
		// it only under an EXIF IFD.
		return t.IsEmpty ? null : t;
	}
	#endregion

	#region Encoding

	// Value bytes don't count as entries; the offset area starts right after the IFD and its 4-byte next-IFD link.
	static int Padded(int n) => n + (n & 1);
	/// <summary>
	/// The IFD size is the 2-byte count, 12 bytes per entry and the 4-byte next-IFD link. For
	/// example, 5 entries take 2+60+4 = 66 bytes.
	/// </summary>
	static int IfdSize(int entries) => 2 + entries * 12 + 4;
	/// <summary>
	/// Only values over 4 bytes take space in the offset area, each padded to an even length. For
	/// example, 7 bytes take 8.
	/// </summary>
	static int DataSize(List<ExifEntry> ifd) => ifd.Sum(e => e.Data.Length > 4 ? Padded(e.Data.Length) : 0);

	/// <summary>Serialise as little-endian TIFF, optionally preceded by the "II*\0" header padded up to the
	/// first IFD offset.</summary>
	public byte[] Build(uint at = 8, bool header = true) {
		// Pointer tags are regenerated below from the actual layout.
		var ifd0 = Ifd0.Where(e => e.Tag is not TagExifIfd and not TagGpsIfd).ToList();
		// Interop is written only when an EXIF IFD exists to point to it.
		var exif = Exif.Where(e => e.Tag != TagInterop).ToList();
		var hasExif = exif.Count > 0;
		var hasGps = Gps.Count > 0;
		var hasInterop = hasExif && Interop.Count > 0;

		// Offsets are laid out in the order IFD0, EXIF, interop, GPS, which must match the write
		// order below. Each block is sized before its pointer entries are added, so those pointers
		// are counted in the IfdSize arguments.
		var cursor = at;
		var ifd0Start = cursor;
		cursor += (uint)(IfdSize(ifd0.Count + (hasExif ? 1 : 0) + (hasGps ? 1 : 0)) + DataSize(ifd0));
		var exifStart = cursor;
		if (hasExif) cursor += (uint)(IfdSize(exif.Count + (hasInterop ? 1 : 0)) + DataSize(exif));
		var interopStart = cursor;
		if (hasInterop) cursor += (uint)(IfdSize(Interop.Count) + DataSize(Interop));
		var gpsStart = cursor;
		if (hasGps) cursor += (uint)(IfdSize(Gps.Count) + DataSize(Gps));

		using var ms = new MemoryStream();
		using var w = new BinaryWriter(ms);
		if (header) {
			w.Write((byte)'I');
			w.Write((byte)'I');
			w.Write((ushort)42);
			// With a header, the first IFD sits at at, and the gap after the 8-byte header is
			// zero-filled. Without a header, the caller must place the bytes so that at is still
			// correct.
			w.Write(at);
			while (ms.Length < at) w.Write((byte)0);
		}
		// The pointers are added only now, because their targets were known only after the layout
		// pass.
		if (hasExif) ifd0.Add(Long(TagExifIfd, exifStart));
		if (hasGps) ifd0.Add(Long(TagGpsIfd, gpsStart));
		WriteIfd(w, ifd0, ifd0Start);
		if (hasExif) {
			if (hasInterop) exif.Add(Long(TagInterop, interopStart));
			WriteIfd(w, exif, exifStart);
		}
		if (hasInterop) WriteIfd(w, Interop, interopStart);
		if (hasGps) WriteIfd(w, Gps, gpsStart);
		return ms.ToArray();
	}

	static void WriteIfd(BinaryWriter w, List<ExifEntry> entries, uint at) {
		// Entries are written in ascending tag order, as TIFF requires. The offset area follows
		// this same order.
		var sorted = entries.OrderBy(e => e.Tag).ToList();
		var data = at + (uint)IfdSize(sorted.Count);
		w.Write((ushort)sorted.Count);
		foreach (var e in sorted) {
			w.Write(e.Tag);
			w.Write(e.Type);
			w.Write(e.Count);
			if (e.Data.Length <= 4) {
				w.Write(e.Data);
				for (var i = e.Data.Length; i < 4; i++) w.Write((byte)0);
			} else {
				w.Write(data);
				data += (uint)Padded(e.Data.Length);
			}
		}
		// A next-IFD link of 0 ends each chain, since no thumbnail IFD1 is written.
		w.Write((uint)0);
		foreach (var e in sorted.Where(e => e.Data.Length > 4)) {
			w.Write(e.Data);
			// This pad byte keeps every value offset even, matching the Padded sizes used in the
			// layout.
			if ((e.Data.Length & 1) == 1) w.Write((byte)0);
		}
	}
	#endregion
}
