namespace Blackbox.Core;

using System.Globalization;
using System.Text;

/// <summary>
/// A PDF writer good enough for reports: text, lines and boxes, Helvetica and a monospace,
/// no graphics. Hand-writing the format keeps the app free of printing and graphics packages,
/// which is the point of building it rather than wrapping one. The font widths are
/// Helvetica's published AFM table, so wrapping is exact rather than guessed.
/// </summary>
public sealed class Pdf
{
    public const double W = 595, H = 842;   // A4 in PDF's fixed units
    public const int Regular = 1, Bold = 2, Mono = 3;

    /// <summary>Helvetica advance widths, code points 32..126, from the AFM files.</summary>
    private static readonly int[] Widths = {
        278,278,355,556,556,889,667,191,333,333,389,584,278,333,278,278,556,556,556,556,556,556,556,
        556,556,556,278,278,584,584,584,556,1015,667,667,722,722,667,611,778,722,278,500,667,556,833,
        722,778,667,778,722,667,611,722,667,944,667,667,611,278,278,278,469,556,333,556,556,500,556,
        556,278,556,556,222,222,500,222,833,556,556,556,556,333,500,278,556,500,722,500,500,500,334,
        260,334,584 };
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly List<StringBuilder> _pages = new();
    private StringBuilder _p = null!;

    public Pdf() { NewPage(); }

    public int Pages => _pages.Count;

    public void NewPage()
    {
        _p = new StringBuilder();
        _pages.Add(_p);
    }

    /// <summary>
    /// Makes text safe to draw. Characters up to 255 are kept as they are; the dashes, curly
    /// quotes and similar that turn up in system messages are replaced with a plain equivalent,
    /// and anything else becomes a question mark.
    /// </summary>
    public static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var o = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            o.Append(c < 32 ? (c == '\t' ? "  " : c is '\n' or '\r' ? " " : "")
                : c <= 255 ? c.ToString()
                : c switch
                {
                    '…' => "...", '–' or '—' => "-", '‘' or '’' => "'",
                    '“' or '”' => "\"", '›' => ">", '•' => "-",
                    '\u200e' or '\u200f' => "", _ => "?"
                });
        }
        return o.ToString();
    }

    public static double Width(string s, int font, double size)
    {
        if (font == Mono) return s.Length * 0.6 * size;
        double w = 0;
        foreach (var c in s) w += c >= 32 && c <= 126 ? Widths[c - 32] : 556;   // 556 for the odd glyph
        return w / 1000.0 * size * (font == Bold ? 1.07 : 1);
    }

    /// <summary>
    /// Splits text into lines no wider than <paramref name="width"/>. A token already wider than the
    /// line (a long module path, for instance) is cut on a character boundary rather than left to
    /// run off the page.
    /// </summary>
    public static List<string> Wrap(string text, int font, double size, double width)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        foreach (var word in Clean(text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = word;
            while (Width(w, font, size) > width && w.Length > 1)
            {
                if (line.Length > 0) { lines.Add(line.ToString()); line.Clear(); }
                int cut = w.Length;
                while (cut > 1 && Width(w[..cut], font, size) > width) cut--;
                lines.Add(w[..cut]);
                w = w[cut..];
            }
            string test = line.Length == 0 ? w : line + " " + w;
            if (Width(test, font, size) <= width) { line.Clear(); line.Append(test); }
            else { lines.Add(line.ToString()); line.Clear(); line.Append(w); }
        }
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    // Invariant culture, not the machine's: in PDF syntax a comma is not a decimal separator,
    // it is the end of the number.
    private static string N(double v) => v.ToString("0.##", Inv);

    public void Text(double x, double y, int font, double size, string text, double gray = 0)
    {
        var t = Clean(text).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        _p.Append($"BT /F{font} {N(size)} Tf {N(gray)} g {N(x)} {N(H - y)} Td ({t}) Tj ET\n");
    }

    public void Line(double x1, double y1, double x2, double y2, double gray = 0.75, double width = 0.5)
    {
        _p.Append($"{N(gray)} G {N(width)} w {N(x1)} {N(H - y1)} m {N(x2)} {N(H - y2)} l S\n");
    }

    public void Box(double x, double y, double w, double h, double r, double g, double b)
    {
        _p.Append($"{N(r)} {N(g)} {N(b)} rg {N(x)} {N((H - y - h))} {N(w)} {N(h)} re f\n");
    }

    public void Save(string file)
    {
        // Strings are Latin-1 here, because page content and byte counts
        // must still agree after Clean.
        var enc = Encoding.Latin1;
        using var f = File.Create(file);
        var offsets = new List<long>();
        void B(string s) { var b = enc.GetBytes(s); f.Write(b, 0, b.Length); }
        void Obj(string body) { offsets.Add(f.Position); B($"{offsets.Count} 0 obj\n{body}\nendobj\n"); }

        B("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");   // high-bit bytes so mail and copiers treat it as binary

        int first = 6;   // object 1 catalog, 2 pages, 3-5 fonts, then page and content pairs
        var kids = string.Join(" ", System.Linq.Enumerable.Range(0, _pages.Count).Select(i => $"{first + i * 2} 0 R"));

        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>");
        foreach (var page in _pages)
        {
            int content = offsets.Count + 1;
            Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(W)} {N(H)}] /Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >> >> /Contents {content + 1} 0 R >>");
            var s = page.ToString();
            Obj($"<< /Length {enc.GetByteCount(s)} >>\nstream\n{s}endstream");
        }

        long xref = f.Position;
        B($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) B($"{o:0000000000} 00000 n \n");
        B($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
