namespace Darkroom.Core;

// The names below are stored: recipes keep them as text, and the settings keep LargerKind by name.
// Where the window turns a list position into one of these, the order is the list's order.

/// <summary>What a source file really is, going by its bytes.</summary>
public enum ImageKind { Unknown, Jpeg, Png, Gif, Webp, Bmp, Tiff, Heic, Avif, Ico, Raw }

/// <summary>What a result is written as; Same keeps each picture's own format where it can be written.</summary>
public enum OutFormat { Same, Jpeg, Png, Webp, Avif, Tiff, Bmp, Gif, Ico }

public enum ResizeKind { None, Width, Height, LongestSide, Percent, Exact }

/// <summary>How an exact size is met; the first, fitting inside the box, is the default.</summary>
public enum FitKind { Inside, Fill, Stretch }

public enum CropKind { Off, Aspect, Pixels }

/// <summary>Where a crop sits, in reading order, so that the nine fill a three by three grid.</summary>
public enum Anchor { TopLeft, Top, TopRight, Left, Centre, Right, BottomLeft, Bottom, BottomRight }

/// <summary>A PNG is lossless unless it is reduced to a palette.</summary>
public enum PngKind { Lossless, Palette }

/// <summary>A TIFF's compression: ZIP, LZW or none.</summary>
public enum TiffKind { Deflate, Lzw, None }

public enum TargetKind { None, Under, Between }

public enum MetaKind { Keep, StripPrivate, StripAll }

public enum OutputKind { Subfolder, Folder, Replace }

/// <summary>What to do when a result's name is already taken; Ask puts the question to the user.</summary>
public enum ExistsKind { Ask, AddNumber, Skip, Replace }

/// <summary>What to do with a result that came out larger than its original.</summary>
public enum LargerKind { Ask, UseOriginal, KeepLarger }

public enum Verdict { Done, Kept, Skipped, Failed }

/// <summary>How hard the PNG writer works at making the file small.</summary>
public enum PngEffort { Best, Fast }

/// <summary>What a raster's pixels came from; GIF24 is a GIF's palette picture in 24-bit colour.</summary>
public enum PixelFormat { Other, GIF24 }
