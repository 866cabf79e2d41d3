using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharp.Fonts;

namespace DaltaZo.Services.Export;

/// <summary>
/// PDFsharp's Core build brings no fonts: it asks a font resolver for every typeface. This one
/// finds them among the fonts installed on the machine (the Windows fonts folders, or the usual
/// Linux and macOS ones) by the family names written in each font file. A family that is not
/// installed falls back to the first installed of <see cref="FallbackFamilies"/>. A font inside a
/// TrueType collection (.ttc, as Windows ships Microsoft YaHei) is handed over as a single font,
/// since PDFsharp reads no collections.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly string[] FallbackFamilies = { "Microsoft YaHei", "SimSun", "Arial", "DejaVu Sans", "Liberation Sans" };

    /// <summary>Face name ("family|bold|italic") → font file and the offset of the font in it.</summary>
    private readonly Lazy<Dictionary<string, (string File, long Offset)>> faces = new(ScanFontFolders);

    /// <summary>Sets this resolver for PDFsharp once, before the first font is used.</summary>
    public static void Install()
    {
        if (GlobalFontSettings.FontResolver == null)
        {
            GlobalFontSettings.FontResolver = new SystemFontResolver();
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        foreach (string family in new[] { familyName }.Concat(FallbackFamilies))
        {
            string key = FaceName(family, bold, italic);
            if (faces.Value.ContainsKey(key)) return new FontResolverInfo(key);
            key = FaceName(family, false, false);
            if (faces.Value.ContainsKey(key)) return new FontResolverInfo(key);
        }

        // Nothing asked for is installed: any installed font still prints the sheet.
        foreach (string key in faces.Value.Keys) return new FontResolverInfo(key);
        return null;
    }

    public byte[] GetFont(string faceName)
    {
        if (!faces.Value.TryGetValue(faceName, out var face)) return null;
        byte[] data = File.ReadAllBytes(face.File);
        return ReadTag(data, 0) == "ttcf" ? ExtractFromCollection(data, (int)face.Offset) : data;
    }

    private static string FaceName(string family, bool bold, bool italic) => $"{family.ToLowerInvariant()}|{bold}|{italic}";

    private static IEnumerable<string> FontFolders()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        yield return "/usr/share/fonts";
        yield return "/usr/local/share/fonts";
        yield return Path.Combine(home, ".fonts");
        yield return Path.Combine(home, ".local", "share", "fonts");
        yield return "/Library/Fonts";
        yield return "/System/Library/Fonts";
    }

    private static Dictionary<string, (string File, long Offset)> ScanFontFolders()
    {
        var result = new Dictionary<string, (string File, long Offset)>();
        foreach (string folder in FontFolders())
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".ttf" && ext != ".ttc" && ext != ".otf") continue;
                try
                {
                    // Only the table directories and the "head" and "name" tables are read.
                    using var stream = File.OpenRead(file);
                    byte[] header = ReadAt(stream, 0, 12);
                    var offsets = new List<int> { 0 };
                    if (ReadTag(header, 0) == "ttcf")
                    {
                        int count = (int)ReadUInt32(header, 8);
                        byte[] list = ReadAt(stream, 12, 4 * count);
                        offsets.Clear();
                        for (int i = 0; i < count; i++) offsets.Add((int)ReadUInt32(list, 4 * i));
                    }

                    foreach (int offset in offsets)
                    {
                        byte[] directory = ReadAt(stream, offset, 12);
                        // Only TrueType outlines: PDFsharp does not embed CFF ("OTTO") fonts.
                        if (ReadUInt32(directory, 0) != 0x00010000 && ReadTag(directory, 0) != "true") continue;
                        directory = ReadAt(stream, offset, 12 + 16 * ReadUInt16(directory, 4));
                        var head = FindTable(directory, "head");
                        var name = FindTable(directory, "name");
                        if (head.Length < 54 || name.Length == 0) continue;
                        int macStyle = ReadUInt16(ReadAt(stream, head.Offset, 54), 44);
                        foreach (string family in ReadFamilyNames(ReadAt(stream, name.Offset, name.Length)))
                        {
                            result.TryAdd(FaceName(family, (macStyle & 1) != 0, (macStyle & 2) != 0), (file, offset));
                        }
                    }
                }
                catch (Exception)
                {
                    // An unreadable or damaged font file is skipped.
                }
            }
        }
        return result;
    }

    /// <summary>Family names (name ids 1 and 16) in every language the font gives.</summary>
    private static IEnumerable<string> ReadFamilyNames(byte[] table)
    {
        var names = new List<string>();
        int count = ReadUInt16(table, 2);
        int strings = ReadUInt16(table, 4);
        for (int i = 0; i < count; i++)
        {
            int record = 6 + 12 * i;
            int platform = ReadUInt16(table, record);
            int nameId = ReadUInt16(table, record + 6);
            if (nameId != 1 && nameId != 16) continue;
            int length = ReadUInt16(table, record + 8);
            int start = strings + ReadUInt16(table, record + 10);
            if (platform == 0 || platform == 3)
                names.Add(Encoding.BigEndianUnicode.GetString(table, start, length));
            else if (platform == 1)
                names.Add(Encoding.Latin1.GetString(table, start, length));
        }
        return names;
    }

    /// <summary>Offset and length of a table, from a font's table directory.</summary>
    private static (int Offset, int Length) FindTable(byte[] directory, string tag)
    {
        for (int i = 0; i < ReadUInt16(directory, 4); i++)
        {
            int record = 12 + 16 * i;
            if (ReadTag(directory, record) == tag) return ((int)ReadUInt32(directory, record + 8), (int)ReadUInt32(directory, record + 12));
        }
        return (0, 0);
    }

    /// <summary>Copies one font of a collection into a font file of its own: its table directory and tables.</summary>
    private static byte[] ExtractFromCollection(byte[] data, int font)
    {
        int tables = ReadUInt16(data, font + 4);
        int headerLength = 12 + 16 * tables;
        var output = new MemoryStream();
        output.Write(data, font, headerLength);
        for (int i = 0; i < tables; i++)
        {
            int record = font + 12 + 16 * i;
            long position = output.Length;
            output.Write(data, (int)ReadUInt32(data, record + 8), (int)ReadUInt32(data, record + 12));
            // Each table is padded to a four-byte boundary, as in any font file.
            while (output.Length % 4 != 0) output.WriteByte(0);
            output.Position = 12 + 16 * i + 8;
            output.Write(new[] { (byte)(position >> 24), (byte)(position >> 16), (byte)(position >> 8), (byte)position });
            output.Position = output.Length;
        }
        return output.ToArray();
    }

    private static byte[] ReadAt(FileStream stream, long offset, int count)
    {
        var buffer = new byte[count];
        stream.Position = offset;
        stream.ReadExactly(buffer);
        return buffer;
    }

    private static string ReadTag(byte[] data, int at) => Encoding.ASCII.GetString(data, at, 4);
    private static int ReadUInt16(byte[] data, int at) => (data[at] << 8) | data[at + 1];
    private static uint ReadUInt32(byte[] data, int at) => (uint)((data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3]);
}
