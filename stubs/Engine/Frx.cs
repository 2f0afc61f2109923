// Stand-in for the decompiler engine: the real engine is not part of this code.
// Reads the .frx records a designer block points at, and decodes BMP and ICO pictures to BGRA.
using JallaNex.Decompiler.Service.Contract;

namespace Stubs.Engine;

internal static class Frx
{
    public static void Read(FrxBlob blob, byte[] frx, string property, bool text, string file)
    {
        int o = blob.Offset, header, size;
        string where = file + ":" + o.ToString("X4");
        if (o < 0 || o >= frx.Length) { blob.Note = where + " hors du fichier .frx."; return; }
        bool picture = o + 12 <= frx.Length && frx[o + 4] == 'l' && frx[o + 5] == 't' && frx[o + 6] == 0 && frx[o + 7] == 0;
        if (!picture && property.Equals("List", StringComparison.OrdinalIgnoreCase) && o + 4 <= frx.Length && frx[o + 2] is 3 or 7 && frx[o + 3] == 0)
        {
            var items = new List<string>();
            int at = o + 4;
            for (int n = U16(frx, o); n > 0 && at + 2 <= frx.Length && at + 2 + U16(frx, at) <= frx.Length; n--, at += 2 + U16(frx, at))
                items.Add(VbDocument.Ansi.GetString(frx, at + 2, U16(frx, at)));
            Set(blob, frx[o..at], ResourceRenderKinds.Text, "liste", ".txt", where + ", liste de " + items.Count + " élément(s)");
            blob.TextLines = items.ToArray();
            return;
        }
        if (picture) { header = 12; size = I32(frx, o + 8); }
        else if (frx[o] == 0xFF && o + 3 <= frx.Length) { header = 3; size = U16(frx, o + 1); }
        else if (o + 4 <= frx.Length && (frx[o] == 0 || frx[o + 1] == 0 || frx[o + 2] == 0 || frx[o + 3] == 0)) { header = 4; size = I32(frx, o); }
        else { header = 1; size = frx[o]; }
        if (size < 0 || (long)o + header + size > frx.Length) { blob.Note = where + " : enregistrement tronqué."; return; }
        byte[] data = frx[(o + header)..(o + header + size)];
        string note = where + ", en-tête de " + header + " octet(s)";
        if (!picture)
        {
            if (text) blob.TextLines = VbDocument.Ansi.GetString(data).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            Set(blob, data, text ? ResourceRenderKinds.Text : ResourceRenderKinds.Bytes, text ? "texte" : "binaire", text ? ".txt" : ".bin", note);
            return;
        }
        string format = FormatOf(data);
        blob.Image = format == ImageFormats.Bmp ? DecodeDib(data, 14, false)
            : (format == ImageFormats.Ico || format == ImageFormats.Cur) && data.Length >= 22 ? DecodeDib(data, I32(data, 18), true) : null;
        Set(blob, data, format == ImageFormats.Unknown ? ResourceRenderKinds.Bytes : ResourceRenderKinds.Image, format, "." + (format == ImageFormats.Unknown ? "bin" : format),
            note + ", image " + format + (blob.Image is { } image ? " décodée " + image.Width + "×" + image.Height : " non décodée par le moteur de substitution"));
    }

    private static void Set(FrxBlob blob, byte[] data, string kind, string type, string extension, string note)
    {
        (blob.Data, blob.RenderKind, blob.TypeName, blob.Extension, blob.Note, blob.Readable) = (data, kind, type, extension, note, true);
    }

    public static string FormatOf(byte[] d) =>
        d.Length >= 2 && d[0] == 'B' && d[1] == 'M' ? ImageFormats.Bmp
        : d.Length >= 4 && d[0] == 0 && d[1] == 0 && d[2] is 1 or 2 && d[3] == 0 ? (d[2] == 1 ? ImageFormats.Ico : ImageFormats.Cur)
        : d.Length >= 4 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F' ? ImageFormats.Gif
        : d.Length >= 2 && d[0] == 0xFF && d[1] == 0xD8 ? ImageFormats.Jpeg
        : d.Length >= 4 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G' ? ImageFormats.Png
        : d.Length >= 4 && d[0] == 0xD7 && d[1] == 0xCD && d[2] == 0xC6 && d[3] == 0x9A ? ImageFormats.Wmf
        : d.Length >= 44 && d[0] == 1 && d[40] == ' ' && d[41] == 'E' && d[42] == 'M' && d[43] == 'F' ? ImageFormats.Emf
        : ImageFormats.Unknown;

    /// <summary>An uncompressed 1, 4, 8, 24 or 32-bit DIB at offset o; an icon's DIB holds two halves, the colours then the mask.</summary>
    private static (int, int, byte[])? DecodeDib(byte[] d, int o, bool icon)
    {
        if (o < 0 || o + 40 > d.Length) return null;
        int width = I32(d, o + 4), height = I32(d, o + 8), bpp = U16(d, o + 14), compression = I32(d, o + 16), used = I32(d, o + 32);
        bool topDown = height < 0;
        height = Math.Abs(height) / (icon ? 2 : 1);
        if (width <= 0 || height <= 0 || (long)width * height > 1 << 24 || bpp is not (1 or 4 or 8 or 24 or 32) || !(compression == 0 || compression == 3 && bpp == 32)) return null;
        int palette = o + I32(d, o) + (compression == 3 && I32(d, o) == 40 ? 12 : 0);
        int pixels = palette + (bpp <= 8 ? (used > 0 ? used : 1 << bpp) * 4 : 0), stride = (width * bpp + 31) / 32 * 4;
        if (pixels + (long)stride * height > d.Length) return null;
        var bgra = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            int row = pixels + (topDown ? y : height - 1 - y) * stride;
            for (int x = 0; x < width; x++)
            {
                int source = bpp >= 24 ? row + x * (bpp / 8)
                    : palette + ((d[row + x * bpp / 8] >> (8 - bpp - x * bpp % 8)) & ((1 << bpp) - 1)) * 4;
                int target = (y * width + x) * 4;
                bgra[target] = d[source];
                bgra[target + 1] = d[source + 1];
                bgra[target + 2] = d[source + 2];
                bgra[target + 3] = bpp == 32 && icon ? d[source + 3] : (byte)255;
            }
        }
        return (width, height, bgra);
    }

    private static int U16(byte[] d, int o) => d[o] | d[o + 1] << 8;

    private static int I32(byte[] d, int o) => o + 4 <= d.Length ? BitConverter.ToInt32(d, o) : -1;
}
